/*
 * Keeps the most recent log lines in an observable collection for the UI, changing it only on the
 * UI thread. It can copy the lines to the clipboard or write them to a new file that opens in the
 * default editor.
 */
using Avalonia.Threading;
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using TextCopy;

namespace ZalleZo.LocalApp.Services
{
    public class LogService : ILogService
    {
        public ObservableCollection<string> Logs { get; } = new ObservableCollection<string>();
        private readonly int MAX_LOG_QUEUE_SIZE = 300;
        private readonly string folderPath = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "Belsavel_Systems");

        public async Task AddLog(string log, string? socketGUID = null)
        {
            // Formats the line with the current time and, when a socket guid is given, that guid
            // as well.
            var logToAdd = string.IsNullOrEmpty(socketGUID) ?
                StringUtils.ReplacePlaceholders(LocalAppStr.LogFormatNoGuid, [DateTime.Now, log]) :
                StringUtils.ReplacePlaceholders(LocalAppStr.LogFormatWithGuid, [DateTime.Now, log, socketGUID]);
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // There's no need to catch if the log events are updated and changed
                // all subscribers will update in real time, no magic on our end needed
                if (Logs.Count >= MAX_LOG_QUEUE_SIZE)
                {
                    // Once 300 lines are held, the oldest is dropped before each add, which keeps
                    // the count at 300.
                    Logs.RemoveAt(0);
                }
                Logs.Add(logToAdd);
            });
        }

        public async Task ClearLogs()
        {
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                Logs.Clear();
            });
        }

        public async Task CopyLogsToClipboard()
        {
            // Lines are joined with CRLF.
            await ClipboardService.SetTextAsync(string.Join("\r\n", Logs));
        }

        public async Task OpenLogsInTextEditor()
        {
            if (!Directory.Exists(folderPath))
            {
                Directory.CreateDirectory(folderPath);
            }
            // Ticks in the name give each export its own file; UseShellExecute lets the OS open it
            // with the app registered for .log.
            var fullPath = Path.Combine(folderPath, $"logs {DateTime.Now.Ticks}.log");
            var contents = string.Join("\r\n", Logs);
            await File.WriteAllTextAsync(fullPath, contents);
            Process.Start(new ProcessStartInfo(fullPath)
            {
                UseShellExecute = true
            });
        }
    }
}
