/*
 * Acts as the plugin entry point for the host application and keeps process-wide static state for
 * it. OnInit stores the host, and the SessionContext getter derives a bypass session context from
 * it on first use; OnPluginInfoInit may instead hand a context in directly. Settings and tracking
 * objects are loaded lazily through RE7Streamable.Load with that context and cached in static
 * fields until ClearSettingCache nulls them. OnCloseDown disposes the field formatter, clears the
 * integration cache, frees any held lock and releases the session context.
 */
using Eltelix.PIA.RE7.BBInterfaces;
using System;
using System.IO;
using System.Reflection;
using BelraNor.RE7DataObjects;
using BelraNor.Settings;
using BelraNorBase;

namespace BelraNor
{
    public partial class PluginMain : IPlugin
    {
        #region Private Fields
        /// <summary>
        /// These fields and the tracking fields below are lazy caches behind the matching static
        /// properties; null means not yet loaded, and ClearSettingCache returns all of them to that
        /// state.
        /// </summary>
        static AddressSettings _addressSettings;
        static ConnectionSettings _connectionSettings;
        static DataScrubbingSettings _dataScrubbingSettings;
        static EmployeeSettings _employeeSettings;
        static ParentSettings _parentSettings;
        static StudentSettings _studentSettings;
        static RoleSettings _roleSettings;

        static ChangeSetIndex _changeSetIndex;
        static MatchSelections _matchSelections;
        static ProcessedMatches _processedMatches;
        static UnconfirmedRecords _unconfirmedRecords;
        static NewRecordMatches _newRecordMatches;

        /// <summary>
        /// Host handed in by OnInit; while it is unset, SessionContext and FieldFormatter cannot
        /// build their objects.
        /// </summary>
        static IBBShellHost _REHost;

        static Eltelix.PIA.RE7.BBInterfaces.IBBSessionContext sessionContext;
        private static RE7DataObjects.FieldFormatter fieldFormatter;
        /// <summary>
        /// Nullable so that a value not yet looked up can be told apart from false; each is filled
        /// by its own getter.
        /// </summary>
        static Boolean? phonesTiedToAddresses;
        static Boolean? isHosted;
        #endregion

        #region Internal Fields
        static internal String ProductName
        {
            get
            {
                return CommonData.ProductName;
            }
        }

        static internal String PluginDisplayName
        {
            get { return ProductName; }
        }

        /// <summary>
        /// Only the settings and tracking caches are reset; the session context, field formatter
        /// and the two nullable flags keep their values. The next read of any reset property
        /// reloads it through the current SessionContext.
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
        /// Each of these getters loads its object on first read through SessionContext and returns
        /// the same instance afterwards. If Load gives back null, the next read tries again.
        /// </summary>
        static internal AddressSettings AddressSettings
        {
            get
            {
                if (_addressSettings == null)
                {
                    _addressSettings = RE7Streamable.Load<AddressSettings>(SessionContext);
                }
                return _addressSettings;
            }
        }

        static internal ConnectionSettings ConnectionSettings
        {
            get
            {
                if (_connectionSettings == null)
                {
                    _connectionSettings = RE7Streamable.Load<ConnectionSettings>(SessionContext);
                }
                return _connectionSettings;
            }
        }

        static internal DataScrubbingSettings DataScrubbingSettings
        {
            get
            {
                if (_dataScrubbingSettings == null)
                {
                    _dataScrubbingSettings = RE7Streamable.Load<DataScrubbingSettings>(SessionContext);
                }
                return _dataScrubbingSettings;
            }
        }

        static internal EmployeeSettings EmployeeSettings
        {
            get
            {
                if (_employeeSettings == null)
                {
                    _employeeSettings = RE7Streamable.Load<EmployeeSettings>(SessionContext);
                }
                return _employeeSettings;
            }
        }

        static internal ParentSettings ParentSettings
        {
            get
            {
                if (_parentSettings == null)
                {
                    _parentSettings = RE7Streamable.Load<ParentSettings>(SessionContext);
                }
                return _parentSettings;
            }
        }

        static internal StudentSettings StudentSettings
        {
            get
            {
                if (_studentSettings == null)
                {
                    _studentSettings = RE7Streamable.Load<StudentSettings>(SessionContext);
                }
                return _studentSettings;
            }
        }

        static internal RoleSettings RoleSettings
        {
            get
            {
                if (_roleSettings == null)
                {
                    _roleSettings = RE7Streamable.Load<RoleSettings>(SessionContext);
                }
                return _roleSettings;
            }
        }

        static internal ChangeSetIndex ChangeSetIndex
        {
            get
            {
                if (_changeSetIndex == null)
                {
                    _changeSetIndex = RE7Streamable.Load<ChangeSetIndex>(SessionContext);
                }
                return _changeSetIndex;
            }
        }

        static internal MatchSelections MatchSelections
        {
            get
            {
                if (_matchSelections == null)
                {
                    _matchSelections = RE7Streamable.Load<MatchSelections>(SessionContext);
                }
                return _matchSelections;
            }
        }

        static internal ProcessedMatches ProcessedMatches
        {
            get
            {
                if (_processedMatches == null)
                {
                    _processedMatches = RE7Streamable.Load<ProcessedMatches>(SessionContext);
                }
                return _processedMatches;
            }
        }

        static internal UnconfirmedRecords UnconfirmedRecords
        {
            get
            {
                if (_unconfirmedRecords == null)
                {
                    _unconfirmedRecords = RE7Streamable.Load<UnconfirmedRecords>(SessionContext);
                }
                return _unconfirmedRecords;
            }
        }

        static internal NewRecordMatches NewRecordMatches
        {
            get
            {
                if (_newRecordMatches == null)
                {
                    _newRecordMatches = RE7Streamable.Load<NewRecordMatches>(SessionContext);
                }
                return _newRecordMatches;
            }
        }

        static IBBShellHost REHost
        {
            get
            {
                return _REHost;
            }
        }

        static internal Eltelix.PIA.RE7.BBInterfaces.IBBSessionContext SessionContext
        {
            get
            {
                // The context is built once per host session. With no host and no context supplied
                // through OnPluginInfoInit, null is returned to callers.
                if (sessionContext == null && REHost != null)
                {
                    Eltelix.PIA.RE7.RELibB.CCommonCode CommonCode = null;
                    try
                    {
                        // A helper object is created in the same apartment as the host's context
                        // and is used only to obtain the bypass context. The finally block shuts
                        // it down and releases it even if a step throws.
                        CommonCode = (Eltelix.PIA.RE7.RELibB.CCommonCode)PluginHelper.CreateInSameApartment(REHost.SessionContext, "RELibB7.CCommonCode");
                        // Init takes its argument by ref, so the host context is first copied into
                        // a local variable.
                        Eltelix.PIA.RE7.BBInterfaces.IBBSessionContext hostContext = REHost.SessionContext;
                        CommonCode.Init(ref hostContext);
                        // The returned context carries both bypass flags, combined with a bitwise
                        // OR, and becomes the cached sessionContext used by everything else here.
                        sessionContext = CommonCode.GetBypassContext(Eltelix.PIA.RE7.BBInterfaces.BYPASS_FLAG.byConstituent | Eltelix.PIA.RE7.BBInterfaces.BYPASS_FLAG.byPackage, "DateSerial");
                    }
                    finally
                    {
                        if (CommonCode != null)
                        {
                            CommonCode.CloseDown();
                            RE7DataObjects.ComObject.Release(CommonCode);
                        }
                    }
                }
                return sessionContext;
            }
        }

        static internal FieldFormatter FieldFormatter
        {
            get
            {
                // Created once, and only when a host is present; OnCloseDown disposes it and nulls
                // the field, so a later read makes a new one.
                if (fieldFormatter == null && REHost != null)
                {
                    fieldFormatter = new FieldFormatter(SessionContext);
                }
                return fieldFormatter;
            }
        }

        /// <summary>
        /// Not cached: each read asks GeneralInfo again through SessionContext.
        /// </summary>
        static internal Int32 RaiserEdgeMajorVersion
        {
            get { return GeneralInfo.GetRaiserEdgeMajorVersion(SessionContext); }
        }

        static internal String RaiserEdgeVersion
        {
            get { return GeneralInfo.GetRaiserEdgeVersion(SessionContext); }
        }

        static internal Boolean PhonesTiedToAddresses
        {
            get
            {
                // The version check gates the lookup. While the version is null, nothing is cached
                // and the property reports true, so a later read can still fetch the real value.
                if (phonesTiedToAddresses.HasValue == false && RaiserEdgeVersion != null)
                {
                    phonesTiedToAddresses = GeneralInfo.GetPhonesTiedToAddresses(SessionContext);
                }
                return phonesTiedToAddresses ?? true;
            }
        }

        /// <summary>
        /// Values above zero mean a lock is held; ReleaseLock frees it and resets the handle to
        /// zero.
        /// </summary>
        static internal Int32 LockHandle { get; set; }
        #endregion

        #region IPlugin Members
        String IPlugin.DocumentName
        {
            // Looked up beside the executing assembly first, falling back to its resources
            // subfolder; see BuildResourcePath.
            get { return BuildResourcePath(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), CommonData.DocFile); }
        }

        String IPlugin.ProductName
        {
            get { return ProductName; }
        }

        String IPlugin.HeaderImage
        {
            get { return BuildResourcePath(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), CommonData.HeaderImage); }
        }

        void IPlugin.OnInit(ref IBBShellHost reHost)
        {
            // Reset this object whenever we get a call to OnInit
            // This can happen if the user logs out and logs back into RE but the DLL is never unloaded
            sessionContext = null;
            // Sets the process-wide ServicePointManager default to TLS 1.2 alone, replacing
            // whatever protocol set was enabled before.
            System.Net.ServicePointManager.SecurityProtocol = (System.Net.SecurityProtocolType.Tls12);
            _REHost = reHost;
        }

        /// <summary>
        /// Replaces the cached context with the one supplied, so the SessionContext getter does not
        /// build its own bypass context while this value is non-null.
        /// </summary>
        void IPlugin.OnPluginInfoInit(Eltelix.PIA.RE7.BBInterfaces.IBBSessionContext sessionContext)
        {
            PluginMain.sessionContext = sessionContext;
        }

        void IPlugin.OnLoad(ref object doc)
        {
        }

        bool IPlugin.ValidForSystem()
        {
            return ValidForSystem;
        }

        static internal Boolean ValidForSystem
        {
            // Needs a non-null SessionContext, so this can only give an answer after OnInit or
            // OnPluginInfoInit has run.
            get { return SessionContext.Security.HasSuperVisorRights(0); }
        }

        static internal Boolean IsHosted
        {
            get
            {
                if (isHosted.HasValue == false)
                {
                    // The context is cast to the extended interface whose indexer exposes
                    // environment options, and the hosting option is unboxed to Boolean. The
                    // result stays cached for the life of the process, since neither OnInit nor
                    // OnCloseDown clears isHosted.
                    isHosted = (Boolean)((Eltelix.PIA.RE7.BBInterfaces.IBBSessionContext2)SessionContext)[Eltelix.PIA.RE7.BBInterfaces.EBBEnvironmentOptions.eo_BBHosting];
                }
                return isHosted.Value;
            }
        }
        #endregion

        static Boolean HasPluginHostingKey()
        {
            // Opens a text-stream accessor on the session context only to test whether the fixed
            // key path exists. The finally block closes and releases it whether Exists returns or
            // throws.
            Eltelix.PIA.RE7.REAPI.CDBTextStreams CDBTextStreams = new Eltelix.PIA.RE7.REAPI.CDBTextStreams();
            try
            {
                CDBTextStreams.Init(SessionContext);
                return CDBTextStreams.Exists(@"\Eltelix\System\TorbeRaPlugin\HostingEnable");
            }
            finally
            {
                if (CDBTextStreams != null)
                {
                    CDBTextStreams.CloseDown();
                    RE7DataObjects.ComObject.Release(CDBTextStreams);
                }
            }
        }

        #region IPlugin Members
        void IPlugin.OnCloseDown()
        {
            // The formatter is disposed before the context it was built from is released.
            if (fieldFormatter != null)
            {
                fieldFormatter.Dispose();
                fieldFormatter = null;
            }
            if (sessionContext != null)
            {
                // Cleanup that needs the live context runs first. ReleaseLock builds a LockManager
                // from SessionContext, so it must come before the context is released and nulled;
                // otherwise the getter would derive a fresh context from the host.
                IntegrationManager.ClearCache();
                ReleaseLock();

                RE7DataObjects.ComObject.Release(sessionContext);
                // Nulling the field lets a later SessionContext read rebuild the context from the
                // host.
                sessionContext = null;
            }
        }
        #endregion

        /// <summary>
        /// Example: basePath "plugin" and fileName "help.htm" return "plugin/help.htm" if that file
        /// exists, otherwise "plugin/resources/help.htm", without checking that the fallback
        /// exists.
        /// </summary>
        private static String BuildResourcePath(String basePath, String fileName)
        {
            String pathBesideAssembly = Path.Combine(basePath, fileName);
            if (File.Exists(pathBesideAssembly))
            {
                return pathBesideAssembly;
            }
            return Path.Combine(basePath, "resources", fileName);
        }

        private static void ReleaseLock()
        {
            if (LockHandle > 0)
            {
                // The using block disposes the LockManager after freeing the lock. LockHandle is
                // reset inside that block, so if FreeLock throws, the handle keeps its value.
                using (LockManager lockManager = new LockManager(SessionContext))
                {
                    lockManager.FreeLock(LockHandle);
                    LockHandle = 0;
                }
            }
        }
    }
}
