/*
 * A toolbar of shortcuts that lets a tester move the plugin to a chosen setup stage or page. Each
 * click handler first changes the shared PluginMain.ConnectionSettings or IntegrationManager
 * state, saving where needed, and then asks the host to load the matching view, so the new page
 * sees the updated state. Initialize must run before any click, because every handler uses the
 * host it stores.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Configuration;
using BelraNor.Settings;
using BelraNor.Shell.ReviewChanges;
using BelraNor.Shell.Settings;
using BelraNor.Shell.Matching;
using BelraNor.Shell.InitialReview;

namespace BelraNor.Shell.Controls
{
    /// <summary>
    /// Interaction logic for QAQuickBar.xaml
    /// </summary>
    public partial class QAQuickBar : UserControl
    {
        WPFHost _host;
        bool _qaModeEnabled;
        public bool QAModeEnabled { get => _qaModeEnabled; set => _qaModeEnabled = value; }

        public QAQuickBar()
        {
            // The bar starts collapsed and is shown only when Initialize finds the BelraNor_QAMode
            // app setting set to true.
            Visibility = Visibility.Collapsed;
            InitializeComponent();
        }

        public void Initialize(WPFHost host)
        {
            // A missing or unparsable setting makes TryParse leave the flag false, so the bar
            // stays collapsed.
            bool.TryParse(ConfigurationManager.AppSettings["BelraNor_QAMode"], out _qaModeEnabled);
            _host = host;
            if (QAModeEnabled)
                Visibility = Visibility.Visible;
        }

        void Reset_Click(object sender, RoutedEventArgs e)
        {
            MessageBoxResult result = MessageBox.Show("Are you sure you want to reset the plugin?"
                , "Reset Plugin"
                , MessageBoxButton.YesNo
                , MessageBoxImage.Exclamation
                , MessageBoxResult.No
                );

            // The default button is No, so only an explicit Yes resets the plugin and returns to
            // the splash page.
            if (result == MessageBoxResult.Yes)
            {
                AdvancedSettingsView.ResetPlugin();
                _host.LoadPage(new SplashView(_host));
            }
        }

        void InitialUI_Click(object sender, RoutedEventArgs e)
        {
            // The stage is saved before the page is created, so the stored stage already matches
            // the view being shown.
            PluginMain.ConnectionSettings.ConfigurationStage = ConfigurationStage.ConnectionSettings;
            PluginMain.ConnectionSettings.Save(PluginMain.SessionContext);
            _host.LoadPage(new InitialConnectionSettings(_host));
        }

        void MatchingUI_Click(object sender, RoutedEventArgs e)
        {
            // The flag is set and the cache cleared before the view is constructed, so both are in
            // effect when it loads.
            IntegrationManager.LoadFromUnmatchedRecords = true;
            IntegrationManager.ClearCache();
            _host.LoadPage(new MatchRecordsView(_host));
        }

        void ReviewUI_Click(object sender, RoutedEventArgs e)
        {
            PluginMain.ConnectionSettings.ConfigurationStage = ConfigurationStage.SetupComplete;

            // An existing last sync date is kept, and only a missing one is filled with the
            // current time.
            if (!PluginMain.ConnectionSettings.LastSyncDate.HasValue)
                PluginMain.ConnectionSettings.LastSyncDate = DateTime.Now;

            PluginMain.ConnectionSettings.Save(PluginMain.SessionContext);
            _host.LoadPage(new ReviewChangesView(_host, false));
        }

        void OldUI_Click(object sender, RoutedEventArgs e)
        {
            _host.LoadPage(new Main(_host));
        }

        public static string Version => System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
    }
}
