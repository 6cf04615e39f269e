/*
 * Signs in through the company ID page's view model against the cloud service at CloudUrl. It
 * checks what follows: a listening server, routing to the sub-page container, a closed main
 * window, a console notice, and a remembered company ID that signs in by itself on the next start.
 * It also checks the errors shown for an unknown or an empty ID.
 */
using System.Net.Sockets;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using ZalleZo.LocalApp.GUI.ViewModels;
using ZalleZo.LocalApp.GUI.Views;
using ZalleZo.LocalApp.Services;

namespace ZalleZo.LocalApp.Tests;

public class SignInTests : TestApp.ServerTest
{
    [AvaloniaFact]
    public async Task SignIn_StartsServerShowsContainerClosesWindowAndNotifies()
    {
        // Console output is captured before sign-in so that the background-running notice can be
        // read back afterwards.
        var output = new StringWriter();
        Console.SetOut(output);
        var page = await TestApp.SignIn(5201, remember: true);

        Assert.Null(page.Error);
        Assert.IsType<SubPageContainerViewModel>(TestApp.Get<IRoutingService>().CurrentPage);
        Assert.Null(TestApp.Lifetime.MainWindow);
        Assert.Contains("will continue to run in the background", output.ToString());
        // The connection only succeeds if a server is listening on the port given to SignIn; a
        // refused connection throws and fails the test.
        using (var client = new TcpClient())
        {
            await client.ConnectAsync("localhost", 5201);
        }

        // With "remember", the next start's company ID page signs in by itself.
        await TestApp.Get<IWebServerService>().StopServer();
        // The same data folder is reused, so the new services read the settings file that the
        // first sign-in saved with remember set.
        TestApp.StartServices(Environment.GetEnvironmentVariable("XDG_DATA_HOME"));
        var nextPage = new CompanyIdPageViewModel();
        await TestApp.WaitFor(() => TestApp.Get<IRoutingService>().CurrentPage is SubPageContainerViewModel);
        Assert.Equal("ACME0001", nextPage.CompanyId);
    }

    [AvaloniaFact]
    public async Task UnknownOrEmptyCompanyId_ShowsErrors()
    {
        var page = await TestApp.SignIn(5202, "NOPE0000");
        Assert.Equal(LocalAppStr.InvalidCompanyId, page.Error);
        Assert.IsNotType<SubPageContainerViewModel>(TestApp.Get<IRoutingService>().CurrentPage);

        page.CompanyId = "";
        var window = new Window { Content = new CompanyIdPageView { DataContext = page } };
        window.Show();
        var companyIdBox = window.GetVisualDescendants().OfType<TextBox>().First();
        Assert.Contains(LocalAppStr.CompanyIdIsRequired, DataValidationErrors.GetErrors(companyIdBox)!.Select(error => error?.ToString()));
    }
}
