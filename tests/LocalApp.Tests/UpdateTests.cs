/*
 * Runs the update check through the update page and through the background update service against
 * the installers folder, which OfferVersion fills with latest.txt and an optional hash.txt. The
 * page's loading messages are compared for three cases: no newer version, a validated download
 * whose installer cannot run, and a wrong hash that leaves no file behind. A background check with
 * a socket open downloads the installer but waits for the last socket to close before asking for
 * shutdown and running it. Each test restores TMPDIR and the offered version in finally, because
 * later tests share both.
 */
using Avalonia.Headless.XUnit;
using ZalleZo.LocalApp.GUI.ViewModels;
using ZalleZo.LocalApp.Models;
using ZalleZo.LocalApp.Services;

namespace ZalleZo.LocalApp.Tests;

public class UpdateTests : TestApp.ServerTest
{
    /// <summary>
    /// Runs the update page against the stand-in and gives the messages it showed.
    /// </summary>
    private static async Task<List<string>> runUpdatePage()
    {
        TestApp.Get<ILocalSettingsService>().LocalSettings.Environment = GSEnvironment.Local;
        var page = new AppUpdatePageViewModel();
        var messages = new List<string>();
        // Every property change records the current loading message, so the list is the sequence
        // of messages the page showed before routing moved to the company ID page.
        page.PropertyChanged += (_, _) => messages.Add(page.LoadingMessage);
        await page.CheckForUpdates();
        Assert.IsType<CompanyIdPageViewModel>(TestApp.Get<IRoutingService>().CurrentPage);
        return messages;
    }

    [AvaloniaFact]
    public async Task UpdatePage_NoNewerVersion()
    {
        TestApp.OfferVersion("0.0.1");
        Assert.Equal([LocalAppStr.NoUpdateRequired], await runUpdatePage());
    }

    [AvaloniaFact]
    public async Task UpdatePage_NewerVersion_DownloadsValidatesAndRunsInstaller()
    {
        TestApp.OfferVersion("99.0.0");
        try
        {
            // The Windows installer cannot start here, so RunInstaller fails after the download
            // was validated.
            Assert.Equal(
                [
                    LocalAppStr.NewVersionFound, LocalAppStr.DownloadingNewVersion, LocalAppStr.ValidatingDownload,
                    LocalAppStr.FinishedDownloadingNewVersion, LocalAppStr.CouldNotUpdate,
                ],
                await runUpdatePage());
        }
        finally
        {
            TestApp.OfferVersion("0.0.1");
        }
    }

    [AvaloniaFact]
    public async Task UpdatePage_WrongHash_FailsValidationAndDeletesTheDownload()
    {
        var downloads = Directory.CreateTempSubdirectory("gslocal-test").FullName;
        var tempFolder = Environment.GetEnvironmentVariable("TMPDIR");
        // TMPDIR points at an empty folder of its own, so the test can see whether a download is
        // left behind.
        Environment.SetEnvironmentVariable("TMPDIR", downloads);
        TestApp.OfferVersion("99.0.0", "0000");
        try
        {
            Assert.Equal(
                [LocalAppStr.NewVersionFound, LocalAppStr.DownloadingNewVersion, LocalAppStr.ValidatingDownload, LocalAppStr.FailedValidation],
                await runUpdatePage());
            Assert.Empty(Directory.GetFiles(downloads));

            // A background check on the same wrong hash must also delete its download and must not
            // request a shutdown.
            await TestApp.Get<IAutoUpdateService>().CheckForUpdates();
            Assert.Empty(Directory.GetFiles(downloads));
            Assert.Equal(0, TestApp.Lifetime.ShutdownRequests);
        }
        finally
        {
            Environment.SetEnvironmentVariable("TMPDIR", tempFolder);
            TestApp.OfferVersion("0.0.1");
        }
    }

    [AvaloniaFact]
    public async Task BackgroundCheck_DefersInstallUntilLastSocketCloses()
    {
        await TestApp.SignIn(5301);
        var socket = await TestApp.Connect(5301, "Authorization=" + await TestApp.Token("issuers/ACME0001"));
        var downloads = Directory.CreateTempSubdirectory("gslocal-test").FullName;
        var tempFolder = Environment.GetEnvironmentVariable("TMPDIR");
        Environment.SetEnvironmentVariable("TMPDIR", downloads);
        TestApp.OfferVersion("99.0.0");
        try
        {
            await TestApp.Get<IAutoUpdateService>().CheckForUpdates();
            // Single asserts that exactly one file was downloaded; while the socket is open, no
            // shutdown has been requested yet.
            var installer = Directory.GetFiles(downloads).Single();
            Assert.Equal(0, TestApp.Lifetime.ShutdownRequests);

            // The stand-in's installer is a script that records its run; this machine only starts
            // it when it is executable.
            File.SetUnixFileMode(installer, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            await socket.CloseAsync(System.Net.WebSockets.WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
            await TestApp.WaitFor(() => TestApp.Lifetime.ShutdownRequests == 1);
            // The installer's .ran file must exist and hold exactly /VERYSILENT.
            await TestApp.WaitFor(() => File.Exists(installer + ".ran") && File.ReadAllText(installer + ".ran").Trim() == "/VERYSILENT");
        }
        finally
        {
            Environment.SetEnvironmentVariable("TMPDIR", tempFolder);
            TestApp.OfferVersion("0.0.1");
        }
    }
}
