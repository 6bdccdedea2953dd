using System;
using System.Configuration;
using System.IO;
using System.Reflection;
using Xunit;

namespace BelraNor.Tests
{
    // The update check as the download page runs it.
    public class UpdateTests
    {
        /// <summary>
        /// Under Mono the first SOAP proxy swaps the configuration system for a web one that
        /// reads no appSettings; this lets that happen once and puts the application's back.
        /// </summary>
        static void KeepAppSettings()
        {
            var flags = BindingFlags.NonPublic | BindingFlags.Static;
            var configSystem = typeof(ConfigurationManager).GetField("configSystem", flags).GetValue(null);
            new PluginUpdateService.UpdateService().Dispose();
            typeof(ConfigurationManager).GetMethod("ChangeConfigurationSystem", flags).Invoke(null, new[] { configSystem });
        }

        [Fact]
        public void NewerVersionIsFoundDownloadedAndUnpackedButAnEqualOneIsNot()
        {
            KeepAppSettings();
            using (var plugin = new PluginHost())
            {
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Contoso\BelraNor\versions\9.1.0.0");
                using (StandInServer.Updates("9.1.0.0"))
                {
                    var manager = new Shell.VersionManager();
                    Assert.True(manager.NewVersionExists());
                    manager.DownloadUpdate();
                    Assert.True(File.Exists(Path.Combine(folder, "ReleaseNotes.txt")));
                }
                Directory.Delete(folder, true);
                using (StandInServer.Updates(typeof(PluginMain).Assembly.GetName().Version.ToString()))
                {
                    Assert.False(new Shell.VersionManager().NewVersionExists());
                }
            }
        }
    }
}
