/*
 * Decides once per instance whether a newer plugin build is published and, if so, downloads and
 * unpacks it. NewVersionExists asks the update web service for the latest version, compares it
 * with the running assembly's version and caches the answer. DownloadUpdate reuses that answer and
 * the fetched version information, saving the package to a per-version folder under the user's
 * application data and extracting it there. Configuration settings can switch the check off, force
 * the update flag or replace the service address.
 */
using System;
using System.Configuration;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using BelraNor.PluginUpdateService;

namespace BelraNor.Shell
{
	internal class VersionManager
	{
		private const string defaultPluginUpdateServiceUrl = "http://update.contoso.example/PluginUpdateService/PluginUpdateService.svc";

		private readonly Version installedVersion;
		private VersionInformation latestVersion;
		private readonly UpdateService updateService;

		private bool? newVersionExists;

		public VersionManager()
		{
			installedVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
			updateService = new UpdateService();
			// A missing or empty setting falls back to the built-in address.
			string url = GetPluginUpdateServiceUrl();
			if (!string.IsNullOrEmpty(url))
				updateService.Url = url;
			else
				updateService.Url = defaultPluginUpdateServiceUrl;
		}

		private static bool CheckIfNewerVersionExists()
		{
			// We don't care about newer versions while in hosted mode
			return !(PluginMain.IsHosted || CheckForNewerVersions() == false);
		}

		private static bool CheckForNewerVersions()
		{
			var result = true;
			var value = ConfigurationManager.AppSettings["BelraNor_CheckForNewerVersions"];

			if (!string.IsNullOrEmpty(value))
				bool.TryParse(value, out result);

			return result;
		}

		private static bool AlwaysFlagNewerVersionAvailable()
		{
			bool result = false;
			var value = ConfigurationManager.AppSettings["BelraNor_AlwaysFlagNewerVersionAvailable"];

			if (!string.IsNullOrEmpty(value))
				bool.TryParse(value, out result);

			return result;
		}

		private static string GetPluginUpdateServiceUrl()
		{
			return ConfigurationManager.AppSettings["BelraNor_UpdateServiceURL"];
		}

		internal bool NewVersionExists()
		{
			if (newVersionExists == null)
			{
				newVersionExists = false;// Default so that we don't run more than once (per version). Networks issues might yield multiple prompts to update, otherwise.

				if (CheckIfNewerVersionExists())
				{
					try
					{
						latestVersion = updateService.GetLatestVersion(PluginName.BelraNor);
					}
					catch (Exception ex)
					{
						CommonLog.LogEvent("An error occurred while determining the latest version of the plugin.", ex);
					}
				}

				// latestVersion stays null when the check is disabled or the service call failed,
				// which leaves the cached answer false.
				if (latestVersion != null)
				{
					var version = latestVersion.Version;
					// latest version should not be empty
					if (installedVersion < new Version(version)
						|| AlwaysFlagNewerVersionAvailable())
					{
						newVersionExists = true;
					}
				}// else, the PluginUpdateService returned no version for the particular plugin.  Do not run the updater.
			}
			return newVersionExists.Value;
		}

		internal void DownloadUpdate()
		{
			// See if a newer version exists

			if (NewVersionExists())
			{
				try
				{
					var version = latestVersion.Version;
					Download(version);
					// Unpacks into the same per-version folder that holds the downloaded zip.
					UnZipPackage(GetDownloadFileName(version), GetDownloadDirectoryName(version));
				}
				catch (Exception ex)
				{
					CommonLog.LogEvent("An error occurred while downloading the latest version of the plugin.", ex);
				}
			}
		}

		private void Download(string ver)
		{
			var fileName = GetDownloadFileName(ver);

			// If it has already been downloaded, delete the existing file and re-download it.

			if (File.Exists(fileName))
				File.Delete(fileName);

			// The package address comes from the service response, so Download depends on
			// NewVersionExists having filled latestVersion.
			using (var client = new WebClient())
				client.DownloadFile(new Uri(latestVersion.Url), fileName);
		}

		private static string GetDownloadFileName(string ver)
		{
			var downloadDirectoryName = GetDownloadDirectoryName(ver);
			return Path.Combine(downloadDirectoryName, string.Format("{0}.zip", ver));
		}

		private static string GetDownloadDirectoryName(string ver)
		{
			// Create the download location if it does not exist.

			var downloadDirectoryName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
			  @"Contoso\BelraNor\versions" + @"\" + ver);

			if (Directory.Exists(downloadDirectoryName) == false)
				Directory.CreateDirectory(downloadDirectoryName);

			return downloadDirectoryName;
		}

		private static void UnZipPackage(string zipFilePath, string unZipFolderLocation)
		{
			// The trailing separator keeps a folder ending in 2.1 from matching a path under 2.10
			// in the prefix check below.
			var baseFolder = Path.GetFullPath(unZipFolderLocation);
			if (!baseFolder.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
				baseFolder += Path.DirectorySeparatorChar;

			using (var zip = ZipFile.OpenRead(zipFilePath))
			{
				// Ignore directories

				foreach (ZipArchiveEntry file in zip.Entries.Where(e => e.FullName.EndsWith("/", StringComparison.Ordinal) == false))
				{
					var destination = Path.GetFullPath(Path.Combine(baseFolder, file.FullName));
					// Each entry's resolved path must stay inside the target folder; an entry
					// whose name climbs out, such as one starting with ..\, stops extraction with
					// an exception that DownloadUpdate logs.
					if (!destination.StartsWith(baseFolder, StringComparison.OrdinalIgnoreCase))
						throw new InvalidDataException(string.Format("The package entry '{0}' lies outside the target folder.", file.FullName));

					var path = Path.GetDirectoryName(destination);
					if (Directory.Exists(path) == false)
						Directory.CreateDirectory(path);

					// Existing files are overwritten, so running an update again replaces files
					// extracted earlier.
					file.ExtractToFile(destination, true);
				}
			}
		}
	}
}
