/*
 * Backs the settings sub-page: it shows the app version and edits the remember-company-ID flag and
 * the web server port, starting from the stored settings. Save writes both back and restarts the
 * server only when the port changed. Both Save and Cancel return to the log sub-page.
 */
using ZalleZo.LocalApp.Services;
using ReactiveUI;
using System.ComponentModel.DataAnnotations;
using ZalleZo.LocalApp.Models;
using ZalleZo.LocalApp.Utils;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;

namespace ZalleZo.LocalApp.GUI.ViewModels
{
    public class SettingsSubPageViewModel : ReactiveObject
    {
        private bool rememberCompanyId;
        private int? port;
        private bool formDirty;
        
        private readonly ILocalSettingsService localSettingsService;
        private readonly IRoutingService routingService;
        private readonly IWebServerService webServerService;
        private readonly IAutoUpdateService autoUpdateService;

        public SettingsSubPageViewModel()
        {
            this.localSettingsService = GlobalState.ServiceProvider.GetRequiredService<ILocalSettingsService>();
            this.routingService = GlobalState.ServiceProvider.GetRequiredService<IRoutingService>();
            this.webServerService = GlobalState.ServiceProvider.GetRequiredService<IWebServerService>();
            this.autoUpdateService = GlobalState.ServiceProvider.GetRequiredService<IAutoUpdateService>();
            
            // Fields are set directly rather than through the setters, so FormDirty stays false
            // for the loaded values.
            this.rememberCompanyId = localSettingsService.LocalSettings.RememberCompanyId;
            this.port = localSettingsService.LocalSettings.Port;
        }

        public string Version => autoUpdateService.GetCurrentVersion().ToString();

        public bool RememberCompanyId
        {
            get => rememberCompanyId;
            set
            {
                this.RaiseAndSetIfChanged(ref rememberCompanyId, value);
                FormDirty = true;
            }
        }

        [CustomValidation(typeof(ValidationUtils), nameof(ValidationUtils.ValidatePort))]
        public int? Port
        {
            get => port;
            set
            {
                this.RaiseAndSetIfChanged(ref port, value);
                FormDirty = true;
            }
        }
        
        public bool FormDirty
        {
            get => formDirty;
            set => this.RaiseAndSetIfChanged(ref formDirty, value);
        }

        public async Task Save()
        {
            // Example: with 5000 stored, entering 5001 restarts the server, while 5000 or an empty
            // port leaves it running; the new port is written to settings before the stop and
            // start.
            if (Port != null && localSettingsService.LocalSettings.Port != Port.Value)
            {
                // Restart server with new port
                localSettingsService.LocalSettings.Port = Port.Value;
                await webServerService.StopServer();
                await webServerService.StartServer();
            }
            
            // Update local settings
            localSettingsService.LocalSettings.RememberCompanyId = RememberCompanyId;
            // Settings are persisted after any restart, and RememberCompanyId is written whether
            // or not it changed.
            localSettingsService.UpdateLocalSettings();
            
            navigateToLogPage();
        }

        public void Cancel()
        {
            // Edits are not written back; they remain only in this view model's fields.
            navigateToLogPage();
        }
        
        private void navigateToLogPage()
        {
            routingService.ChangeSubPage(SubPage.Logs);
        }
    }
}
