/*
 * Holds the connection target, credentials and setup progress, all read and written through XML
 * serialization. The XmlIgnore attributes keep the typed or plaintext members out of the XML.
 * String partners stand in for them: the URL as text, the password in encrypted form, and both
 * dates in a round-trip format. Reads and writes of each partner pass through the typed property,
 * so normalizing and MinValue checks apply in both directions.
 */
using System;
using BelraNor.RE7DataObjects;
using System.Xml.Serialization;

namespace BelraNor.Settings
{
    public sealed class ConnectionSettings : RE7Streamable
    {
        /// <summary>
        /// Holds only the normalized form produced by the TorbeRaURL setter.
        /// </summary>
        private Uri _TorbeRaURL;
        private DateTimeOffset? _LastSyncDate;
        private DateTimeOffset? _LastLinkCreationDate;
        private ConfigurationStage _configurationStage;

        [XmlIgnore]
        public Uri TorbeRaURL
        {
            get { return _TorbeRaURL; }
            set
            {
                if (value != null)
                {
                    UriBuilder uri = new UriBuilder(value)
                    {
                        Scheme = Uri.UriSchemeHttps,
                        Port = -1,
                        Path = string.Empty,
                        Query = string.Empty,
                        Fragment = string.Empty
                    };

                    _TorbeRaURL = uri.Uri;
                }
                else _TorbeRaURL = null;
            }
        }

        public String TorbeRaUserName { get; set; }

        public String TorbeRaPassword
        {
            // Reading always yields null, so the plaintext is never written out. Setting it still
            // accepts a plaintext password.
            get { return null; }
            set { TorbeRaPasswordDecrypted = value; }
        }

        public String TorbeRaPasswordEncrypted
        {
            // This encrypts again on every read and needs PluginMain.SessionContext to be ready.
            get { return Encryption.Encrypt(PluginMain.SessionContext, TorbeRaPasswordDecrypted); }
            set { TorbeRaPasswordDecrypted = Encryption.Decrypt(PluginMain.SessionContext, value); }
        }

        /// <summary>
        /// Plaintext password kept in memory only; both the TorbeRaPassword and
        /// TorbeRaPasswordEncrypted setters store into it.
        /// </summary>
        [XmlIgnore()]
        public String TorbeRaPasswordDecrypted { get; set; }

        public String TorbeRaURLAsString
        {
            get { return TorbeRaURL == null ? null : TorbeRaURL.AbsoluteUri; }
            // A relative or malformed string makes the Uri constructor throw.
            set { TorbeRaURL = value == null ? null : new Uri(value); }
        }

        public Boolean TrustLinkedRecordsForMatching { get; set; }

        [XmlElement("LastSyncDate")]
        public String LastSyncDateForXml
        {
            // Seven fractional digits plus the offset let Parse restore the exact value.
            get { return LastSyncDate.HasValue ? LastSyncDate.Value.ToString("yyyy-MM-ddTHH:mm:ss.fffffffzzz") : null; }
            // A null string clears the date. An empty or malformed string makes Parse throw
            // FormatException, and text without an offset is read with the local offset.
            set { LastSyncDate = value == null ? default(DateTimeOffset?) : DateTimeOffset.Parse(value); }
        }

        [XmlIgnore()]
        public DateTimeOffset? LastSyncDate
        {
            // Both MinValue forms count as no date, so an unset value read back from storage shows
            // up as null.
            get { return !_LastSyncDate.HasValue || _LastSyncDate.Value.DateTime == DateTime.MinValue || _LastSyncDate == DateTimeOffset.MinValue ? default(DateTimeOffset?) : _LastSyncDate; }
            set { _LastSyncDate = value; }
        }

        [XmlElement("LastLinkCreationDate")]
        public String LastLinkCreationDateForXml
        {
            // Uses the same format as LastSyncDateForXml; a MinValue date reads as null here, so
            // it is written out as absent.
            get { return LastLinkCreationDate.HasValue ? LastLinkCreationDate.Value.ToString("yyyy-MM-ddTHH:mm:ss.fffffffzzz") : null; }
            set { LastLinkCreationDate = value == null ? default(DateTimeOffset?) : DateTimeOffset.Parse(value); }
        }

        [XmlIgnore()]
        public DateTimeOffset? LastLinkCreationDate
        {
            get { return !_LastLinkCreationDate.HasValue || _LastLinkCreationDate.Value.DateTime == DateTime.MinValue || _LastLinkCreationDate == DateTimeOffset.MinValue ? default(DateTimeOffset?) : _LastLinkCreationDate; }
            set { _LastLinkCreationDate = value; }
        }

        /// <summary>
        /// The backing field defaults to 0, which is ConnectionSettings rather than NotConfigured,
        /// until a stored value is loaded.
        /// </summary>
        public ConfigurationStage ConfigurationStage
        {
            get { return _configurationStage; }
            set { _configurationStage = value; }
        }

        public Int32 RevisionNumber { get; set; }
    }
}
