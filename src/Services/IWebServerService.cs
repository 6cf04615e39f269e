using ZalleZo.LocalApp.WebServer;
using System.Threading.Tasks;

namespace ZalleZo.LocalApp.Services
{
    /// <summary>
    /// Interface for functions that interact with the web server.
    /// </summary>
    public interface IWebServerService
    {
        /// <summary>
        /// The current status of the web server.
        /// </summary>
        string ServerStatus { get; set; }

        /// <summary>
        /// The backing object used for interacting with the web server.
        /// </summary>
        Server Server { get; }

        /// <summary>
        /// Starts the web server.
        /// </summary>
        Task StartServer();

        /// <summary>
        /// Stops the web server.
        /// </summary>
        Task StopServer();
    }
}
