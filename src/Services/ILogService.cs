using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace ZalleZo.LocalApp.Services
{
    /// <summary>
    /// Interface for functions that handle processing requests from SocketIO and other general logging functionality.
    /// </summary>
    public interface ILogService
    {
        /// <summary>
        /// Collection of log messages processed by the LogService.
        /// </summary>
        ObservableCollection<string> Logs { get; }

        /// <summary>
        /// Appends a log message to the collection and writes it to the Log.txt file.
        /// </summary>
        Task AddLog(string log, string socketGUID = null);

        /// <summary>
        /// Copies the contents of the log collection to the clipboard.
        /// </summary>
        Task CopyLogsToClipboard();

        /// <summary>
        /// Opens the Log.txt file in the default text editor.
        /// </summary>
        Task OpenLogsInTextEditor();

        /// <summary>
        /// Clears the log collection and log file.
        /// </summary>
        Task ClearLogs();
    }
}
