/*
 * Every ten minutes, checks a download site for a newer version, downloads the installer to a temp
 * file, compares its SHA-256 with a published hash, and then runs it silently before shutting the
 * desktop app down. alreadyChecking stops checks from overlapping. When the server is busy, the
 * install waits for ServerIsIdle, and the flag stays set until that handler finishes.
 */
using Avalonia.Threading;
using ZalleZo.LocalApp.Models;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace ZalleZo.LocalApp.Services
{
    public class AutoUpdateService : IAutoUpdateService
    {
        private readonly ILocalSettingsService localSettingsService;
        private readonly IWebServerService webServerService;

        private bool alreadyChecking;

        public AutoUpdateService()
        {
            localSettingsService = GlobalState.ServiceProvider.GetRequiredService<ILocalSettingsService>();
            webServerService = GlobalState.ServiceProvider.GetRequiredService<IWebServerService>();
            // Starts the update loop without awaiting it, so construction returns at once.
            startSchedule();
        }

        public async Task CheckForUpdates()
        {
            if (alreadyChecking)
            {
                return; // Let only one check run at a time
            }
            alreadyChecking = true;
            // A non-null handler means the deferred install now owns clearing alreadyChecking.
            EventHandler? onHandler = null;
            try
            {
                using var client = new HttpClient();
                // Null means the current version is not older, so nothing is downloaded.
                if (await CheckForNewVersion(client) is not null)
                {
                    var latestFile = await DownloadLatestVersion(client);
                    // On a mismatch the download is deleted, and finally clears the flag.
                    if (!await ValidateLatestVersionHash(client, latestFile))
                    {
                        File.Delete(latestFile);
                        return;
                    }
                    if (webServerService.Server.Busy())
                    {
                        // Unsubscribes itself and clears the flag even when the installer throws.
                        onHandler = async (_, _) =>
                        {
                            try
                            {
                                await RunInstaller(latestFile);
                            }
                            finally
                            {
                                webServerService.Server.ServerIsIdle -= onHandler;
                                alreadyChecking = false;
                            }
                        };
                        webServerService.Server.ServerIsIdle += onHandler;
                    }
                    else
                    {
                        await RunInstaller(latestFile);
                    }
                }
            }
            catch
            {
                // Detaches a handler that was already attached and nulls it, so finally clears the
                // flag.
                if (onHandler is not null)
                {
                    webServerService.Server.ServerIsIdle -= onHandler;
                    onHandler = null;
                } // Something went wrong, just move on like nothing happened, try again later
            }
            finally
            {
                // The flag stays set while a deferred handler is still waiting.
                if (onHandler is null)
                {
                    alreadyChecking = false;
                }
            }
        }

        public async Task<string?> CheckForNewVersion(HttpClient client)
        {
            var baseFileUrl = localSettingsService.GetInstallerDownloadURL();
            var latestFilePath = $"{baseFileUrl}/latest.txt";
            var latestVersionString = await client.GetStringAsync(latestFilePath);
            var latestVersion = Version.Parse(latestVersionString);
            if (GetCurrentVersion().CompareTo(latestVersion) < 0)
            {
                return latestVersionString;
            }
            return null;
        }

        public async Task<bool> ValidateLatestVersionHash(HttpClient client, string latestExePath)
        {
            var hashURL = $"{localSettingsService.GetInstallerDownloadURL()}/hash.txt";
            // Fetched outside the try, so a failed request propagates to the caller instead of
            // returning false.
            var latestSHA = await client.GetStringAsync(hashURL);
            try
            {
                using var fileStream = File.OpenRead(latestExePath);
                using var sha256 = SHA256.Create();
                
                var hash = sha256.ComputeHash(fileStream);
                // BitConverter gives uppercase hyphenated hex: bytes 0x0A,0xFF become "0A-FF",
                // then "0AFF", which is compared exactly with the fetched text.
                var hashString = BitConverter.ToString(hash).Replace("-", "");
                return latestSHA == hashString;
            }
            catch
            {
                // Failing to open or hash the file counts as a mismatch.
                return false;
            }
        }

        public async Task<string> DownloadLatestVersion(HttpClient client)
        {
            // ref issue with stream being disposed - https://github.com/dotnet/aspnetcore/issues/63157
            var fileUrl = $"{localSettingsService.GetInstallerDownloadURL()}/GS Local-latest.exe";
            // The response stream is copied into a new temp file, and that file's path is
            // returned.
            var stream = await client.GetStreamAsync(fileUrl).ConfigureAwait(false);
            return writeStreamToTemp(stream);
        }

        public Version GetCurrentVersion()
        {
            return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        }

        public async Task RunInstaller(string fileName)
        {
            var processInfo = new System.Diagnostics.ProcessStartInfo
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                FileName = fileName,
                WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
                Arguments = "/VERYSILENT"
            };
            // Shutdown runs on the UI thread; on non-desktop lifetimes the cast gives null and
            // nothing shuts down.
            System.Diagnostics.Process.Start(processInfo);
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                (Avalonia.Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.Shutdown();
            });
        }

        private string writeStreamToTemp(Stream contents)
        {
            // GetTempFileName creates an empty file, which File.Create then overwrites.
            var tempFile = Path.GetTempFileName();
            using (var fileStream = File.Create(tempFile))
            {
                contents.CopyTo(fileStream);
            }
            return tempFile;
        }

        private async Task startSchedule()
        {
            using var timer = new PeriodicTimer(TimeSpan.FromMinutes(10));
            // Ticks every ten minutes, with the first tick after ten minutes, and awaits each
            // check before the next wait.
            while (await timer.WaitForNextTickAsync())
            {
                await CheckForUpdates();
            }

        }
    }
}
