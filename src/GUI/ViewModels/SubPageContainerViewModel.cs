/*
 * Gives the sub-page container view the routing and web server services, and the Logs and Settings
 * values as properties it can bind to. Both services stay null when no service provider is set up.
 */
using DynamicData;
using ZalleZo.LocalApp.Services;
using ReactiveUI;
using System.Reactive.Linq;
using Avalonia.Controls;
using ZalleZo.LocalApp.Models;
using Microsoft.Extensions.DependencyInjection;

namespace ZalleZo.LocalApp.GUI.ViewModels
{
    public class SubPageContainerViewModel : ReactiveObject
    {
        public IRoutingService? RoutingService { get; private set; }
        public IWebServerService? WebServerService { get; private set; }

        public SubPageContainerViewModel()
        {
            this.RoutingService = GlobalState.ServiceProvider?.GetRequiredService<IRoutingService>();
            this.WebServerService = GlobalState.ServiceProvider?.GetRequiredService<IWebServerService>();
        }
        
        public SubPage LogsEnum => SubPage.Logs;
        public SubPage SettingsEnum => SubPage.Settings;
    }
}
