/*
 * Loads and saves the user's settings as JSON in a file under local application data, and builds
 * download and info URLs from a prefix chosen by the saved environment. Settings load lazily on
 * first access, and UpdateLocalSettings writes the cached object back.
 */
using ZalleZo.LocalApp.Models;
using System;
using System.IO;

namespace ZalleZo.LocalApp.Services
{
    public class LocalSettingsService : ILocalSettingsService
    {
        private readonly string folderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GS Local");
        private const string fileName = "gslocal.settings";

        private LocalSettings? localSettings;
        public LocalSettings LocalSettings
        {
            get
            {
                // Reads the file only on first access; any read or parse failure, or a null parse,
                // falls back to a new LocalSettings with port 5000.
                if (localSettings is null)
                {
                    try
                    {
                        var fileData = File.ReadAllText(getFullFilePath());
                        localSettings = StringUtils.JsonParse<LocalSettings>(fileData);
                    }
                    catch { } // If anything fails just reset the settings and continue on
                    if (localSettings is null)
                    {
                        localSettings = new LocalSettings();
                    }
                }
                return localSettings;
            }
            private set => localSettings = value;
        }

        /// <summary>
        /// The local prefix can be replaced by an environment variable, which is read once when the
        /// class is loaded.
        /// </summary>
        private static readonly string LOCAL_URL_PREFIX = Environment.GetEnvironmentVariable("GSLOCAL_URL_PREFIX") ?? "https://frontend-local.example/";
        private const string DEV_URL_PREFIX = "https://frontend-dev.example/";
        private const string PROD_URL_PREFIX = "https://frontend-prod.example/";

        private const string INFO_URL = "info";

        private const string INSTALLER_DOWNLOAD_URL = "installers";

        public void UpdateLocalSettings()
        {
            try
            {
                var jsonSettings = StringUtils.JsonStringify(localSettings);
                // Creates the folder when it is missing before writing; any failure is ignored, so
                // changes may not persist.
                if (!Directory.Exists(folderPath))
                {
                    Directory.CreateDirectory(folderPath);
                }
                File.WriteAllText(getFullFilePath(), jsonSettings);
            }
            catch { } // If anything fails just continue on
        }

        public string GetInstallerDownloadURL()
        {
            // Example: with Environment set to Dev, the result is the dev prefix followed by
            // "installers"; the constant prefixes end in a slash, so no separator is added.
            return getURLPrefix() + INSTALLER_DOWNLOAD_URL;
        }

        public string GetInfoURL()
        {
            return getURLPrefix() + INFO_URL;
        }

        private string getURLPrefix()
        {
            // Prod and any unrecognised value both map to the production prefix.
            switch (LocalSettings.Environment)
            {
                case GSEnvironment.Local:
                    return LOCAL_URL_PREFIX;
                case GSEnvironment.Dev:
                    return DEV_URL_PREFIX;
                case GSEnvironment.Prod:
                default:
                    return PROD_URL_PREFIX;
            }
        }

        private string getFullFilePath()
        {
            return Path.Combine(folderPath, fileName);
        }
    }
}
