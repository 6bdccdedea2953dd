using System.Collections.Generic;
using System.Xml.Serialization;
using BBInterfaces = Eltelix.PIA.RE7.BBInterfaces;

namespace BelraNor.Settings
{
    /// <summary>
    /// Configures how Address input should be treated during sync (Phone + Address during Bio-1)
    /// </summary>
    public class AddressSettings : RE7Streamable
    {
        public AddressSettings()
        {
        }

        /// <summary>
        /// Collection of Integers referring to ID's for SystemAddressPhoneType entries that should be excluded.
        /// </summary>
        [XmlArray(ElementName = "PhoneTypeExclusions")]
        [XmlArrayItem(ElementName = "Item")]
        public List<int> PhoneTypeExclusions
        {
            // The getter never returns null. A missing element or a null assignment is replaced
            // with an empty list on the next read.
            get { if (_phoneTypeExclusions == null) { _phoneTypeExclusions = new List<int>(); } return _phoneTypeExclusions; }
            set { _phoneTypeExclusions = value; }
        }
        private List<int> _phoneTypeExclusions;

        /// <summary>
        /// Saves Connection Data to Xml
        /// </summary>
        /// <param name="sc"></param>
        public override void Save(BBInterfaces.IBBSessionContext sc)
        {
            base.Save(sc);
        }

        /// <summary>
        /// This list is public, static and mutable, so it is shared by every caller in the process.
        /// </summary>
        public static List<string> TorbeRaTypes = new List<string> { "Home", "Business/College", "Wireless", "Home 2", "Dorm", "Home Fax", 
            "Business Fax", "Summer", "Winter", "Email", "Web address", "CC Email" };
    }
}
