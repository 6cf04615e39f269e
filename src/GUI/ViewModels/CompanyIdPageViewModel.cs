/*
 * Backs the company ID login page. It loads the saved company ID, remember flag and port, lets the
 * user submit the ID, and lets them edit the port in a settings panel. SubmitCompanyId stores the
 * choices, loads the customer auth document for the ID, starts the web server, switches to the
 * sub-page container and closes the main window, then shows a notice that the app keeps running.
 * Failures become an Error message, and Loading guards against overlapping submits. When an ID was
 * remembered, the constructor starts a submit on its own.
 */
using DynamicData;
using ZalleZo.LocalApp.Services;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Reactive.Linq;
using Avalonia;
using Avalonia.Controls;
using System.Threading.Tasks;
using System.Net;
using System.Net.Http;
using DesktopNotifications;
using ZalleZo.LocalApp.Models;
using ZalleZo.LocalApp.Utils;
using Avalonia.Controls.ApplicationLifetimes;
using Microsoft.Extensions.DependencyInjection;

namespace ZalleZo.LocalApp.GUI.ViewModels
{
    public class CompanyIdPageViewModel : ReactiveObject
    {
        private string? companyId;
        [Required(ErrorMessageResourceType = typeof(LocalAppStr), ErrorMessageResourceName = nameof(LocalAppStr.CompanyIdIsRequired))]
        public string? CompanyId
        {
            get => companyId;
            set => this.RaiseAndSetIfChanged(ref companyId, value);
        }
        
        private string? error;
        public string? Error
        {
            get => error;
            set => this.RaiseAndSetIfChanged(ref error, value);
        }

        private bool rememberCompanyId;

        public bool RememberCompanyId
        {
            get => rememberCompanyId;
            set => this.RaiseAndSetIfChanged(ref rememberCompanyId, value);
        }
        
        private readonly IWebServerService webServerService;
        private readonly IRoutingService routingService;
        private readonly ICustomerAuthService authService;
        private readonly ILocalSettingsService localSettingsService;

        private bool loading;
        public bool Loading
        {
            get => loading;
            set => this.RaiseAndSetIfChanged(ref loading, value);
        }

        private bool settingsOpen;
        public bool SettingsOpen
        {
            get => settingsOpen;
            set => this.RaiseAndSetIfChanged(ref settingsOpen, value);
        }

        private int? port;
        [CustomValidation(typeof(ValidationUtils), nameof(ValidationUtils.ValidatePort))]
        public int? Port
        {
            get => port;
            set
            {
                this.RaiseAndSetIfChanged(ref port, value);
                // Every assignment marks the form dirty, including the one in the constructor and
                // the reload in ToggleSettings.
                FormDirty = true;
            }
        }
        
        private bool formDirty;
        public bool FormDirty
        {
            get => formDirty;
            set => this.RaiseAndSetIfChanged(ref formDirty, value);
        }
        
        public CompanyIdPageViewModel()
        {
            this.webServerService = GlobalState.ServiceProvider.GetRequiredService<IWebServerService>();
            this.routingService = GlobalState.ServiceProvider.GetRequiredService<IRoutingService>();
            this.authService = GlobalState.ServiceProvider.GetRequiredService<ICustomerAuthService>();
            this.localSettingsService = GlobalState.ServiceProvider.GetRequiredService<ILocalSettingsService>();

            CompanyId = localSettingsService.LocalSettings.CompanyId;
            RememberCompanyId = localSettingsService.LocalSettings.RememberCompanyId;
            Port = localSettingsService.LocalSettings.Port;
            
            // If it is remembered, automatically submit the CompanyID 
            if (localSettingsService.LocalSettings.RememberCompanyId
                && !string.IsNullOrEmpty(localSettingsService.LocalSettings.CompanyId))
            {
                // The task is not awaited, so construction returns while the submit runs; its
                // failures still land in Error through the catch blocks.
                SubmitCompanyId();
            }
        }

        public async Task SubmitCompanyId()
        {
            // Loading blocks a second submit while one is in flight; only null is rejected, so an
            // empty string goes on to the auth load.
            if (CompanyId == null || Loading)
            {
                return;
            }

            Loading = true;

            // Settings are saved before the ID is checked, so an ID that later fails is still
            // stored.
            localSettingsService.LocalSettings.CompanyId = CompanyId;
            localSettingsService.LocalSettings.RememberCompanyId = RememberCompanyId;
            localSettingsService.UpdateLocalSettings();
            
            Error = null;
            try
            {
                // Each step runs only if the one before it succeeded; a throw while loading the
                // auth document skips starting the server and changing the page.
                await authService.LoadCustomerAuthDoc(CompanyId);

                await webServerService.StartServer();

                routingService.ChangePage(Page.SubPageContainer);
                
                // Close Window
                if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
                {
                    // Only the window is closed here; the lifetime is not shut down.
                    lifetime.MainWindow?.Close();
                }
                
                // Windows: Notify the system application is still running
                var notificationManager = GlobalState.ServiceProvider.GetService<INotificationManager>();
                // GetService returns null when no notification manager is registered, and the
                // notice is then skipped.
                if (notificationManager != null)
                {
                    await notificationManager.ShowNotification(new Notification
                    {
                        Title = "TELSALIA Local will continue to run in the background."
                    });
                }
            }
            catch(KeyNotFoundException)
            {
                Error = LocalAppStr.InvalidCompanyId;
            }
            catch (HttpRequestException httpError)
            {
                // A 404 is reported the same way as a missing key, as an invalid company ID; any
                // other HTTP error shows its own message.
                if (httpError.StatusCode == HttpStatusCode.NotFound)
                {
                    Error = LocalAppStr.InvalidCompanyId;
                }
                else
                {
                    Error = httpError.Message;
                }
            }
            catch (Exception e)
            {
                Error = e.Message;
            }

            // Reached after success and after every caught failure, so another submit is allowed.
            Loading = false;
        }

        public void ToggleSettings()
        {
            SettingsOpen = !SettingsOpen;
            // Reloads Port from stored settings on every open and close, so an unsaved edit is
            // dropped.
            Port = localSettingsService.LocalSettings.Port;
        }

        public void Save()
        {
            // With no port entered, nothing is saved and the panel stays as it is.
            if (Port.HasValue)
            {
                localSettingsService.LocalSettings.Port = Port.Value;
                localSettingsService.UpdateLocalSettings();
                // Saving also toggles the panel, closing it when it was open.
                ToggleSettings();
            }
        }
    }
}
