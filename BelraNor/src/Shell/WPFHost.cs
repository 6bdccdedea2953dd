/*
 * Hosts WPF views inside a COM-visible Windows Forms control. On Load it creates an ElementHost
 * that fills the control and, if PluginMain reports a valid system and a non-empty version, shows
 * DownloadUpdatesView; views then replace one another through LoadPage. It also registers a single
 * process-wide unhandled-exception logger and answers object-safety queries.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Forms.Integration;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using BelraNorBase;
using Application = System.Windows.Application;

namespace BelraNor.Shell
{
    /// <summary>
    /// Registered for COM under this ProgId and Guid, so the Guid must stay fixed for existing
    /// registrations to keep resolving to this class.
    /// </summary>
    [ProgId("BelraNor.WPFHost")]
	[ComVisible(true), Guid("0f026c43-d928-4f4d-ab18-e9dafbb3f1e4")]
    public class WPFHost : System.Windows.Forms.UserControl, IObjectSafety
    {
        /// <summary>
        /// Created in WPFHost_Load, so LoadPage works only after the Load event has run.
        /// </summary>
        private ElementHost ctrlHost;

        public WPFHost()
        {
            InitializeComponent();
            AttachUnhandledExceptionEventHandler();
        }

        private void WPFHost_Load(object sender, EventArgs e)
        {
            ctrlHost = new ElementHost();
            ctrlHost.Dock = System.Windows.Forms.DockStyle.Fill;
            ctrlHost.SetBounds(0, 0, 100, 0, System.Windows.Forms.BoundsSpecified.Width);

            this.Controls.Add(ctrlHost);

            // When either check fails the host stays empty and only a warning is logged.
            if (PluginMain.ValidForSystem && !String.IsNullOrEmpty(PluginMain.RaiserEdgeVersion))
            {
                IntegrationManager.BusinessProcessingOptionShown = false;
                LoadPage(new DownloadUpdatesView(this));
            }
            else
            {
                CommonLog.LogEvent("Plugin access blocked due to invalid configuration or insufficient rights.", null, EventLogEntryType.Warning);
            }
        }

        public void LoadPage(System.Windows.UIElement uiElement)
        {
            ctrlHost.Child = uiElement;
        }

        /// <summary>
        /// Static, so the handler is attached once per AppDomain however many hosts are created.
        /// </summary>
        private static UnhandledExceptionEventHandler handler;

        private static void AttachUnhandledExceptionEventHandler()
        {
            if (handler == null)
            {
                handler = OnUnhandledException;
                AppDomain.CurrentDomain.UnhandledException += handler;
            }
        }

        private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs args)
        {
            if (args != null && args.ExceptionObject != null)
            {
                CommonLog.LogEvent("An unhandled exception occurred.", (Exception)args.ExceptionObject);
            }
        }

        /// <summary>
        /// Both options are reported as supported and enabled for every interface id.
        /// </summary>
        private readonly ObjectSafetyOptions m_options = ObjectSafetyOptions.INTERFACESAFE_FOR_UNTRUSTED_CALLER | ObjectSafetyOptions.INTERFACESAFE_FOR_UNTRUSTED_DATA;

        public long GetInterfaceSafetyOptions(ref Guid iid, out int pdwSupportedOptions, out int pdwEnabledOptions)
        {
            pdwSupportedOptions = (int)m_options;
            pdwEnabledOptions = (int)m_options;

            // Zero is S_OK, the COM success code.
            return 0;
        }

        /// <summary>
        /// Accepts any requested options without storing them and reports success, so
        /// GetInterfaceSafetyOptions keeps returning the fixed m_options.
        /// </summary>
        public long SetInterfaceSafetyOptions(ref Guid iid, int dwOptionSetMask, int dwEnabledOptions)
        {
            return 0;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        private System.ComponentModel.IContainer components = null;

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // WPFHost
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Name = "WPFHost";
            this.Load += new System.EventHandler(this.WPFHost_Load);
            this.ResumeLayout(false);
        }

        #endregion
    }
}
