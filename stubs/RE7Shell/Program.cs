// Stand-in for the host CRM's program, and the start of BelraNor: it opens a host session on the
// database file named on its command line (seeded when new), loads the plug-in as the host does,
// shows the plug-in's control, created by its ProgId, in a window, and closes the plug-in down
// when the window closes.
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using BelraNor;
using BelraNorBase;
using Eltelix.PIA.RE7.BBInterfaces;
using RE7Host;

namespace RE7Shell
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            using (var host = new ShellHost(args.Length > 0 ? args[0] : "belranor.db", args.Length > 1 ? args[1] : "Supervisor"))
            {
                IPlugin plugin = new PluginMain();
                IBBShellHost shellHost = host;
                plugin.OnInit(ref shellHost);

                var form = new Form { Text = plugin.ProductName, Width = 1024, Height = 720 };
                form.Controls.Add(CreateControl("BelraNor.WPFHost"));
                form.FormClosed += (sender, e) => plugin.OnCloseDown();
                Application.Run(form);
            }
        }

        /// <summary>
        /// The plug-in's control with that ProgId, or a note of why it could not be made.
        /// </summary>
        private static Control CreateControl(string progId)
        {
            Type[] types;
            try
            {
                types = typeof(PluginMain).Assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                types = ex.Types.Where(t => t != null).ToArray();
            }
            try
            {
                var type = types.First(t => t.GetCustomAttributes(typeof(ProgIdAttribute), false).Cast<ProgIdAttribute>().Any(p => p.Value == progId));
                var control = (Control)Activator.CreateInstance(type);
                control.Dock = DockStyle.Fill;
                return control;
            }
            catch (Exception ex)
            {
                return new Label { Dock = DockStyle.Fill, Text = string.Format("{0} could not be created here: {1}", progId, (ex.InnerException ?? ex).Message) };
            }
        }
    }
}
