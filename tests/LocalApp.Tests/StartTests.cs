using System.Net.Sockets;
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
        await TestApp.WaitFor(() => window.GetVisualDescendants().OfType<CompanyIdPageView>().Any());
        window.Close();
        Assert.Null(lifetime.MainWindow);
    }

    [Fact]
    public async Task Link_SavesSettingsAndSignsInOnItsPort()
    {
        var data = Directory.CreateTempSubdirectory("gslocal-test").FullName;
        using var program = TestApp.StartProgram(data, "gslocal://GLOBEX02/5501/2");
        try
        {
            await TestApp.WaitFor(() => isListening(5501), 60);
            var settings = readSettings(data);
            Assert.Equal("GLOBEX02", settings.GetProperty("companyId").GetString());
            Assert.Equal(5501, settings.GetProperty("port").GetInt32());
            Assert.Equal(2, settings.GetProperty("environment").GetInt32());
            Assert.True(settings.GetProperty("rememberCompanyId").GetBoolean());
        }
        finally
        {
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
            await TestApp.WaitFor(() => isListening(5502), 60);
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

    private static bool isListening(int port)
    {
        using var client = new TcpClient();
        try
        {
            client.Connect("localhost", port);
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }
}
