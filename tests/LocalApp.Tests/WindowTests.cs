/*
 * Drives the app's window: the company ID page's port panel, the sub-page container and its status
 * line, the logs page's buttons, the settings page and the tray menu. Most tests run in the
 * headless application and press buttons by executing their commands. One desktop test starts the
 * built program and pastes from the X clipboard using xdotool and xsel. Headless tests sign in on
 * their own ports, and the ServerTest base stops the server after each test.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.VisualTree;
using TextCopy;
using ZalleZo.LocalApp.GUI.Components;
using ZalleZo.LocalApp.GUI.ViewModels;
using ZalleZo.LocalApp.GUI.Views;
using ZalleZo.LocalApp.Services;

namespace ZalleZo.LocalApp.Tests;

public class WindowTests : TestApp.ServerTest
{
    private static IEnumerable<T> find<T>(Visual root)
    {
        // Layout runs first so that content set since the last pass has its template applied and
        // its descendants exist.
        TopLevel.GetTopLevel(root)?.UpdateLayout();
        return root.GetVisualDescendants().OfType<T>();
    }

    /// <summary>
    /// Presses a button as a click would: through the command its view binds.
    /// </summary>
    private static void press(Visual root, string content)
    {
        // Buttons are matched by exact string content, and Single fails if none or more than one
        // matches.
        var button = find<Button>(root).Single(button => (string?)button.Content == content);
        // A disabled button would not react to a click, so pressing one fails the test instead of
        // running its command.
        Assert.True(button.IsEffectivelyEnabled);
        button.Command!.Execute(button.CommandParameter);
    }

    /// <summary>
    /// Signs in, then shows the window again as the tray menu does.
    /// </summary>
    private static async Task<Window> signInAndShowWindow(int port)
    {
        // Sign-in closes the main window, so the AppViewModel's Show is what brings a window back
        // for the test to search.
        await TestApp.SignIn(port);
        ((AppViewModel)Application.Current!.DataContext!).Show();
        return TestApp.Lifetime.MainWindow!;
    }

    [AvaloniaFact]
    public void CompanyIdPage_PortPanel_ValidatesSavesAndCancels()
    {
        var settings = TestApp.Get<ILocalSettingsService>().LocalSettings;
        var page = new CompanyIdPageViewModel();
        var window = new Window { Content = new CompanyIdPageView { DataContext = page } };
        window.Show();
        var portBox = find<NumericTextBox>(window).Single();
        Assert.False(portBox.IsEffectivelyVisible);

        press(window, "Settings");
        Assert.True(portBox.IsEffectivelyVisible);
        // The box is emptied, the window activated and the box focused, so typed keys reach the
        // box from a known start.
        portBox.Text = "";
        window.Activate();
        Assert.True(portBox.Focus());
        foreach (var key in new[] { "8", "a", "0" })
        {
            window.KeyTextInput(key);
        }
        // The box drops the letter and keeps 8 then 0, so its text is 80, which must fail port
        // validation and disable Save.
        Assert.Equal("80", portBox.Text);
        Assert.Contains(LocalAppStr.PortInvalidError, DataValidationErrors.GetErrors(portBox)!.Select(error => error?.ToString()));
        Assert.False(find<Button>(window).Single(button => (string?)button.Content == "Save").IsEffectivelyEnabled);

        portBox.Text = "6001";
        press(window, "Save");
        Assert.Equal(6001, settings.Port);
        Assert.False(portBox.IsEffectivelyVisible);

        press(window, "Settings");
        portBox.Text = "7000";
        press(window, "Cancel");
        // Cancel discards the typed 7000, so both the page and the settings keep 6001.
        Assert.Equal(6001, page.Port);
        Assert.Equal(6001, settings.Port);
    }

    /// <summary>
    /// Runs one of the display's tools (xdotool, xsel) and gives what it printed.
    /// </summary>
    private static string x11(string tool, params string[] args)
    {
        using var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(tool, args) { RedirectStandardOutput = true })!;
        // Standard output is read to the end before waiting, so a tool that fills the pipe cannot
        // block its own exit.
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output.Trim();
    }

    /// <summary>
    /// Puts text on the display's clipboard.
    /// </summary>
    private static void copy(string text)
    {
        // The text goes through printf in a shell into xsel -ib, which reads standard input into
        // the clipboard selection.
        using var xsel = System.Diagnostics.Process.Start("sh", ["-c", $"printf {text} | xsel -ib"])!;
        xsel.WaitForExit();
    }

    [Fact]
    public async Task SettingsPage_PastesDigitsFromTheDesktopClipboard()
    {
        var data = Directory.CreateTempSubdirectory("gslocal-test").FullName;
        Directory.CreateDirectory(Path.Combine(data, "GS Local"));
        File.WriteAllText(Path.Combine(data, "GS Local", "gslocal.settings"), """{"rememberCompanyId":true,"companyId":"ACME0001","environment":2,"port":5504}""");
        // As on a desktop, the clipboard has been used before the program starts.
        copy("7a");
        using var program = TestApp.StartProgram(data);
        try
        {
            // Signing in closes the window; a second launch shows it again.
            await TestApp.WaitFor(() => TestApp.IsListening(5504), 60);
            await TestApp.WaitFor(() => !TestApp.WindowShown());
            TestApp.StartProgram(data).WaitForExit();
            // With --sync, xdotool waits until a visible window named exactly this exists, and it
            // prints that window's ID.
            var window = x11("xdotool", "search", "--sync", "--onlyvisible", "--name", "^TELSALIA Local$");
            // The coordinates are relative to that window; each call moves the pointer there and
            // clicks button 1.
            var click = (int x, int y) => x11("xdotool", "mousemove", "--window", window, $"{x}", $"{y}", "click", "1");
            click(117, 157);
            foreach (var pasted in new[] { "7a", "6123" })
            {
                copy(pasted);
                click(630, 258);
                // Ctrl+A then Ctrl+V replaces the field's content with the clipboard, so the 6123
                // paste overwrites the earlier 7a.
                x11("xdotool", "key", "ctrl+a", "ctrl+v");
                // The pause gives the separate program time to handle the paste before the
                // clipboard changes again.
                Thread.Sleep(1000);
            }
            click(523, 399);
            // Listening on 6123 shows that the last pasted digits became the port the server moved
            // to.
            await TestApp.WaitFor(() => TestApp.IsListening(6123));
        }
        finally
        {
            program.Kill(true);
            program.WaitForExit();
        }
    }

    [AvaloniaFact]
    public async Task Container_SwitchesSubPagesAndShowsServerStatus()
    {
        var window = await signInAndShowWindow(5801);
        var container = find<SubPageContainerView>(window).Single();

        press(container, "Settings");
        await TestApp.WaitFor(() => find<SettingsSubPageView>(container).Any());
        press(container, "Logs");
        // The test also waits for the settings view to vanish, which confirms that the logs view
        // replaced it rather than appearing beside it.
        await TestApp.WaitFor(() => find<LogSubPageView>(container).Any() && !find<SettingsSubPageView>(container).Any());

        // This is a lambda so that each call reads the text blocks as they are at that moment.
        var texts = () => find<TextBlock>(container).Select(text => text.Text);
        Assert.Contains(LocalAppStr.RunningStatus.ReplacePlaceholders(5801), texts());
        await TestApp.Get<IWebServerService>().StopServer();
        await TestApp.WaitFor(() => texts().Contains(LocalAppStr.StoppedStatus));
    }

    [AvaloniaFact]
    public async Task LogsPage_ShowsLinesClearsCopiesAndOpens()
    {
        var logs = TestApp.Get<ILogService>().Logs;
        using (var socket = await TestApp.SignInAndConnect(5802))
        {
            // One request is enough to log the connection; leaving the using block disposes the
            // socket, which the log must then report as closed.
            await TestApp.Request(socket, """{"messageType":0,"guid":"k1"}""");
        }
        var window = new Window { Content = new LogSubPageView { DataContext = new LogSubPageViewModel() } };
        window.Show();
        await TestApp.WaitFor(() => find<TextBlock>(window).Any(text => text.Text!.Contains(LocalAppStr.ConnectionClosed)));

        press(window, "Copy to Clipboard");
        // The clipboard must hold every log line joined with CRLF.
        await TestApp.WaitFor(() => ClipboardService.GetText() == string.Join("\r\n", logs));

        press(window, "Open in Editor");
        var folder = Path.Combine(Environment.GetEnvironmentVariable("XDG_DATA_HOME")!, "Belsavel_Systems");
        // The editor file lands in a Belsavel_Systems folder under the data folder, named to match
        // logs *.log, and it holds the same CRLF-joined lines.
        await TestApp.WaitFor(() => Directory.Exists(folder)
            && Directory.GetFiles(folder, "logs *.log").SingleOrDefault() is { } file && File.ReadAllText(file) == string.Join("\r\n", logs));

        press(window, "Clear");
        await TestApp.WaitFor(() => logs.Count == 0);

        // At most 300 lines are kept; the oldest go first.
        for (var line = 1; line <= 305; line++)
        {
            await TestApp.Get<ILogService>().AddLog($"line {line}");
        }
        Assert.Equal(300, logs.Count);
        Assert.EndsWith("line 6", logs[0]);
    }

    [AvaloniaFact]
    public async Task SettingsPage_RestartsServerOnNewPortSavesRememberAndCancels()
    {
        var window = await signInAndShowWindow(5811);
        press(window, "Settings");
        await TestApp.WaitFor(() => find<SettingsSubPageView>(window).Any());
        // The current sub-page is read from routing, so the test edits the same view model that
        // the view shows.
        var page = (SettingsSubPageViewModel)TestApp.Get<IRoutingService>().CurrentSubPage;
        Assert.Contains(typeof(Program).Assembly.GetName().Version!.ToString(), find<TextBlock>(window).Select(text => text.Text));

        page.Port = 5812;
        page.RememberCompanyId = true;
        press(find<SettingsSubPageView>(window).Single(), "Save");
        // Saving a new port stops the server on 5811 and starts it on 5812.
        await TestApp.WaitFor(() => TestApp.IsListening(5812) && !TestApp.IsListening(5811));
        await TestApp.WaitFor(() => find<TextBlock>(window).Any(text => text.Text == LocalAppStr.RunningStatus.ReplacePlaceholders(5812)));
        Assert.IsType<LogSubPageViewModel>(TestApp.Get<IRoutingService>().CurrentSubPage);
        var saved = File.ReadAllText(Path.Combine(Environment.GetEnvironmentVariable("XDG_DATA_HOME")!, "GS Local", "gslocal.settings"));
        Assert.Contains("\"port\":5812", saved);
        Assert.Contains("\"rememberCompanyId\":true", saved);

        press(window, "Settings");
        await TestApp.WaitFor(() => find<SettingsSubPageView>(window).Any());
        ((SettingsSubPageViewModel)TestApp.Get<IRoutingService>().CurrentSubPage).Port = 5999;
        // Cancel must keep the saved port at 5812 and return to the logs sub-page.
        press(find<SettingsSubPageView>(window).Single(), "Cancel");
        Assert.IsType<LogSubPageViewModel>(TestApp.Get<IRoutingService>().CurrentSubPage);
        Assert.Equal(5812, TestApp.Get<ILocalSettingsService>().LocalSettings.Port);
    }

    [AvaloniaFact]
    public void TrayMenu_ShowsRestoresOrRecreatesWindowAndExits()
    {
        // The app has one tray icon, and its menu items are looked up by header.
        var menu = TrayIcon.GetIcons(Application.Current!)!.Single().Menu!.Items.OfType<NativeMenuItem>().ToList();
        var show = menu.Single(item => item.Header == "Show");
        var lifetime = TestApp.Lifetime;

        var window = lifetime.MainWindow!;
        window.Show();
        window.WindowState = WindowState.Minimized;
        show.Command!.Execute(null);
        Assert.Equal(WindowState.Normal, window.WindowState);

        window.Close();
        // Once the window is closed, Show creates a new one and makes it visible.
        show.Command!.Execute(null);
        Assert.NotSame(window, lifetime.MainWindow);
        Assert.True(lifetime.MainWindow!.IsVisible);

        menu.Single(item => item.Header == "Exit").Command!.Execute(null);
        // TestLifetime only counts shutdown requests, so Exit leaves the headless session running
        // and shows up as exactly one request.
        Assert.Equal(1, lifetime.ShutdownRequests);
    }
}
