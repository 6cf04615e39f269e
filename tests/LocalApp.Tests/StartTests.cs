using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using ZalleZo.LocalApp.GUI.ViewModels;
using ZalleZo.LocalApp.Models;
using ZalleZo.LocalApp.GUI.Views;
using ZalleZo.LocalApp.Services;

namespace ZalleZo.LocalApp.Tests;

public class StartTests
{
    [AvaloniaFact]
    public async Task Start_ShowsUpdatePageThenCompanyIdPage()
    {
        var lifetime = TestApp.Lifetime;

        var window = lifetime.MainWindow!;
        window.Show();
        var routing = GlobalState.ServiceProvider.GetRequiredService<IRoutingService>();
        Assert.IsType<AppUpdatePageViewModel>(routing.CurrentPage);
        Assert.NotNull(window.GetVisualDescendants().OfType<AppUpdatePageView>().SingleOrDefault());

        // No update server is reachable, so the check fails and the company ID page follows.
        await TestApp.WaitFor(() => routing.CurrentPage is CompanyIdPageViewModel);
        await TestApp.WaitFor(() => window.GetVisualDescendants().OfType<CompanyIdPageView>().Any());
        window.Close();
        Assert.Null(lifetime.MainWindow);
    }
}
