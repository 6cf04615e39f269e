using System.Diagnostics;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using ZalleZo.LocalApp;
using ZalleZo.LocalApp.GUI;
using ZalleZo.LocalApp.GUI.ViewModels;
using ZalleZo.LocalApp.Models;
using ZalleZo.LocalApp.Services;

[assembly: AvaloniaTestApplication(typeof(ZalleZo.LocalApp.Tests.TestApp))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZalleZo.LocalApp.Tests;

/// <summary>
/// The app's own App class on Avalonia's headless platform, the services as Program joins them
/// (settings kept in a fresh folder), and a client of the cloud stand-in and of the app's socket.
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
                    .SetValue(builder, new TestLifetime());
            });

    public static TestLifetime Lifetime => (TestLifetime)Application.Current!.ApplicationLifetime!;

    /// <summary>
    /// Avalonia's desktop lifetime, but a shutdown is only counted: the real one would end the
    /// headless session that runs the tests.
    /// </summary>
    public class TestLifetime : ClassicDesktopStyleApplicationLifetime, IControlledApplicationLifetime
    {
        public int ShutdownRequests { get; private set; }

        void IControlledApplicationLifetime.Shutdown(int exitCode) => ShutdownRequests++;
    }

    /// <summary>
    /// A test whose server is stopped when it ends, so that its sockets have finished logging (which
    /// goes through the UI dispatcher) before the next test sets its application up.
    /// </summary>
    public abstract class ServerTest : IAsyncLifetime
    {
        public Task InitializeAsync() => Task.CompletedTask;

        // A test that runs outside the headless application may come before any services exist.
        public Task DisposeAsync() => GlobalState.ServiceProvider?.GetService<IWebServerService>()?.StopServer() ?? Task.CompletedTask;
    }

    public static string CloudUrl => Environment.GetEnvironmentVariable("GSLOCAL_URL_PREFIX")!;

    public static T Get<T>() where T : notnull => GlobalState.ServiceProvider.GetRequiredService<T>();

    public static IServiceProvider StartServices(string? dataFolder = null)
    {
        // The server finds its controller in the application's assembly, which in a test run is
        // not the entry assembly.
        Environment.SetEnvironmentVariable("ASPNETCORE_APPLICATIONNAME", typeof(Program).Assembly.GetName().Name);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataFolder ?? Directory.CreateTempSubdirectory("gslocal-test").FullName);
        GlobalState.ServiceProvider = Program.BuildServices([]).Build().Services;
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

    /// <summary>
    /// Signs in on the company ID page against the cloud stand-in (the Local environment).
    /// </summary>
    public static async Task<CompanyIdPageViewModel> SignIn(int port, string companyId = "ACME0001", bool remember = false)
    {
        var settings = Get<ILocalSettingsService>().LocalSettings;
        settings.Environment = GSEnvironment.Local;
        settings.Port = port;
        var page = new CompanyIdPageViewModel { CompanyId = companyId, RememberCompanyId = remember };
        await page.SubmitCompanyId();
        return page;
    }

    /// <summary>
    /// A token from the stand-in: "issuers/&lt;company id&gt;" or "support".
    /// </summary>
    public static async Task<string> Token(string issuer)
    {
        using var client = new HttpClient();
        var response = await client.PostAsync($"{CloudUrl}{issuer}/token", null);
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.GetProperty("access_token").GetString()!;
    }

    public static async Task<ClientWebSocket> Connect(int port, string query)
    {
        var socket = new ClientWebSocket { Options = { CollectHttpResponseDetails = true } };
        await socket.ConnectAsync(new Uri($"ws://localhost:{port}/connect?{query}"), CancellationToken.None);
        return socket;
    }

    /// <summary>
    /// A socket to a signed-in server.
    /// </summary>
    public static async Task<ClientWebSocket> SignInAndConnect(int port)
    {
        await SignIn(port);
        return await Connect(port, "Authorization=" + await Token("issuers/ACME0001"));
    }

    /// <summary>
    /// Sends a command of messageType with the given data and gives the reply.
    /// </summary>
    public static Task<JsonElement> Command(ClientWebSocket socket, int messageType, string guid, object data) =>
        Request(socket, JsonSerializer.Serialize(new { messageType, guid, data }));

    /// <summary>
    /// The reply acknowledges the request of this guid without an error.
    /// </summary>
    public static void AssertAcknowledged(JsonElement reply, string guid)
    {
        Assert.True(reply.GetProperty("acknowledged").GetBoolean());
        Assert.Equal(guid, reply.GetProperty("guid").GetString());
        Assert.Equal(JsonValueKind.Null, reply.GetProperty("error").ValueKind);
    }

    public static string ErrorOf(JsonElement reply) => reply.GetProperty("error").GetProperty("message").GetString()!;

    public static async Task<JsonElement> Request(ClientWebSocket socket, string message)
    {
        await socket.SendAsync(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text, true, CancellationToken.None);
        return await Receive(socket);
    }

    public static async Task<JsonElement> Receive(ClientWebSocket socket)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var message = new MemoryStream();
        var buffer = new byte[65536];
        WebSocketReceiveResult result;
        do
        {
            result = await socket.ReceiveAsync(buffer, timeout.Token);
            message.Write(buffer, 0, result.Count);
        } while (!result.EndOfMessage);
        return JsonDocument.Parse(message.ToArray()).RootElement;
    }

    /// <summary>
    /// Offers a version from the stand-in's installers folder, with a hash.txt of its own when a
    /// wrong hash is wanted.
    /// </summary>
    public static void OfferVersion(string version, string? hash = null)
    {
        var folder = Environment.GetEnvironmentVariable("CLOUD_INSTALLERS_DIR")!;
        File.WriteAllText(Path.Combine(folder, "latest.txt"), version);
        File.Delete(Path.Combine(folder, "hash.txt"));
        if (hash != null)
        {
            File.WriteAllText(Path.Combine(folder, "hash.txt"), hash);
        }
    }

    public static bool IsListening(int port)
    {
        using var client = new System.Net.Sockets.TcpClient();
        try
        {
            client.Connect("localhost", port);
            return true;
        }
        catch (System.Net.Sockets.SocketException)
        {
            return false;
        }
    }

    /// <summary>
    /// The built program's window is on the display.
    /// </summary>
    public static bool WindowShown()
    {
        using var xwininfo = Process.Start(new ProcessStartInfo("xwininfo", ["-name", "TELSALIA Local"])
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        })!;
        xwininfo.WaitForExit();
        return xwininfo.ExitCode == 0;
    }

    /// <summary>
    /// The built program, started as a user starts it, with its settings in dataFolder.
    /// </summary>
    public static Process StartProgram(string dataFolder, params string[] args)
    {
        var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "TELSALIA Local"), args)
        {
            RedirectStandardOutput = true,
        };
        start.Environment["XDG_DATA_HOME"] = dataFolder;
        return Process.Start(start)!;
    }
}
