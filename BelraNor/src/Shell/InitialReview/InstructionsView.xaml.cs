/*
 * Welcome page of the setup flow. Get Started replaces it in the host with the connection settings
 * page, and Version exposes, for display, the version number of the assembly that contains this
 * code.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace BelraNor.Shell.InitialReview
{
    /// <summary>
    /// Interaction logic for InstructionsView.xaml
    /// </summary>
    public partial class InstructionsView : UserControl
    {
        private WPFHost host;

        public InstructionsView(WPFHost host)
        {
            this.host = host;

            InitializeComponent();

            QAQuickBar.Initialize(host);
        }

        private void GetStarted_Click(object sender, RoutedEventArgs e)
        {
            host.LoadPage(new InitialConnectionSettings(host));
        }

        public static string Version
        {
            get
            {
                return Assembly.GetExecutingAssembly().GetName().Version.ToString();
            }
        }
    }
}
