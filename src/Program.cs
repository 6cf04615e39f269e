/*
 * Starts the desktop app only when neither another copy nor the installer is running; otherwise it
 * may ask the running copy to show its window, then exits. A fresh start opens a pipe server whose
 * callback brings the main window forward, builds the service container into GlobalState, and
 * applies settings from a gslocal link passed as the first argument. Only then does the Avalonia
 * app run, so the stored settings change before any window opens.
 */
using Avalonia;
using System;
using Avalonia.Logging;
using Avalonia.Controls.ApplicationLifetimes;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;
using ZalleZo.LocalApp.Services;
using DesktopNotifications;
using DesktopNotifications.Windows;
using ZalleZo.LocalApp.Models;
using System.Text.RegularExpressions;
using ZalleZo.LocalApp.Utils;

namespace ZalleZo.LocalApp
{
    class Program
    {
        private static readonly Regex protocolRegex = new(@"gslocal:\/\/([a-zA-Z0-9]{8})\/(\d+)\/(\d)", RegexOptions.Compiled | RegexOptions.ECMAScript | RegexOptions.IgnoreCase, TimeSpan.FromSeconds(1));

        [STAThread]
        public static void Main(string[] args)
        {
            // Either condition ends this process before the pipe server or services exist.
            if (SingleApplicationDetector.IsRunning() || InstallerDetector.InstallerIsRunning())
            {
                // While the installer runs, nothing is forwarded; the exit is silent.
                if (!InstallerDetector.InstallerIsRunning() && PipeUtility.IsAnotherInstanceRunning())
                {
                    PipeUtility.SendCommandToShowWindow();
                }

                return;
            }

            // Listening starts before the slow service setup so a second launch during startup can
            // still reach this copy.
            PipeUtility.StartPipeServer(ShowWindow);

            try
            {
                // Build creates the host without starting it; only its provider is kept for other
                // code to read through GlobalState.
                GlobalState.ServiceProvider = BuildServices(args).Build().Services;

                // Command-line arguments are checked here because a gslocal link is passed in as
                // the first argument.
                if (args.Length > 0 && !string.IsNullOrEmpty(args[0]))
                {
                    try
                    {
                        var match = protocolRegex.Match(args[0]);
                        // Any mismatched argument leaves settings untouched and startup continues
                        // normally.
                        if (match.Success && match.Groups.Count == 4)
                        {
                            var localSettingsService = GlobalState.ServiceProvider.GetRequiredService<ILocalSettingsService>();
                            // A port too large for int throws here, before any setting changes, and
                            // the link is dropped by the empty catch, keeping earlier settings.
                            var port = int.Parse(match.Groups[2].Value);
                            localSettingsService.LocalSettings.CompanyId = match.Groups[1].Value;
                            localSettingsService.LocalSettings.Port = port;
                            // The third group is a single digit, so values 0 to 9 are cast
                            // straight to the enum.
                            localSettingsService.LocalSettings.Environment = (GSEnvironment)int.Parse(match.Groups[3].Value);
                            localSettingsService.LocalSettings.RememberCompanyId = true;

                            // Persisting happens only after all four fields are set.
                            localSettingsService.UpdateLocalSettings();
                        }
                    }
                    catch { }
                }

                // Blocks until the app shuts down; any exception from it lands in the catch below.
                BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
            }
            catch
            {
                // Ignored
            }
            finally
            {
                // Runs after a normal or failed run, but not on the early return above, which sits
                // outside the try.
                SingleApplicationDetector.Close();
            }
        }

        private static void ShowWindow()
        {
            // The pipe callback can arrive off the UI thread, so window work is posted to
            // Avalonia's dispatcher.
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                if (Application.Current.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
                {
                    if (lifetime.MainWindow != null)
                    {
                        // Window exists, just bring to front
                        if (lifetime.MainWindow.WindowState == Avalonia.Controls.WindowState.Minimized)
                        {
                            // Show alone does not restore a minimized window, so the state is
                            // reset first.
                            lifetime.MainWindow.WindowState = Avalonia.Controls.WindowState.Normal;
                        }
                        lifetime.MainWindow.Show();
                    }
                    else
                    {
                        // Window doesn't exist, recreate it
                        GUI.App.CreateWindow(lifetime);
                        // The null check covers CreateWindow leaving no main window assigned.
                        lifetime.MainWindow?.Show();
                    }
                }
            });
        }

        // Avalonia configuration, don't remove; also used by visual designer.
        public static AppBuilder BuildAvaloniaApp()
            => AppBuilder.Configure<GUI.App>()
                .UsePlatformDetect()
                .LogToTrace(LogEventLevel.Warning);

        public static IHostBuilder BuildServices(string[] args)
        {
            return Host
                .CreateDefaultBuilder(args)
                .ConfigureServices(serviceCollection =>
                {
                    // Each service is a singleton, so every resolve from this provider gets the
                    // same instance.
                    serviceCollection.AddSingleton<ILogService, LogService>();
                    serviceCollection.AddSingleton<IWebServerService, WebServerService>();
                    serviceCollection.AddSingleton<IRoutingService, RoutingService>();
                    serviceCollection.AddSingleton<ICustomerAuthService, CustomerAuthService>();
                    serviceCollection.AddSingleton<ILocalSettingsService, LocalSettingsService>();
                    serviceCollection.AddSingleton<IAutoUpdateService, AutoUpdateService>();
                    serviceCollection.AddSingleton<INotificationManager, WindowsNotificationManager>();
                });
        }
    }
}
