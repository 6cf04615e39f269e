using System.IO.Pipes;

namespace ZalleZo.LocalApp.Utils;

/// <summary>
/// A named pipe lets a second launch detect the first one and ask it to show its window.
/// </summary>
public static class PipeUtility
{
    private const string PIPE_NAME = @"Global\gslocalapp";
    
    public static bool IsAnotherInstanceRunning()
    {
        using (var client = new NamedPipeClientStream(".", PIPE_NAME, PipeDirection.Out))
        {
            try
            {
                // Only a timeout means no instance; other connection errors pass to the caller.
                client.Connect(100); // Try to connect for 100ms — if fail, assume no running instance
            }
            catch (TimeoutException)
            {
                return false;
            }
            return true;
        }
    }

    public static void SendCommandToShowWindow()
    {
        using var client = new NamedPipeClientStream(".", PIPE_NAME, PipeDirection.Out);
        // This has no timeout, so it blocks until the running instance accepts the connection.
        client.Connect();
        using var writer = new StreamWriter(client);
        writer.Write("open");
        writer.Flush();
    }

    /// <summary>
    /// Serves one connection at a time, one after another, on a background task for the life of the
    /// process; errors are ignored so that the loop keeps listening. One server stream serves every
    /// connection, so the pipe keeps listening between them: a launch that connects right after the
    /// IsAnotherInstanceRunning probe is not dropped.
    /// </summary>
    public static void StartPipeServer(Action? showWindowCommand)
    {
        Task.Run(() =>
        {
            using var server = new NamedPipeServerStream(PIPE_NAME, PipeDirection.In);
            while (true)
            {
                try
                {
                    server.WaitForConnection();
                    using var reader = new StreamReader(server, leaveOpen: true);
                    string? line = reader.ReadLine();
                    if (line == "open")
                    {
                        showWindowCommand?.Invoke();
                    }
                }
                catch
                {
                }
                finally
                {
                    try
                    {
                        server.Disconnect();
                    }
                    catch
                    {
                    }
                }
            }
        });
    }
}
