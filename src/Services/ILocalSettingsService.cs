using ZalleZo.LocalApp.Models;

namespace ZalleZo.LocalApp.Services
{
    /// <summary>
    /// Interface for functions that handle interaction with the LocalSettings configuration file or environment settings active for the LocalApp.
    /// </summary>
    public interface ILocalSettingsService
    {
        /// <summary>
        /// The object deserialized from the LocalSettings.json configuration file. Contains the LastUsedCustomerId and Environment fields used to store the last used Customer ID in the GSLocalAPI and the GSEnvironment associated with the requests being made to the GSLocalAPI.
        /// </summary>
        LocalSettings LocalSettings { get; }

        /// <summary>
        /// Updates the LocalSettings configuration file with the current LocalSetings object.
        /// </summary>
        void UpdateLocalSettings();

        /// <summary>
        /// Based upon the current environment settings, returns the Url for getting information about the latest version of the LocalApp.
        /// </summary>
        string GetInfoURL();

        /// <summary>
        /// Based upon the current environment settings, returns the Url for downloading the latest version of the LocalApp.
        /// </summary>
        string GetInstallerDownloadURL();
    }
}
