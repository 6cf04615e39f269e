/*
 * Sends file and folder commands over the app's WebSocket and checks the replies, the files on
 * disk, the log and the cleanup when a socket closes. Each test signs in on its own port. Messages
 * carry messageType 1 for files or 2 for folders, an eventType and a guid that the reply echoes.
 * Opening a file registers it under the open command's guid, and later commands name it by passing
 * that guid as fileGuid.
 */
using System.Net.WebSockets;
using System.Text.Json;
using Avalonia.Headless.XUnit;
using ZalleZo.LocalApp.Services;

namespace ZalleZo.LocalApp.Tests;

public class FileTests : TestApp.ServerTest
{
    /// <summary>
    /// messageType values for file and folder commands.
    /// </summary>
    private const int File = 1;
    private const int Folder = 2;

    [AvaloniaFact]
    public async Task FileCommands_WriteAppendReadCopyMoveDelete()
    {
        // Each test works in its own temporary folder, so runs don't collide on paths.
        var folder = Directory.CreateTempSubdirectory("gslocal-test").FullName;
        var path = Path.Combine(folder, "sub", "a.txt");
        using var socket = await TestApp.SignInAndConnect(5601);

        // fileOpenType 1 opens for writing. The "sub" folder doesn't exist yet, so opening also
        // creates missing folders. The reply gives the open command's guid back as fileGuid.
        var opened = await TestApp.Command(socket, File, "w1", new { eventType = 0, filePath = path, fileOpenType = 1 });
        TestApp.AssertAcknowledged(opened, "w1");
        Assert.Equal("w1", opened.GetProperty("data").GetProperty("fileGuid").GetString());
        Assert.Equal(path, opened.GetProperty("data").GetProperty("path").GetString());
        // eventType 3 writes text as given; eventType 9 writes bytes sent as Base64.
        TestApp.AssertAcknowledged(await TestApp.Command(socket, File, "c1", new { eventType = 3, fileGuid = "w1", contents = "one\ntwo\n" }), "c1");
        TestApp.AssertAcknowledged(await TestApp.Command(socket, File, "c2", new { eventType = 9, fileGuid = "w1", contents = Convert.ToBase64String("three\n"u8.ToArray()) }), "c2");
        // eventType 11 reports whether the fileGuid is still open: true here, then false after
        // eventType 7 closes it.
        Assert.True((await TestApp.Command(socket, File, "c3", new { eventType = 11, fileGuid = "w1" })).GetProperty("data").GetBoolean());
        TestApp.AssertAcknowledged(await TestApp.Command(socket, File, "c4", new { eventType = 7, fileGuid = "w1" }), "c4");
        Assert.False((await TestApp.Command(socket, File, "c5", new { eventType = 11, fileGuid = "w1" })).GetProperty("data").GetBoolean());

        // fileOpenType 2 appends. "four" has no trailing newline, so the file ends without one.
        TestApp.AssertAcknowledged(await TestApp.Command(socket, File, "a1", new { eventType = 0, filePath = path, fileOpenType = 2 }), "a1");
        TestApp.AssertAcknowledged(await TestApp.Command(socket, File, "c6", new { eventType = 3, fileGuid = "a1", contents = "four" }), "c6");
        TestApp.AssertAcknowledged(await TestApp.Command(socket, File, "c7", new { eventType = 7, fileGuid = "a1" }), "c7");

        // size counts bytes: "one\ntwo\nthree\nfour" is 3+1+3+1+5+1+4 = 18.
        var read = await TestApp.Command(socket, File, "r1", new { eventType = 0, filePath = path, fileOpenType = 0 });
        Assert.Equal(18, read.GetProperty("data").GetProperty("size").GetInt64());
        // eventType 4 reads one line without its newline; eventType 5 then reads the rest, here
        // three lines.
        Assert.Equal("one", (await TestApp.Command(socket, File, "c8", new { eventType = 4, fileGuid = "r1" })).GetProperty("data").GetString());
        Assert.Equal("two\nthree\nfour", (await TestApp.Command(socket, File, "c9", new { eventType = 5, fileGuid = "r1" })).GetProperty("data").GetString());
        // eventType 6 returns the whole file as Base64 even after the rest has been read.
        var binary = (await TestApp.Command(socket, File, "c10", new { eventType = 6, fileGuid = "r1" })).GetProperty("data").GetString()!;
        Assert.Equal("one\ntwo\nthree\nfour", System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(binary)));
        // The next line read is "one" again, so after eventType 6 the reader stands at the start
        // of the file.
        Assert.Equal("one", (await TestApp.Command(socket, File, "c11", new { eventType = 4, fileGuid = "r1" })).GetProperty("data").GetString());
        // eventType 10 rewinds: the line read right after it is "one" once more.
        TestApp.AssertAcknowledged(await TestApp.Command(socket, File, "c12", new { eventType = 10, fileGuid = "r1" }), "c12");
        Assert.Equal("one", (await TestApp.Command(socket, File, "c13", new { eventType = 4, fileGuid = "r1" })).GetProperty("data").GetString());
        TestApp.AssertAcknowledged(await TestApp.Command(socket, File, "c14", new { eventType = 7, fileGuid = "r1" }), "c14");

        var copy = Path.Combine(folder, "b.txt");
        // eventType 1 copies. Copying again onto the existing target fails, so copy doesn't
        // overwrite.
        TestApp.AssertAcknowledged(await TestApp.Command(socket, File, "c15", new { eventType = 1, filePath = path, copyToFilePath = copy }), "c15");
        Assert.NotNull((await TestApp.Command(socket, File, "c16", new { eventType = 1, filePath = path, copyToFilePath = copy })).GetProperty("error").GetProperty("message").GetString());
        // Gives the target different content first, so the move can be checked to replace it.
        System.IO.File.WriteAllText(copy, "old");
        // eventType 8 moves over an existing file: the target holds the source's text afterwards
        // and the source is gone.
        TestApp.AssertAcknowledged(await TestApp.Command(socket, File, "c17", new { eventType = 8, filePath = path, moveToFilePath = copy }), "c17");
        Assert.Equal("one\ntwo\nthree\nfour", System.IO.File.ReadAllText(copy));
        Assert.False(System.IO.File.Exists(path));
        // eventType 2 deletes the file by path, without an open fileGuid.
        TestApp.AssertAcknowledged(await TestApp.Command(socket, File, "c18", new { eventType = 2, filePath = copy }), "c18");
        Assert.False(System.IO.File.Exists(copy));
    }

    [AvaloniaFact]
    public async Task FileCommands_UnknownFileGuidOrWrongMode_AnswerWithErrors()
    {
        // The file is not created in advance; opening it for writing creates it.
        var path = Path.Combine(Directory.CreateTempSubdirectory("gslocal-test").FullName, "a.txt");
        using var socket = await TestApp.SignInAndConnect(5602);

        // Before any file is open on this socket, an unknown fileGuid gives
        // SocketWithGUIDNotFound. Only the text before its placeholder is compared.
        Assert.StartsWith(LocalAppStr.SocketWithGUIDNotFound.Split("{0}")[0], TestApp.ErrorOf(await TestApp.Command(socket, File, "e1", new { eventType = 4, fileGuid = "nope" })));
        TestApp.AssertAcknowledged(await TestApp.Command(socket, File, "w1", new { eventType = 0, filePath = path, fileOpenType = 1 }), "w1");
        // Once the socket has an open file, the same unknown guid gives FileWithGUIDNotFound
        // instead.
        Assert.Equal(LocalAppStr.FileWithGUIDNotFound.ReplacePlaceholders("nope"), TestApp.ErrorOf(await TestApp.Command(socket, File, "e2", new { eventType = 4, fileGuid = "nope" })));
        // Line reads and rest reads on a file opened for writing both give
        // FileNotOpenedForReading.
        Assert.Equal(LocalAppStr.FileNotOpenedForReading, TestApp.ErrorOf(await TestApp.Command(socket, File, "e3", new { eventType = 4, fileGuid = "w1" })));
        Assert.Equal(LocalAppStr.FileNotOpenedForReading, TestApp.ErrorOf(await TestApp.Command(socket, File, "e4", new { eventType = 5, fileGuid = "w1" })));
        // The connection stays usable.
        TestApp.AssertAcknowledged(await TestApp.Command(socket, File, "c1", new { eventType = 3, fileGuid = "w1", contents = "x" }), "c1");
    }

    [AvaloniaFact]
    public async Task QuickCommands_EachGetOneReplyInOrder()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("gslocal-test").FullName, "a.txt");
        // Twenty lines, line0 to line19, one per read below.
        System.IO.File.WriteAllLines(path, Enumerable.Range(0, 20).Select(i => $"line{i}"));
        using var socket = await TestApp.SignInAndConnect(5606);
        TestApp.AssertAcknowledged(await TestApp.Command(socket, File, "r1", new { eventType = 0, filePath = path, fileOpenType = 0 }), "r1");

        // Sent without waiting for replies, as a client that reads a file line by line does.
        for (var i = 0; i < 20; i++)
        {
            // All twenty reads use the same fileGuid, so each line a reply holds depends on the
            // order in which the server handles them.
            var message = JsonSerializer.Serialize(new { messageType = File, guid = $"l{i}", data = new { eventType = 4, fileGuid = "r1" } });
            await socket.SendAsync(System.Text.Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text, true, CancellationToken.None);
        }
        // Replies are stored by guid, then each l{i} must hold line{i}. Reads handled out of order
        // would hand lines to the wrong guids.
        var lines = new Dictionary<string, string?>();
        for (var i = 0; i < 20; i++)
        {
            var reply = await TestApp.Receive(socket);
            Assert.Equal(JsonValueKind.Null, reply.GetProperty("error").ValueKind);
            lines[reply.GetProperty("guid").GetString()!] = reply.GetProperty("data").GetString();
        }
        Assert.All(Enumerable.Range(0, 20), i => Assert.Equal($"line{i}", lines[$"l{i}"]));
    }

    [AvaloniaFact]
    public async Task FolderCommands_CreateSearchDelete()
    {
        // "top" doesn't exist yet; creating top/inner with eventType 0 also creates its parent.
        var root = Path.Combine(Directory.CreateTempSubdirectory("gslocal-test").FullName, "top");
        using var socket = await TestApp.SignInAndConnect(5603);

        TestApp.AssertAcknowledged(await TestApp.Command(socket, Folder, "f1", new { eventType = 0, folderPath = Path.Combine(root, "inner") }), "f1");
        System.IO.File.WriteAllText(Path.Combine(root, "a.log"), "");
        System.IO.File.WriteAllText(Path.Combine(root, "inner", "b.log"), "");
        System.IO.File.WriteAllText(Path.Combine(root, "c.txt"), "");

        // eventType 2 without subfolders finds only a.log; c.txt doesn't match the pattern.
        var top = await TestApp.Command(socket, Folder, "f2", new { eventType = 2, folderPath = root, search = "*.log", includeSubFolders = false });
        Assert.Equal([Path.Combine(root, "a.log")], top.GetProperty("data").EnumerateArray().Select(e => e.GetString()));
        var all = await TestApp.Command(socket, Folder, "f3", new { eventType = 2, folderPath = root, search = "*.log", includeSubFolders = true });
        // With subfolders, inner/b.log joins; the results are sorted because the reply's order
        // isn't relied on.
        Assert.Equal([Path.Combine(root, "a.log"), Path.Combine(root, "inner", "b.log")], all.GetProperty("data").EnumerateArray().Select(e => e.GetString()).Order());

        // eventType 1 removes the folder along with its files and subfolder.
        TestApp.AssertAcknowledged(await TestApp.Command(socket, Folder, "f4", new { eventType = 1, folderPath = root }), "f4");
        Assert.False(Directory.Exists(root));
    }

    [AvaloniaFact]
    public async Task InvalidJsonAndUnknownTypes_AnswerWithErrorsAndAreLogged()
    {
        using var socket = await TestApp.SignInAndConnect(5604);

        // Malformed JSON, an unknown messageType and an unknown eventType all answer "Invalid
        // JSON".
        Assert.Equal("Invalid JSON", TestApp.ErrorOf(await TestApp.Request(socket, "{not json")));
        Assert.Equal("Invalid JSON", TestApp.ErrorOf(await TestApp.Request(socket, """{"messageType":9,"guid":"u1"}""")));
        Assert.Equal("Invalid JSON", TestApp.ErrorOf(await TestApp.Command(socket, File, "u2", new { eventType = 42 })));
        // A well-formed PascalCase messageType 0 is still acknowledged after those errors.
        TestApp.AssertAcknowledged(await TestApp.Request(socket, """{"MessageType":0,"Guid":"k1"}"""), "k1");

        var logs = TestApp.Get<ILogService>().Logs;
        // WaitFor polls because the acknowledgement's log line may be written after the reply
        // reaches the test.
        await TestApp.WaitFor(() => logs.Any(line => line.Contains(LocalAppStr.SentAcknowledgementForCommand.ReplacePlaceholders("Canary", "k1"))));
        Assert.Contains(logs, line => line.Contains(LocalAppStr.ReceivedCommandWithGUID.ReplacePlaceholders("Canary", "k1")));
        Assert.Contains(logs, line => line.Contains(LocalAppStr.ReceivedInvalidJSON.ReplacePlaceholders("{not json")));
    }

    [AvaloniaFact]
    public async Task ClosingSocket_ClosesItsFilesAndRaisesServerIsIdle()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("gslocal-test").FullName, "a.txt");
        // No using here, because the socket is closed explicitly below.
        var socket = await TestApp.SignInAndConnect(5605);
        var idle = false;
        // Subscribes before the socket closes so that the idle event can't be missed.
        TestApp.Get<IWebServerService>().Server.ServerIsIdle += (_, _) => idle = true;
        TestApp.AssertAcknowledged(await TestApp.Command(socket, File, "w1", new { eventType = 0, filePath = path, fileOpenType = 1 }), "w1");
        // While the server holds the file open, an exclusive open from the test fails.
        Assert.Throws<IOException>(() => new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None));

        await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
        await TestApp.WaitFor(() => idle);
        // Succeeds only once closing the socket has released the file, which shows the server
        // closed it.
        using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
        {
        }
    }
}
