using Microsoft.Extensions.DependencyInjection;
using ZalleZo.LocalApp.Models;
using ZalleZo.LocalApp.Services;
using ReactiveUI;

namespace ZalleZo.LocalApp.GUI.ViewModels;

public class AppRootViewModel : ReactiveObject
{
    public IRoutingService? RoutingService { get; private set; }

    public AppRootViewModel()
    {
        // Inicializace služby navigace
        var provider = GlobalState.ServiceProvider;
        // Stays null when GlobalState.ServiceProvider is unset; otherwise GetRequiredService
        // throws if IRoutingService is unregistered.
        RoutingService = provider?.GetRequiredService<IRoutingService>();
    }
}
