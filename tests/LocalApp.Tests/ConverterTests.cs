/*
 * Checks that ClientToServerJsonConverter picks the concrete message class from messageType and,
 * inside data, from eventType. It also checks that the chosen class keeps its own fields and that
 * unknown or missing numbers end in JsonException. Every case deserialises through parse as the
 * base ClientToServerData, so only the converter decides the runtime type.
 */
using System.Text.Json;
using ZalleZo.LocalApp.Models.ClientToServer;
using ZalleZo.LocalApp.Utils;

namespace ZalleZo.LocalApp.Tests;

public class ConverterTests
{
    /// <summary>
    /// The options hold only this converter; no naming policy is set, so each casing accepted below
    /// comes from the converter itself.
    /// </summary>
    private static readonly JsonSerializerOptions options = new() { Converters = { new ClientToServerJsonConverter() } };

    private static ClientToServerData parse(string json) => JsonSerializer.Deserialize<ClientToServerData>(json, options)!;

    /// <summary>
    /// Several eventTypes share a class: 3 and 9 give FileWriteMessageData, and 2, 4 and 11 give
    /// FileMessageData. The PascalCase row checks that MessageType, Data and EventType are matched
    /// as well.
    /// </summary>
    [Theory]
    [InlineData("""{"messageType":0,"guid":"g"}""", typeof(ClientToServerData))]
    [InlineData("""{"messageType":1,"data":{"eventType":0,"fileOpenType":2}}""", typeof(FileOpenMessageData))]
    [InlineData("""{"messageType":1,"data":{"eventType":1}}""", typeof(FileCopyMessageData))]
    [InlineData("""{"messageType":1,"data":{"eventType":2}}""", typeof(FileMessageData))]
    [InlineData("""{"messageType":1,"data":{"eventType":3}}""", typeof(FileWriteMessageData))]
    [InlineData("""{"messageType":1,"data":{"eventType":9}}""", typeof(FileWriteMessageData))]
    [InlineData("""{"messageType":1,"data":{"eventType":4}}""", typeof(FileMessageData))]
    [InlineData("""{"messageType":1,"data":{"eventType":8}}""", typeof(FileMoveMessageData))]
    [InlineData("""{"messageType":1,"data":{"eventType":11}}""", typeof(FileMessageData))]
    [InlineData("""{"messageType":2,"data":{"eventType":0}}""", typeof(FolderMessageData))]
    [InlineData("""{"messageType":2,"data":{"eventType":1}}""", typeof(FolderMessageData))]
    [InlineData("""{"messageType":2,"data":{"eventType":2}}""", typeof(FolderSearchMessageData))]
    [InlineData("""{"messageType":3,"data":{"eventType":0}}""", typeof(DatabaseMessageData))]
    [InlineData("""{"MessageType":3,"Data":{"EventType":1}}""", typeof(DatabaseExecuteMessageData))]
    [InlineData("""{"messageType":4,"acknowledged":true}""", typeof(ApiCredentialsAcknowledgeData))]
    public void MessageAndEventType_SelectTheType(string json, Type expected)
    {
        // Compares exact runtime types, so a subclass of the expected class would fail the case.
        Assert.Equal(expected, parse(json).GetType());
    }

    [Fact]
    public void SelectedType_KeepsItsOwnFields()
    {
        var open = (FileOpenMessageData)parse("""{"messageType":1,"guid":"g1","data":{"eventType":0,"filePath":"/x","fileOpenType":2}}""");
        // fileOpenType 2 must come back as FileOpenType.Append, and the top-level guid must
        // survive next to the nested data.
        Assert.Equal(("g1", "/x", FileOpenType.Append), (open.Guid, open.GetData().FilePath, open.GetData().FileOpenType));
        var search = (FolderSearchMessageData)parse("""{"messageType":2,"data":{"eventType":2,"folderPath":"/f","search":"*.txt","includeSubFolders":true}}""");
        Assert.Equal(("/f", "*.txt", true), (search.GetData().FolderPath, search.GetData().Search, search.GetData().IncludeSubFolders));
    }

    /// <summary>
    /// Rejected inputs: messageType 5 is unknown, messageType missing, messageType given as a
    /// string, eventType out of range for its messageType, and data without eventType.
    /// </summary>
    [Theory]
    [InlineData("""{"messageType":5}""")]
    [InlineData("""{"guid":"g"}""")]
    [InlineData("""{"messageType":"0"}""")]
    [InlineData("""{"messageType":1,"data":{"eventType":12}}""")]
    [InlineData("""{"messageType":1,"data":{}}""")]
    [InlineData("""{"messageType":2,"data":{"eventType":3}}""")]
    [InlineData("""{"messageType":3,"data":{"eventType":2}}""")]
    public void UnknownOrMissingNumbers_AreRejected(string json)
    {
        Assert.Throws<JsonException>(() => parse(json));
    }
}
