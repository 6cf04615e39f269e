using System.Net.Http;
using System.Threading.Tasks;

namespace ZalleZo.LocalApp.Services
{
    /// <summary>
    /// Interface for functions in the AutoUpdateService.
    /// </summary>
    public interface IAutoUpdateService
    {
        /// <summary>
        /// Checks for updates to the LocalApp EXE and initiates the update process if a new version is found.
        /// </summary>
        Task CheckForUpdates();

        /// <summary>
        /// Checks the LocalApp API for a new version of the LocalApp EXE and returns the version number if applicable.
        /// </summary>
        Task<string> CheckForNewVersion(System.Net.Http.HttpClient client);

        /// <summary>
        /// Downloads the latest version of the LocalApp EXE from the LocalApp API and saves it to the local directory.
        /// </summary>
        Task<string> DownloadLatestVersion(System.Net.Http.HttpClient client);

        /// <summary>
        /// Launches the LocalApp EXE and closes the current instance of the LocalApp.
        /// </summary>
        Task RunInstaller(string fileName);

        /// <summary>
        /// Gets the current version of the LocalApp EXE currently running.
        /// </summary>
        System.Version GetCurrentVersion();

        /// <summary>
        /// Validates the SHA256 hash of the latest version of the LocalApp EXE against the hash provided by the LocalApp API.
        /// </summary>
        Task<bool> ValidateLatestVersionHash(HttpClient client, string latestExePath);

    }
}
