/*
 * Drives the update splash screen. CheckForUpdates walks through the version check, download, hash
 * validation and installer launch, and posts a LoadingMessage before each step with pauses so each
 * message stays visible. One HttpClient serves every service call and is disposed when the try
 * block ends. Whatever the outcome (no update, failed validation, an exception or a returned
 * installer run), the finally block moves the app to the company ID page.
 */
using DynamicData;
using ZalleZo.LocalApp.Services;
using ReactiveUI;
using System;
using System.Reactive.Linq;
using Avalonia.Controls;
using ZalleZo.LocalApp.Models;
using ZalleZo.LocalApp.Utils;
using System.Text.Json;
using System.Net.Http;
using System.Threading.Tasks;
using TextCopy;
using Avalonia.Controls.ApplicationLifetimes;
using System.ComponentModel.DataAnnotations;
using DesktopNotifications;
using Microsoft.Extensions.DependencyInjection;

namespace ZalleZo.LocalApp.GUI.ViewModels
{
    public class AppUpdatePageViewModel : ReactiveObject
    {
        private readonly IAutoUpdateService autoUpdateService;
        private readonly IRoutingService routingService;

        public string LoadingMessage
        {
            get => loadingMessage;
            set => this.RaiseAndSetIfChanged(ref loadingMessage, value);
        }

        /// <summary>
        /// Starts on the checking message so the page has text before CheckForUpdates runs.
        /// </summary>
        private string loadingMessage = LocalAppStr.CheckingForNewVersion;
        
        public AppUpdatePageViewModel()
        {
            this.autoUpdateService = GlobalState.ServiceProvider.GetRequiredService<IAutoUpdateService>();
            this.routingService = GlobalState.ServiceProvider.GetRequiredService<IRoutingService>();
        }
        
        public async Task CheckForUpdates()
        {
            try
            {
                // Delay is for slower users to see messages
                await Task.Delay(TimeSpan.FromSeconds(3));
                
                using var client = new HttpClient();
                
                var newVersion = await autoUpdateService.CheckForNewVersion(client);
                // A null result means no newer version; the page still shows the message for 3
                // seconds, about 6 seconds in all, before the finally block routes on.
                if (newVersion == null)
                {
                    LoadingMessage = LocalAppStr.NoUpdateRequired;
                    await Task.Delay(TimeSpan.FromSeconds(3));
                    return;
                }
                
                // Found new version
                LoadingMessage = LocalAppStr.NewVersionFound;
                await Task.Delay(TimeSpan.FromSeconds(3));

                LoadingMessage = LocalAppStr.DownloadingNewVersion;
                var downloadFile = await autoUpdateService.DownloadLatestVersion(client);
                await Task.Delay(TimeSpan.FromSeconds(3));

                LoadingMessage = LocalAppStr.ValidatingDownload;
                await Task.Delay(TimeSpan.FromSeconds(3));
                var validationPass = await autoUpdateService.ValidateLatestVersionHash(client, downloadFile);

                // A failed hash check deletes the downloaded file and leaves the message up for 10
                // seconds, the longest pause here, before routing.
                if (!validationPass)
                {
                    LoadingMessage = LocalAppStr.FailedValidation;
                    File.Delete(downloadFile);
                    await Task.Delay(TimeSpan.FromSeconds(10));
                    return;
                }

                LoadingMessage = LocalAppStr.FinishedDownloadingNewVersion;
                await Task.Delay(TimeSpan.FromSeconds(5));

                await autoUpdateService.RunInstaller(downloadFile);
            }
            catch
            {
                // Any exception from any step, including the installer launch, ends up here with
                // one generic message.
                LoadingMessage = LocalAppStr.CouldNotUpdate;
                await Task.Delay(TimeSpan.FromSeconds(5));
            }
            finally
            {
                routingService.ChangePage(Page.CompanyId);
            }
        }
    
    }
    
}
