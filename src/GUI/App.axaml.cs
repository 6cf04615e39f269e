using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using CompiledAvaloniaXaml;
using Microsoft.Extensions.DependencyInjection;
using ZalleZo.LocalApp.GUI.ViewModels;
using ZalleZo.LocalApp.Models;
using ZalleZo.LocalApp.Services;

namespace ZalleZo.LocalApp.GUI;

public partial class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);

        // The compiled styles come after the Fluent theme so that they override it.
        var serviceProvider = XamlIlRuntimeHelpers.CreateRootServiceProviderV2();
        Styles.Add(AppStyles.CreateVariablesStyle(serviceProvider));
        Styles.Add(AppStyles.CreateBaseStyles(serviceProvider));
        Styles.Add(AppStyles.CreateTypographyStyles(serviceProvider));
        Styles.Add(AppStyles.CreateButtonStyles(serviceProvider));
        Styles.Add(AppStyles.CreateFormControlStyles(serviceProvider));
        Styles.Add(AppStyles.CreateCardStyles(serviceProvider));
        Styles.Add(AppStyles.CreateOverlayStyles(serviceProvider));
        Styles.Add(AppStyles.CreateCodeStyles(serviceProvider));
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
        {
            // Sign-in closes the window while the server keeps running, so only Shutdown ends the
            // app.
            lifetime.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            GlobalState.ServiceProvider.GetRequiredService<IRoutingService>().ChangePage(Page.AppUpdate);
            CreateWindow(lifetime);
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// The window shows the routing service's current page, and clears MainWindow when it closes
    /// so that callers know to create a new one.
    /// </summary>
    public static void CreateWindow(IClassicDesktopStyleApplicationLifetime lifetime)
    {
        var window = new Window
        {
            Title = "TELSALIA Local",
            Width = 900,
            Height = 600,
            DataContext = new AppRootViewModel(),
            [!ContentControl.ContentProperty] = new Binding("RoutingService.CurrentPage"),
        };
        window.Closed += (_, _) =>
        {
            if (lifetime.MainWindow == window)
            {
                lifetime.MainWindow = null;
            }
        };
        lifetime.MainWindow = window;
    }
}
