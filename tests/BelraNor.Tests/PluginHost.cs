using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using BelraNor.RE7DataObjects;
using BelraNorBase;
using Eltelix.PIA.RE7.BBInterfaces;
using Newtonsoft.Json.Linq;

namespace BelraNor.Tests
{
    /// <summary>
    /// The host's part: the plug-in created and initialised with a stand-in shell host over a fresh
    /// database, and closed down afterwards, as the host does.
    /// </summary>
    sealed class PluginHost : IDisposable
    {
        public PluginHost(string userName = "Supervisor")
        {
            Host = new TestHost(userName);
            PluginMain.ClearSettingCache();
            IntegrationManager.ClearCache();
            IBBShellHost shell = Host.Shell;
            Plugin.OnInit(ref shell);
        }

        public TestHost Host { get; private set; }

        public IPlugin Plugin { get; } = new PluginMain();

        /// <summary>
        /// The connection settings the first-run page saves, for the stand-in platform.
        /// </summary>
        public void Connect(string password = "Harbor-Lights-42")
        {
            var settings = PluginMain.ConnectionSettings;
            settings.TorbeRaURLAsString = "https://school.example/";
            settings.TorbeRaUserName = "sync.plugin";
            settings.TorbeRaPasswordDecrypted = password;
            settings.Save(PluginMain.SessionContext);
        }

        public string Stream(string name)
        {
            return (string)Host.Scalar("SELECT CONTENT FROM TEXTSTREAMS WHERE NAME = @p0", @"\Eltelix\System\TorbeRaPlugin\" + name);
        }

        public void Dispose()
        {
            Plugin.OnCloseDown();
            Host.Dispose();
        }
    }

    /// <summary>
    /// A stand-in server, started on the port App.config names for it.
    /// </summary>
    sealed class StandInServer : IDisposable
    {
        readonly Process process;
        readonly string dataFile;

        StandInServer(string program, string arguments, string dataFile = null)
        {
            this.dataFile = dataFile;
            process = Process.Start(new ProcessStartInfo("mono", string.Format("\"{0}\" {1}", Path.Combine(Folder, program), arguments))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            });
            var listening = new System.Threading.ManualResetEvent(false);
            process.OutputDataReceived += (sender, e) =>
            {
                if (!listening.Set())
                {
                    return;
                }
                lock (Output)
                {
                    if (e.Data != null && !e.Data.Contains("listening on"))
                    {
                        Output.Add(e.Data);
                    }
                }
            };
            process.BeginOutputReadLine();
            listening.WaitOne(10000);
        }

        static string Folder { get { return AppDomain.CurrentDomain.BaseDirectory; } }

        /// <summary>
        /// The school platform, from a copy of its sample data changed as a test needs.
        /// </summary>
        public static StandInServer School(Action<JObject> change = null)
        {
            var data = JObject.Parse(File.ReadAllText(Path.Combine(Folder, "data.json")));
            change?.Invoke(data);
            string file = Path.GetTempFileName();
            File.WriteAllText(file, data.ToString());
            return new StandInServer("TorbeRaServer.exe", "18470 \"" + file + "\"", file);
        }

        /// <summary>
        /// The update service, offering the given version.
        /// </summary>
        public static StandInServer Updates(string version)
        {
            return new StandInServer("UpdateService.exe", "18471 " + version + " \"" + Path.Combine(Folder, "package") + "\"");
        }

        /// <summary>
        /// What the server printed, such as the errors the plug-in logged with it.
        /// </summary>
        public List<string> Output { get; } = new List<string>();

        public void Dispose()
        {
            process.Kill();
            process.WaitForExit();
            if (dataFile != null)
            {
                File.Delete(dataFile);
            }
        }
    }
}
