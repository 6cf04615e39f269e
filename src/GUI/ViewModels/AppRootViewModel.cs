/*
 * Gives the root view the routing service, resolved once at construction from the global service
 * provider.
 */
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
        // Stays null if the provider is unset; throws if no routing service is registered.
        RoutingService = GlobalState.ServiceProvider?.GetRequiredService<IRoutingService>();
    }
}
