/*
 * Hosts WPF content inside a COM-visible Windows Forms user control. The constructor registers a
 * process-wide unhandled-exception logger, and a static field keeps it to one registration. The
 * Load event creates a docked ElementHost. When PluginMain reports a valid system and a non-empty
 * RaiserEdgeVersion, Load shows a DownloadUpdatesView; otherwise it only logs a warning. LoadPage
 * swaps the hosted WPF element, and the IObjectSafety members report fixed option flags to COM
 * callers.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using System.Windows;
using System.Runtime.InteropServices;
using BelraNorBase;

namespace BelraNor.Shell
{
    [ComVisible(true)]
    [ProgId("BelraNor.WPFHost")]
    [Guid("0f026c43-d928-4f4d-ab18-e9dafbb3f1e4")]
    public partial class WPFHost : UserControl, IObjectSafety
    {
        /// <summary>
        /// Created in WPFHost_Load rather than the constructor, so it stays null until the Load
        /// event fires.
        /// </summary>
        private ElementHost ctrlHost;
        /// <summary>
        /// Static, so the AppDomain handler is added at most once no matter how many WPFHost
        /// instances are created.
        /// </summary>
        private static UnhandledExceptionEventHandler handler;

        public WPFHost()
        {
            InitializeComponent();
            AttachUnhandledExceptionEventHandler();
        }

        private void WPFHost_Load(object sender, EventArgs e)
        {
            ctrlHost = new ElementHost();
            // Dock the ElementHost to the parent control
            ctrlHost.Dock = DockStyle.Fill;
            // Only the width is set, to 100, because BoundsSpecified.Width leaves the other bounds
            // as they are; Fill docking then sizes the host to the control.
            ctrlHost.SetBounds(0, 0, 100, 0, BoundsSpecified.Width);
            Controls.Add(ctrlHost);

            if (PluginMain.ValidForSystem && !String.IsNullOrEmpty(PluginMain.RaiserEdgeVersion))
            {
                IntegrationManager.BusinessProcessingOptionShown = false;

                // Load the DownloadUpdatesView into the ElementHost child UIElement
                LoadPage(new DownloadUpdatesView(this));
            }
            else
                CommonLog.LogEvent("Plugin access blocked due to invalid configuration or insufficient rights.", null, EventLogEntryType.Warning);
        }

        /// <summary>
        /// Load must have run first, because ctrlHost is created there; each call replaces the
        /// previously hosted element.
        /// </summary>
        public void LoadPage(UIElement uiElement)
        {
            //Sets the host element's child to the specified UIElement.
            ctrlHost.Child = uiElement;
        }

        private static void AttachUnhandledExceptionEventHandler()
        {
            if (handler == null)
            {
                handler = new UnhandledExceptionEventHandler(OnUnhandledException);
                AppDomain.CurrentDomain.UnhandledException += handler;
            }
        }

        private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs args)
        {
            if (args != null && args.ExceptionObject != null)
                CommonLog.LogEvent("An unhandled exception occurred.", (Exception)args.ExceptionObject);
        }

        #region IObjectSafety

        private ObjectSafetyOptions m_options = ObjectSafetyOptions.INTERFACESAFE_FOR_UNTRUSTED_CALLER |
                                                ObjectSafetyOptions.INTERFACESAFE_FOR_UNTRUSTED_DATA;

        public long GetInterfaceSafetyOptions(ref Guid iid, out int pdwSupportedOptions, out int pdwEnabledOptions)
        {
            // Both outputs receive the same flags, so every supported option is reported as
            // enabled whatever iid is asked for, and 0 (S_OK) is returned.
            pdwSupportedOptions = (int)m_options;
            pdwEnabledOptions = (int)m_options;
            return 0;
        }

        public long SetInterfaceSafetyOptions(ref Guid iid, int dwOptionSetMask, int dwEnabledOptions)
        {
            // The requested mask and options are ignored and success is returned, so m_options
            // never changes.
            return 0;
        }

        #endregion IObjectSafety
    }
}
