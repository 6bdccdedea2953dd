using System;
using System.Configuration;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using BelraNor.PluginUpdateService;

namespace BelraNor
{
    /// <summary>
    /// Plugin Version Management class
    /// </summary>
    internal class VersionManager
    {
        /// <summary>
        /// The default plugin update service URL
        /// </summary>
        private const string defaultPluginUpdateServiceUrl = "http://pluginupdate.example/PluginUpdateService/PluginUpdateService.svc";

        /// <summary>
        /// The installed version of the plugin
        /// </summary>
        private readonly Version installedVersion;

        /// <summary>
        /// The latest version of the plugin
        /// </summary>
        private VersionInformation latestVersion;

        /// <summary>
        /// The update service
        /// </summary>
        private readonly UpdateService updateService;

        /// <summary>
        /// Holder for IsNewVersionExists().  This reduces the requests to the update service.
        /// </summary>
        private bool? newVersionExists;

        /// <summary>
        /// Initializes a new instance of the <see cref="VersionManager"/> class.
        /// </summary>
        public VersionManager()
        {
            // The installed version comes from this assembly's metadata, so it follows the
            // assembly version the plugin is built with.
            installedVersion = Assembly.GetExecutingAssembly().GetName().Version;
            updateService = new UpdateService();
            // A missing or empty BelraNor_UpdateServiceURL setting falls back to the built-in
            // default address.
            var urlOverride = GetPluginUpdateServiceUrl();
            if (!string.IsNullOrEmpty(urlOverride))
            {
                updateService.Url = urlOverride;
            }
            else
            {
                updateService.Url = defaultPluginUpdateServiceUrl;
            }
        }

        /// <summary>
        /// Checks if a newer version is available.
        /// </summary>
        /// <returns>false if the plugin is hosted or update checking is disabled</returns>
        private static bool CheckIfNewerVersionExists()
        {
            // Hosted instances never query the update service, whatever the configuration says.
            if (PluginMain.IsHosted)
            {
                return false;
            }

            // don't check if configured otherwise
            if (!CheckForNewerVersions())
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Checks for newer versions.
        /// </summary>
        /// <returns>true if we should check for newer versions</returns>
        private static bool CheckForNewerVersions()
        {
            // Checking defaults to on. bool.TryParse writes false when it fails, so a setting that
            // is present but unparseable turns checking off.
            var result = true;
            var configValue = ConfigurationManager.AppSettings["BelraNor_CheckForNewerVersions"];
            if (!string.IsNullOrEmpty(configValue))
            {
                bool.TryParse(configValue, out result);
            }

            return result;
        }

        /// <summary>
        /// Determines whether to always flag that a newer version is available.
        /// </summary>
        /// <returns>
        /// false by default; setting to true would force the plugin to update.
        /// </returns>
        private static bool AlwaysFlagNewerVersionAvailable()
        {
            // Defaults to off. An unparseable setting also leaves it false.
            var result = false;
            var configValue = ConfigurationManager.AppSettings["BelraNor_AlwaysFlagNewerVersionAvailable"];
            if (!string.IsNullOrEmpty(configValue))
            {
                bool.TryParse(configValue, out result);
            }

            return result;
        }

        /// <summary>
        /// Gets the name of the plugin update service URL.
        /// </summary>
        /// <returns>Overridden URL of the update service</returns>
        private static string GetPluginUpdateServiceUrl()
        {
            var configValue = ConfigurationManager.AppSettings["BelraNor_UpdateServiceURL"];
            return configValue;
        }

        /// <summary>
        /// Determines if there is a newer version of the plugin available.
        /// </summary>
        /// <returns>true if there is a newer version available.  false if not available or unknown.</returns>
        internal bool NewVersionExists()
        {
            // The answer is computed once per instance. It is stored as false first, so a disabled
            // check, a failed call or an empty reply is cached and the service is not called
            // again.
            if (!newVersionExists.HasValue)
            {
                newVersionExists = false;
                if (CheckIfNewerVersionExists())
                {
                    try
                    {
                        latestVersion = updateService.GetLatestVersion(PluginName.BelraNor);
                    }
                    catch (Exception ex)
                    {
                        // The error is logged and swallowed. latestVersion stays null and the
                        // cached answer stays false.
                        CommonLog.LogEvent($"An error occurred while determining the latest version of the plugin.", ex);
                    }
                }

                if (latestVersion != null)
                {
                    var latestVersionNumber = latestVersion.Version;

                    // If a newer version is available, or if we are always setting a newer version to be available
                    if ((installedVersion < new Version(latestVersionNumber)) || AlwaysFlagNewerVersionAvailable())
                    {
                        newVersionExists = true;
                    }
                }
            }

            return newVersionExists.Value;
        }

        /// <summary>
        /// Downloads the latest version of the plugin from the update service, extracts the package to the proper location.
        /// </summary>
        internal void DownloadUpdate()
        {
            // This relies on NewVersionExists having filled latestVersion. When it returns false,
            // nothing is downloaded.
            if (this.NewVersionExists())
            {
                try
                {
                    var ver = latestVersion.Version;

                    // The zip and the extracted files share the per-version folder, and extraction
                    // needs the finished download.
                    this.Download(ver);
                    UnZipPackage(GetDownloadFileName(ver), GetDownloadDirectoryName(ver));
                }
                catch (Exception ex)
                {
                    CommonLog.LogEvent($"An error occurred while downloading the latest version of the plugin.", ex);
                }
            }
        }

        /// <summary>
        /// Downloads the specified version.
        /// </summary>
        /// <param name="ver">The version.</param>
        private void Download(string ver)
        {
            var zipFileName = GetDownloadFileName(ver);
            if (File.Exists(zipFileName))
            {
                // An earlier file with the same name is removed so the new download replaces it.
                File.Delete(zipFileName);
            }

            // GetDownloadFileName has already created the folder, which meets the requirement
            // noted below.
            using (var webClient = new WebClient())
            {
                // note: the destination directory must already exist
                webClient.DownloadFile(new Uri(latestVersion.Url), zipFileName);
            }
        }

        /// <summary>
        /// Gets the name of the zip file to download to.
        /// </summary>
        /// <param name="ver">The version.</param>
        /// <returns>destination zipfile name</returns>
        private static string GetDownloadFileName(string ver)
        {
            return Path.Combine(GetDownloadDirectoryName(ver), $"{ver}.zip");
        }

        /// <summary>
        /// Gets the download directory name.
        /// </summary>
        /// <param name="ver">The version.</param>
        /// <returns>download directory</returns>
        private static string GetDownloadDirectoryName(string ver)
        {
            // Example: version "2.1.0" maps to ApplicationData\Eltelix\BelraNor\versions\2.1.0.
            // The zip inside it is 2.1.0.zip.
            var downloadFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Eltelix\BelraNor\versions", ver);
            if (!Directory.Exists(downloadFolder))
            {
                Directory.CreateDirectory(downloadFolder);
            }

            return downloadFolder;
        }

        /// <summary>
        /// Unzips the specified zip file to the destination directory.
        /// </summary>
        /// <param name="zipFilePath">The zip file path.</param>
        /// <param name="unZipFolderLocation">The un zip folder location.</param>
        private static void UnZipPackage(string zipFilePath, string unZipFolderLocation)
        {
            using (var archive = ZipFile.OpenRead(zipFilePath))
            {
                // Entries ending in "/" are directory entries. They are skipped, and folders are
                // created from the file paths instead.
                foreach (var entry in archive.Entries.Where(e => !e.FullName.EndsWith("/", StringComparison.Ordinal)))
                {
                    var dirPath = Path.GetDirectoryName(Path.Combine(unZipFolderLocation, entry.FullName));

                    // create sub directories
                    if (!Directory.Exists(dirPath))
                    {
                        Directory.CreateDirectory(dirPath);
                    }

                    // extract the file
                    entry.ExtractToFile(Path.Combine(unZipFolderLocation, entry.FullName), true);
                }
            }
        }
    }
}
