// Stand-in for the host CRM: the host's interop types that the plug-in uses and no file of the first
// commit declares (its interfaces, coclass names and enums, the plug-in base contract, ADODB's Stream),
// declared once with only the members the plug-in calls.
using System.Collections;
using System.Runtime.InteropServices;

namespace Eltelix.PIA.RE7.BBInterfaces
{
    public interface IBBPhonesAPI : IBBUICollection
    {
        object Add();
        object Item(object index);
        void Remove(object item);
    }

    public interface IBBUIForm
    {
        void Init(ref IBBSessionContext sessionContext);
        void set_DataObject(ref IBBDataObject dataObject);
        object ShowForm(bool modal, ref object parentForm, bool readOnly, ref IBBMoveServer moveServer);
        void CloseDown();
    }

    public interface IBBMoveServer
    {
    }
}

namespace Eltelix.PIA.RE7.ConstitData
{
    public interface CConstituentCodes
    {
        object Add();
        object Item(object index);
        void Remove(object item);
    }

    public interface CEducationMajors
    {
        object Add();
        object Item(object index);
        void Remove(object item);
        int Count();
    }

    public interface CEducationMinors : CEducationMajors
    {
    }
}

namespace Eltelix.PIA.RE7.SuperData7_2
{
    [System.Flags]
    public enum sudRecordsetFlags
    {
        AllowEditing = 1,
        OpenForReports = 2,
    }

    public enum sudBuildSQLJoinTypes
    {
        INNERJOIN = 1,
        LEFTINNERJOIN = 2,
    }
}

namespace ADODB
{
    public interface Stream
    {
        /// <summary>
        /// Write-only here, while ADO's Stream also lets Position be read.
        /// </summary>
        int Position { set; }
        string ReadText(int numChars);
        void Close();
    }
}

namespace BelraNorBase
{
    using Eltelix.PIA.RE7.BBInterfaces;

    /// <summary>
    /// What the host calls on a plug-in it loads.
    /// </summary>
    public interface IPlugin
    {
        string DocumentName { get; }
        string ProductName { get; }
        string HeaderImage { get; }
        void OnInit(ref IBBShellHost host);
        void OnPluginInfoInit(IBBSessionContext sessionContext);
        void OnLoad(ref object document);
        bool ValidForSystem();
        void OnCloseDown();
    }

    [ComImport, Guid("CB5BDC81-93C1-11CF-8F20-00805F2CD064"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IObjectSafety
    {
        [PreserveSig]
        long GetInterfaceSafetyOptions(ref System.Guid iid, out int pdwSupportedOptions, out int pdwEnabledOptions);

        [PreserveSig]
        long SetInterfaceSafetyOptions(ref System.Guid iid, int dwOptionSetMask, int dwEnabledOptions);
    }

    [System.Flags]
    public enum ObjectSafetyOptions
    {
        INTERFACESAFE_FOR_UNTRUSTED_CALLER = 1,
        INTERFACESAFE_FOR_UNTRUSTED_DATA = 2,
    }
}

// Host namespaces that the plug-in names only in using directives.
namespace Eltelix.PIA.RE7.BBUtility { internal class UsingOnly { } }
namespace Eltelix.PIA.RE7.RE7Framework { internal class UsingOnly { } }
namespace Eltelix.PIA.RE7.BBExtensibility { internal class UsingOnly { } }
namespace Eltelix.PIA.RE7.Datalist { internal class UsingOnly { } }
namespace Eltelix.PIA.RE7.BBInterfaces.Constituents { internal class UsingOnly { } }
namespace Eltelix.PIA.RE7.BBInterfaces.BBException { internal class UsingOnly { } }
namespace Eltelix.PIA.RE7.BBInterfaces.BBControls.BBGridControls { internal class UsingOnly { } }
namespace Eltelix.PIA.DataAccess { internal class UsingOnly { } }
namespace Eltelix.DataPortal { internal class UsingOnly { } }
namespace Eltelix.Core.WindowsForms { internal class UsingOnly { } }
