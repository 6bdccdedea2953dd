/*
 * Keeps a list of excluded phone type entry ids and answers whether a named phone type is
 * excluded. The XML constructor reads names from PhoneTypeExclusions/Item elements and turns each
 * name into its entry id through the phone types code table. The list itself serializes as
 * integers under the same element names. IsExcludedPhoneType looks names up in that same table, so
 * both sides compare ids, not names.
 */
using Eltelix.PIA.RE7.BBInterfaces;
using System.Collections.Generic;
using System.Xml.Linq;
using System.Xml.Serialization;
using BelraNor.RE7DataObjects;

namespace BelraNor.Settings
{
    public class AddressSettings : RE7Streamable
    {
        public AddressSettings() { }
        /// <summary>
        /// Nothing is read when the session is null or the XML is null or empty, so the list stays
        /// empty.
        /// </summary>
        public AddressSettings(IBBSessionContext sc, string xml)
        {
            if (sc != null && !string.IsNullOrEmpty(xml))
            {
                IEnumerable<XElement> items = null;
                // Malformed XML throws an XmlException, which is swallowed here. A root with no
                // PhoneTypeExclusions child just yields an empty sequence.
                try
                {
                    items = XElement.Parse(xml).Elements("PhoneTypeExclusions").Elements("Item");
                }
                catch (System.Xml.XmlException)
                {
                    // do nothing, leave items null so default to empty phone type exclusions.
                }
                if (items != null)
                {
                    var phoneTypes = CodeTableServer.GetCodeTableServer(ECodeTableNumbers.tbnumPhoneTypes, sc);
                    foreach (var item in items)
                    {
                        var phoneType = item.Value;
                        // Blank names and names not in the table are dropped without notice.
                        // Duplicate names are not merged, so two items with the same name add the
                        // same id twice.
                        if (!string.IsNullOrEmpty(phoneType) && phoneTypes.Exists(phoneType))
                        {
                            PhoneTypeExclusions.Add(phoneTypes.GetEntryId(phoneType));
                        }
                    }
                }
            }
        }
        /// <summary>
        /// The getter creates the list on first read, so callers never see null, even after null
        /// was assigned through the setter.
        /// </summary>
        [XmlArray("PhoneTypeExclusions")]
        [XmlArrayItem("Item")]
        public List<int> PhoneTypeExclusions { get { if (_phoneTypeExclusions == null) { _phoneTypeExclusions = new List<int>(); } return _phoneTypeExclusions; } set { _phoneTypeExclusions = value; } }
        private List<int> _phoneTypeExclusions;

        public static List<string> TorbeRaTypes =
            new List<string>()
            {
                "Home",
                "Business/College",
                "Wireless",
                "Home 2",
                "Dorm",
                "Home Fax",
                "Business Fax",
                "Summer",
                "Winter",
                "Email",
                "Web address",
                "CC Email"
            };

        /// <summary>
        /// Returns false for a name in TorbeRaTypes, a null session, or a name not in the phone
        /// types table. Otherwise it checks the name's entry id against the exclusions.
        /// </summary>
        internal virtual bool IsExcludedPhoneType(IBBSessionContext sc, string phoneType)
        {
            if (TorbeRaTypes.Contains(phoneType))
            {
                return false;
            }
            else if (sc != null)
            {
                var phoneTypes = CodeTableServer.GetCodeTableServer(ECodeTableNumbers.tbnumPhoneTypes, sc);
                if (phoneTypes.Exists(phoneType))
                {
                    return PhoneTypeExclusions.Contains(phoneTypes.GetEntryId(phoneType));
                }
            }
            return false;
        }
        public override void Save(IBBSessionContext sc)
        {
            base.Save(sc);
        }
    }
}
