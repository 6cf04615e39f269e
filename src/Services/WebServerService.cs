/*
 * Starts and stops the web application behind Server and publishes a status text for the UI.
 * Starting needs a loaded customer auth document and uses the saved port, and lifetime callbacks
 * switch the status to running or stopped. Stopping disposes the application and clears the field
 * so it can be started again.
 */
using ZalleZo.LocalApp.Models;
using ZalleZo.LocalApp.WebServer;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using ReactiveUI;
using System.Threading.Tasks;

namespace ZalleZo.LocalApp.Services
{
    public class WebServerService : ReactiveObject, IWebServerService
    {
        private WebApplication? webApplication;
        private readonly Server server;

        public Server Server => server;

        private readonly ICustomerAuthService authService;
        private readonly ILocalSettingsService localSettingsService;

        public string ServerStatus
        {
            get => serverStatus;
            set
            {
                this.RaiseAndSetIfChanged(ref serverStatus, value);
            }
        }
        private string serverStatus = LocalAppStr.StoppedStatus;

        public WebServerService()
        {
            server = new Server();
            authService = GlobalState.ServiceProvider.GetRequiredService<ICustomerAuthService>();
            localSettingsService = GlobalState.ServiceProvider.GetRequiredService<ILocalSettingsService>();
        }

        public async Task StartServer()
        {
            // Does nothing if an application already exists or no auth document has been loaded
            // yet.
            if (webApplication is null && authService.CustomerAuthDocument is not null)
            {
                webApplication = await server.StartServer(authService.CustomerAuthDocument, localSettingsService.LocalSettings.Port);
                webApplication.Lifetime.ApplicationStarted.Register(() =>
                {
                    // Example: with port 5000, the running status text shows 5000 in its
                    // placeholder.
                    ServerStatus = StringUtils.ReplacePlaceholders(LocalAppStr.RunningStatus, [localSettingsService.LocalSettings.Port]);
                });
                webApplication.Lifetime.ApplicationStopped.Register(() =>
                {
                    ServerStatus = LocalAppStr.StoppedStatus;
                });
            }
        }

        public async Task StopServer()
        {
            if (webApplication is not null)
            {
                // Stops, then disposes, then clears the field; the stopped callback resets the
                // status text.
                await webApplication.StopAsync();
                await webApplication.DisposeAsync();
                webApplication = null;
            }
        }
    }
}
