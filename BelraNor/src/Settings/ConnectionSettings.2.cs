/*
 * Holds the TorbeRa connection details and sync progress, shaped for XML serialization. Values
 * that XML can't hold directly are marked XmlIgnore: the Uri, the plain password and the
 * DateTimeOffset dates. Each is exposed through a string companion property that converts it on
 * every read and write. The plain password lives only in TorbeRaPasswordDecrypted, and it reaches
 * the serialized form only through TorbeRaPasswordEncrypted.
 */
using System;
using System.Xml.Serialization;

namespace BelraNor.Settings
{
    public sealed class ConnectionSettings : RE7Streamable
    {
        [XmlIgnore()]
        public Uri TorbeRaURL
        {
            get
            {
                return _TorbeRaURL;
            }
            set
            {
                if (value != null)
                {
                    UriBuilder FixedUri = new UriBuilder(value);
                    FixedUri.Scheme = Uri.UriSchemeHttps;
                    FixedUri.Port = -1;
                    FixedUri.Path = "";
                    FixedUri.Query = "";
                    FixedUri.Fragment = "";
                    _TorbeRaURL = FixedUri.Uri;
                    return;
                }

                _TorbeRaURL = null;
            }
        }
        private Uri _TorbeRaURL;

        public string TorbeRaUserName { get; set; }

        /// <summary>
        /// This property is write-only in effect. Reading it always yields null, and setting it
        /// stores the plain value in TorbeRaPasswordDecrypted.
        /// </summary>
        public string TorbeRaPassword
        {
            get
            {
                return null;
            }

            set
            {
                TorbeRaPasswordDecrypted = value;
            }
        }

        public string TorbeRaPasswordEncrypted
        {
            get
            {
                // Encryption happens on each read. The stored value stays in plain form.
                return Encryption.Encrypt(TorbeRaPasswordDecrypted);
            }

            set
            {
                // A loaded encrypted value is decrypted straight into TorbeRaPasswordDecrypted.
                TorbeRaPasswordDecrypted = Encryption.Decrypt(value);
            }
        }

        [XmlIgnore]
        public string TorbeRaPasswordDecrypted { get; set; }

        public string TorbeRaURLAsString
        {
            get
            {
                return TorbeRaURL == null ? null : TorbeRaURL.AbsoluteUri;
            }
            set
            {

                // This goes through the TorbeRaURL setter, so loaded strings are normalized the
                // same way. A relative or malformed string throws UriFormatException.
                TorbeRaURL = value == null ? null : new Uri(value);
            }
        }

        public bool TrustLinkedRecordsForMatching { get; set; }

        [XmlElement("LastSyncDate")]
        public string LastSyncDateForXml
        {
            get
            {
                // The format keeps seven fractional digits and the UTC offset, so the value parses
                // back through DateTimeOffset.Parse. A null date gives a null string.
                return LastSyncDate?.ToString("yyyy-MM-ddTHH:mm:ss.fffffffzzz");
            }
            set
            {
                LastSyncDate = value == null ? null : (DateTimeOffset?)DateTimeOffset.Parse(value);
            }
        }

        /// <summary>
        /// A stored minimum date reads as null, whether its clock time or its UTC instant equals
        /// the minimum. This means a default value is reported and serialized as unset rather than
        /// as year one.
        /// </summary>
        [XmlIgnore]
        public DateTimeOffset? LastSyncDate { get { return _LastSyncDate.HasValue && _LastSyncDate.Value.DateTime != DateTime.MinValue && _LastSyncDate != DateTimeOffset.MinValue ? _LastSyncDate : null; } set { _LastSyncDate = value; } }
        private DateTimeOffset? _LastSyncDate;

        [XmlElement("LastLinkCreationDate")]
        public string LastLinkCreationDateForXml
        {
            get
            {
                return LastLinkCreationDate?.ToString("yyyy-MM-ddTHH:mm:ss.fffffffzzz");
            }
            set
            {
                LastLinkCreationDate = value == null ? null : (DateTimeOffset?)DateTimeOffset.Parse(value);
            }
        }

        /// <summary>
        /// LastLinkCreationDate treats a minimum date as unset, in the same way as LastSyncDate.
        /// </summary>
        [XmlIgnore]
        public DateTimeOffset? LastLinkCreationDate { get { return _LastLinkCreationDate.HasValue && _LastLinkCreationDate.Value.DateTime != DateTime.MinValue && _LastLinkCreationDate != DateTimeOffset.MinValue ? _LastLinkCreationDate : null; } set { _LastLinkCreationDate = value; } }
        private DateTimeOffset? _LastLinkCreationDate;
                
        public ConfigurationStage ConfigurationStage
        {
            get { return _configurationStage; }
            set { _configurationStage = value; }
        }
        private ConfigurationStage _configurationStage;

        public int RevisionNumber { get; set; }
    }
}
