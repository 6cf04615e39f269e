using System.Reflection;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Microsoft.Extensions.Hosting;
using ZalleZo.LocalApp;
using ZalleZo.LocalApp.GUI;
using ZalleZo.LocalApp.Models;

[assembly: AvaloniaTestApplication(typeof(ZalleZo.LocalApp.Tests.TestApp))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZalleZo.LocalApp.Tests;

/// <summary>
/// The app's own App class on Avalonia's headless platform, and the services as Program joins
/// them, with the settings file kept in a fresh folder.
/// </summary>
public static class TestApp
{
    /// <summary>
    /// Each test gets a new App with new services and a desktop lifetime, as Program starts it,
    /// so App's own start runs for each. Avalonia takes a lifetime only through the builder's
    /// field before setup; headless setup passes none.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UseSkia()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false })
            .AfterPlatformServicesSetup(builder =>
            {
                StartServices();
                typeof(AppBuilder).GetField("_lifetime", BindingFlags.NonPublic | BindingFlags.Instance)!
                    .SetValue(builder, new ClassicDesktopStyleApplicationLifetime());
            });

    public static IClassicDesktopStyleApplicationLifetime Lifetime =>
        (IClassicDesktopStyleApplicationLifetime)Application.Current!.ApplicationLifetime!;

    public static IServiceProvider StartServices(params string[] args)
    {
        var dataFolder = Directory.CreateTempSubdirectory("gslocal-test").FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataFolder);
        GlobalState.ServiceProvider = Program.BuildServices(args).Build().Services;
        return GlobalState.ServiceProvider;
    }

    public static async Task WaitFor(Func<bool> condition, int seconds = 30)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out");
            await Task.Delay(50);
        }
    }
}
