/*
 * Acts as the plugin's entry point and its shared static state. The host calls the plugin
 * interface members: `OnInit` stores the shell host, `SessionContext` builds a session context
 * from that host on first use, and `OnCloseDown` releases that context. Settings objects and
 * match/change records are each loaded lazily through `RE7Streamable.Load` using that session
 * context and cached in static fields until `ClearSettingCache` drops them. Every loader goes
 * through `SessionContext`, so a host or a context must be supplied before any setting is read.
 */
using BBInterfaces = Eltelix.PIA.RE7.BBInterfaces;
using CCommonCode = Eltelix.PIA.RE7.RELibB.CCommonCode;
using CDBTextStreams = Eltelix.PIA.RE7.REAPI.CDBTextStreams;
using System.IO;
using System.Net;
using System.Reflection;
using BelraNor.Settings;

namespace BelraNor
{
    public partial class PluginMain : BelraNorBase.IPlugin
    {
        /// <summary>
        /// These static caches start as null and are filled on first read. They last across calls
        /// until `ClearSettingCache` resets them.
        /// </summary>
        private static AddressSettings _addressSettings;
        private static ConnectionSettings _connectionSettings;
        private static DataScrubbingSettings _dataScrubbingSettings;
        private static EmployeeSettings _employeeSettings;
        private static ParentSettings _parentSettings;
        private static StudentSettings _studentSettings;
        private static RoleSettings _roleSettings;

        private static ChangeSetIndex _changeSetIndex;
        private static MatchSelections _matchSelections;
        private static ProcessedMatches _processedMatches;
        private static UnconfirmedRecords _unconfirmedRecords;
        private static NewRecordMatches _newRecordMatches;

        private static BBInterfaces.IBBShellHost _REHost;
        private static BBInterfaces.IBBSessionContext sessionContext;

        /// <summary>
        /// Disposed and nulled in `OnCloseDown`.
        /// </summary>
        private static RE7DataObjects.FieldFormatter fieldFormatter;

        private static bool? phonesTiedToAddresses;
        /// <summary>
        /// A nullable value, so "not yet read" can be told apart from false. Once set, it is never
        /// reset here.
        /// </summary>
        private static bool? isHosted;

        internal static string ProductName
        {
            get { return "Connect Raiser's Edge"; }
        }

        /// <summary>
        /// Nulls the twelve cached settings and record objects so the next read of each property
        /// loads fresh data. It does not reset the session context, `fieldFormatter`, `isHosted` or
        /// `phonesTiedToAddresses`.
        /// </summary>
        internal static void ClearSettingCache()
        {
            _addressSettings = null;
            _connectionSettings = null;
            _dataScrubbingSettings = null;
            _employeeSettings = null;
            _parentSettings = null;
            _studentSettings = null;
            _roleSettings = null;

            _changeSetIndex = null;
            _matchSelections = null;
            _processedMatches = null;
            _unconfirmedRecords = null;
            _newRecordMatches = null;

        }

        /// <summary>
        /// Each of these properties follows the same pattern: if the field is null, load it through
        /// the current `SessionContext`, store it and return it. A load that returns null is
        /// retried on the next read.
        /// </summary>
        internal static AddressSettings AddressSettings
        {
            get
            {
                if (_addressSettings == null)
                {
                    _addressSettings = RE7Streamable.Load<AddressSettings>(PluginMain.SessionContext);
                }

                return _addressSettings;
            }
        }

        internal static ConnectionSettings ConnectionSettings
        {
            get
            {
                if (_connectionSettings == null)
                {
                    _connectionSettings = RE7Streamable.Load<ConnectionSettings>(PluginMain.SessionContext);
                }

                return _connectionSettings;
            }
        }

        internal static DataScrubbingSettings DataScrubbingSettings
        {
            get
            {
                if (_dataScrubbingSettings == null)
                {
                    _dataScrubbingSettings = RE7Streamable.Load<DataScrubbingSettings>(PluginMain.SessionContext);
                }

                return _dataScrubbingSettings;
            }
        }

        internal static EmployeeSettings EmployeeSettings
        {
            get
            {
                if (_employeeSettings == null)
                {
                    _employeeSettings = RE7Streamable.Load<EmployeeSettings>(PluginMain.SessionContext);
                }

                return _employeeSettings;
            }
        }

        internal static ParentSettings ParentSettings
        {
            get
            {
                if (_parentSettings == null)
                {
                    _parentSettings = RE7Streamable.Load<ParentSettings>(PluginMain.SessionContext);
                }

                return _parentSettings;
            }
        }

        internal static StudentSettings StudentSettings
        {
            get
            {
                if (_studentSettings == null)
                {
                    _studentSettings = RE7Streamable.Load<StudentSettings>(PluginMain.SessionContext);
                }

                return _studentSettings;
            }
        }

        internal static RoleSettings RoleSettings
        {
            get
            {
                if (_roleSettings == null)
                {
                    _roleSettings = RE7Streamable.Load<RoleSettings>(PluginMain.SessionContext);
                }

                return _roleSettings;
            }
        }

        internal static ChangeSetIndex ChangeSetIndex
        {
            get
            {
                if (_changeSetIndex == null)
                {
                    _changeSetIndex = RE7Streamable.Load<ChangeSetIndex>(PluginMain.SessionContext);
                }

                return _changeSetIndex;
            }
        }

        internal static MatchSelections MatchSelections
        {
            get
            {
                if (_matchSelections == null)
                {
                    _matchSelections = RE7Streamable.Load<MatchSelections>(PluginMain.SessionContext);
                }

                return _matchSelections;
            }
        }
        
        internal static ProcessedMatches ProcessedMatches
        {
            get
            {
                if (_processedMatches == null)
                {
                    _processedMatches = RE7Streamable.Load<ProcessedMatches>(PluginMain.SessionContext);
                }

                return _processedMatches;
            }
        }

        internal static UnconfirmedRecords UnconfirmedRecords
        {
            get
            {
                if (_unconfirmedRecords == null)
                {
                    _unconfirmedRecords = RE7Streamable.Load<UnconfirmedRecords>(PluginMain.SessionContext);
                }

                return _unconfirmedRecords;
            }
        }

        internal static NewRecordMatches NewRecordMatches
        {
            get
            {
                if (_newRecordMatches == null)
                {
                    _newRecordMatches = RE7Streamable.Load<NewRecordMatches>(PluginMain.SessionContext);
                }

                return _newRecordMatches;
            }
        }

        private static BBInterfaces.IBBShellHost REHost
        {
            get
            {
                return _REHost;
            }
        }

        /// <summary>
        /// Returns null while no host is set and no context was supplied. Otherwise, on first use,
        /// it creates a `CCommonCode` in the host session's apartment and asks it for a bypass
        /// context with quick save on and triggers off. That context is cached and replaces direct
        /// use of the host's own context.
        /// </summary>
        internal static BBInterfaces.IBBSessionContext SessionContext
        {
            get
            {
                if (sessionContext == null && REHost != null)
                {
                    CCommonCode commonCode = null;

                    // If any step throws, `sessionContext` stays null, so the next read tries
                    // again. The `finally` block shuts down and releases the helper COM object
                    // whether or not the context was obtained.
                    try
                    {
                        commonCode = (CCommonCode)PluginHelper.CreateInSameApartment(REHost.SessionContext, "RELibB7.CCommonCode");
                        commonCode.Init(REHost.SessionContext);
                        sessionContext = commonCode.GetBypassContext((BBInterfaces.BYPASS_FLAG.bpfSaveQuick | BBInterfaces.BYPASS_FLAG.bpfFireTriggersOff), "DateSerial");
                    }
                    finally
                    {
                        if (commonCode != null)
                        {
                            commonCode.CloseDown();
                            System.Runtime.InteropServices.Marshal.ReleaseComObject(commonCode);
                        }
                    }
                }

                return sessionContext;
            }
        }

        internal static int LockHandle { get; set; }

        string BelraNorBase.IPlugin.DocumentName
        {
            // Resolved next to the executing assembly, or under its `resources` subfolder (see
            // `BuildResourcePath`).
            get { return BuildResourcePath(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "TorbeRaPlugin.htm"); }
        }

        string BelraNorBase.IPlugin.ProductName
        {
            get { return ProductName; }
        }

        string BelraNorBase.IPlugin.HeaderImage
        {
            get { return BuildResourcePath(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "wp_plugin_icon.png"); }
        }
        
        /// <summary>
        /// Clears any earlier context so that `SessionContext` rebuilds one from the new host.
        /// Assigning `SecurityProtocol` sets TLS 1.2 as the only enabled protocol for the whole
        /// process, not just for this plugin.
        /// </summary>
        void BelraNorBase.IPlugin.OnInit(ref BBInterfaces.IBBShellHost reHost)
        {
            sessionContext = null;

            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            _REHost = reHost;
        }

        /// <summary>
        /// Stores the supplied context directly, so `SessionContext` returns it and skips building
        /// a bypass context.
        /// </summary>
        void BelraNorBase.IPlugin.OnPluginInfoInit(BBInterfaces.IBBSessionContext sessionContext)
        {
            PluginMain.sessionContext = sessionContext;
        }

        void BelraNorBase.IPlugin.OnLoad(ref object doc)
        {
        }

        bool BelraNorBase.IPlugin.ValidForSystem()
        {
            return PluginMain.ValidForSystem;
        }

        internal static bool ValidForSystem
        {
            // Dereferences `SessionContext`, so `OnInit` or `OnPluginInfoInit` must have provided
            // a host or a context before this is read.
            get
            {
                return PluginMain.SessionContext.Security.HasSuperVisorRights(0);
            }
        }

        internal static bool IsHosted
        {
            get
            {
                if (!isHosted.HasValue)
                {
                    // Reads the hosting option once through the `IBBSessionContext2` interface.
                    // The cast throws if the context does not implement that interface.
                    isHosted = (((BBInterfaces.IBBSessionContext2)PluginMain.SessionContext)[BBInterfaces.EBBEnvironmentOptions.eo_BBHosting]);
                }

                return isHosted.Value;
            }
        }

        /// <summary>
        /// Reports whether a text stream exists at a fixed path in the database. The stream reader
        /// is shut down and released in `finally`, even when `Exists` throws.
        /// </summary>
        private static bool HasPluginHostingKey()
        {
            CDBTextStreams plugins = null;
            try
            {
                plugins = new CDBTextStreams();
                plugins.Init(PluginMain.SessionContext);
                return plugins.Exists(@"\Eltelix\System\TorbeRaPlugin\HostingEnable");
            }
            finally
            {
                if (plugins != null)
                {
                    plugins.CloseDown();
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(plugins);
                }
            }
        }

        /// <summary>
        /// The formatter is disposed first. The integration cache clear and the lock release run
        /// only when a context exists, and both happen before that context's COM reference is
        /// released. Nulling the field afterwards lets a later `SessionContext` read build a new
        /// context.
        /// </summary>
        void BelraNorBase.IPlugin.OnCloseDown()
        {
            if (fieldFormatter != null)
            {
                fieldFormatter.Dispose();
                fieldFormatter = null;
            }

            if (PluginMain.sessionContext != null)
            {
                IntegrationManager.ClearCache();
                ReleaseLock();
                System.Runtime.InteropServices.Marshal.ReleaseComObject(PluginMain.sessionContext);
                PluginMain.sessionContext = null;
            }
        }

        /// <summary>
        /// If the <paramref name="fileName"/> is found in <paramref name="basePath"/> then return it.  Otherwise, return the path with a 'resources' subdirectory added
        /// </summary>
        /// <param name="basePath">The path to build the full resource path from</param>
        /// <param name="fileName">The file name</param>
        /// <returns>full path to resource file</returns>
        private static string BuildResourcePath(string basePath, string fileName)
        {
            // For example, base "C:\p" and "x.png" return "C:\p\x.png" if that file exists.
            // Otherwise they return "C:\p\resources\x.png" without checking that the second path
            // exists.
            string resourcePath = Path.Combine(basePath, fileName);
            if (File.Exists(resourcePath))
            {
                return resourcePath;
            }

            return Path.Combine(basePath, "resources", fileName);
        }
    }
}
