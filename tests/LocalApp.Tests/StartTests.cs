/*
 * Starts the app in two ways: in the headless test application and as the built program in its own
 * process with its own data folder. Headless, the update page shows first and then gives way to
 * the company ID page. As a process, a launch link writes settings and signs in, a bad link leaves
 * the saved settings in force, a second launch shows the running window and exits, and a mutex
 * with the installer's name keeps the program from starting. Process tests wait up to 60 seconds
 * for the port and kill the whole process tree in finally.
 */
using System.Text.Json;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using ZalleZo.LocalApp.GUI.ViewModels;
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
        var routing = TestApp.Get<IRoutingService>();
        Assert.IsType<AppUpdatePageViewModel>(routing.CurrentPage);
        Assert.NotNull(window.GetVisualDescendants().OfType<AppUpdatePageView>().SingleOrDefault());

        // No update server is reachable, so the check fails and the company ID page follows.
        await TestApp.WaitFor(() => routing.CurrentPage is CompanyIdPageViewModel);
        // The view model changes first and the matching view appears in the visual tree only
        // afterwards, so the test waits for each in turn.
        await TestApp.WaitFor(() => window.GetVisualDescendants().OfType<CompanyIdPageView>().Any());
        window.Close();
        Assert.Null(lifetime.MainWindow);
    }

    [Fact]
    public async Task Link_SavesSettingsAndSignsInOnItsPort()
    {
        var data = Directory.CreateTempSubdirectory("gslocal-test").FullName;
        // The link carries company ID, port and environment in that order, as the asserts on the
        // saved settings show.
        using var program = TestApp.StartProgram(data, "gslocal://GLOBEX02/5501/2");
        try
        {
            await TestApp.WaitFor(() => TestApp.IsListening(5501), 60);
            var settings = readSettings(data);
            Assert.Equal("GLOBEX02", settings.GetProperty("companyId").GetString());
            Assert.Equal(5501, settings.GetProperty("port").GetInt32());
            Assert.Equal(2, settings.GetProperty("environment").GetInt32());
            Assert.True(settings.GetProperty("rememberCompanyId").GetBoolean());
        }
        finally
        {
            // Kill(true) ends the program together with its child processes, so its port is free
            // for later tests.
            program.Kill(true);
            program.WaitForExit();
        }
    }

    [Fact]
    public async Task BadLink_KeepsSettingsAndRememberedIdSignsIn()
    {
        var data = Directory.CreateTempSubdirectory("gslocal-test").FullName;
        Directory.CreateDirectory(Path.Combine(data, "GS Local"));
        var saved = """{"rememberCompanyId":true,"companyId":"ACME0001","environment":2,"port":5502}""";
        File.WriteAllText(Path.Combine(data, "GS Local", "gslocal.settings"), saved);

        // The port does not fit an int, so the link is dropped.
        using var program = TestApp.StartProgram(data, "gslocal://GLOBEX02/99999999999/2");
        try
        {
            // The port 99999999999 is above int's maximum of 2147483647. Listening on 5502, the
            // saved port, shows that the remembered ID signed in anyway.
            await TestApp.WaitFor(() => TestApp.IsListening(5502), 60);
            Assert.Equal("ACME0001", readSettings(data).GetProperty("companyId").GetString());
        }
        finally
        {
            program.Kill(true);
            program.WaitForExit();
        }
    }

    private static JsonElement readSettings(string data) =>
        JsonDocument.Parse(File.ReadAllText(Path.Combine(data, "GS Local", "gslocal.settings"))).RootElement;

    [Fact]
    public async Task SecondLaunch_ShowsTheRunningWindowAndExits()
    {
        var data = Directory.CreateTempSubdirectory("gslocal-test").FullName;
        Directory.CreateDirectory(Path.Combine(data, "GS Local"));
        File.WriteAllText(Path.Combine(data, "GS Local", "gslocal.settings"), """{"rememberCompanyId":true,"companyId":"ACME0001","environment":2,"port":5503}""");
        using var first = TestApp.StartProgram(data);
        try
        {
            // Signing in closes the window.
            await TestApp.WaitFor(() => TestApp.IsListening(5503), 60);
            await TestApp.WaitFor(() => !TestApp.WindowShown());

            using var second = TestApp.StartProgram(data);
            // The second process must exit within 10 seconds, and the first program's window must
            // then be back on the display.
            Assert.True(second.WaitForExit(10000));
            await TestApp.WaitFor(TestApp.WindowShown);
        }
        finally
        {
            first.Kill(true);
            first.WaitForExit();
        }
    }

    [Fact]
    public void LaunchWhileInstallerRuns_NeverStarts()
    {
        // A mutex with the installer's name exists for the whole test, and the program started
        // meanwhile must exit on its own within 10 seconds.
        using var installer = new Mutex(false, @"Global\gslocalsetup");
        using var program = TestApp.StartProgram(Directory.CreateTempSubdirectory("gslocal-test").FullName);
        Assert.True(program.WaitForExit(10000));
    }
}
