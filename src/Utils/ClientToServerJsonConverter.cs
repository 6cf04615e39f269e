/*
 * Picks the concrete message class for an incoming client-to-server JSON object before
 * deserializing it. Read peeks at the numeric message type and, for file, folder and database
 * messages, at a second numeric event type. It then hands the reader, still at the start of the
 * object, to StringUtils.JsonParse with the chosen type. Any type or event it does not list ends
 * in a JsonException. Writing is not supported.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using ZalleZo.LocalApp.Models.ClientToServer;

namespace ZalleZo.LocalApp.Utils;


public class ClientToServerJsonConverter : JsonConverter<ClientToServerData>
{
    public override ClientToServerData Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Utf8JsonReader is a struct passed by value, so the scan inside getJsonPropertyValue
        // advances only a copy. The reader here still points at the object start, and each
        // JsonParse call below sees the whole object.
        var messageType = (ClientToServerMessageType)getJsonPropertyValue(reader, nameof(ClientToServerData.MessageType));

        switch (messageType)
        {
            case ClientToServerMessageType.Canary:
                return StringUtils.JsonParse<ClientToServerData>(ref reader);
            case ClientToServerMessageType.File:
                // The event type is looked up in a fresh copy of the reader, so the search starts
                // again from the beginning of the object.
                var fileEvent = (FileEventType)getJsonPropertyValue(reader, nameof(FileMessageData.FileMessageDataData.EventType));

                switch (fileEvent)
                {
                    case FileEventType.Open:
                        return StringUtils.JsonParse<FileOpenMessageData>(ref reader);
                    case FileEventType.Copy:
                        return StringUtils.JsonParse<FileCopyMessageData>(ref reader);
                    case FileEventType.Move:
                        return StringUtils.JsonParse<FileMoveMessageData>(ref reader);
                    case FileEventType.Delete:
                        return StringUtils.JsonParse<FileMessageData>(ref reader);
                    case FileEventType.Write:
                    case FileEventType.WriteBinary:
                        return StringUtils.JsonParse<FileWriteMessageData>(ref reader);
                    case FileEventType.ReadLine:
                    case FileEventType.ReadToEnd:
                    case FileEventType.ReadBinary:
                    case FileEventType.Close:
                    case FileEventType.Reset:
                    case FileEventType.IsOpen:
                        return StringUtils.JsonParse<FileMessageData>(ref reader);
                    default:
                        throw new JsonException();
                }
            case ClientToServerMessageType.Folder:
                var folderEvent = (FolderEventType)getJsonPropertyValue(reader, nameof(FolderMessageData.FolderMessageDataData.EventType));

                switch (folderEvent)
                {
                    case FolderEventType.Create:
                    case FolderEventType.Delete:
                        return StringUtils.JsonParse<FolderMessageData>(ref reader);
                    case FolderEventType.Search:
                        return StringUtils.JsonParse<FolderSearchMessageData>(ref reader);
                    default:
                        throw new JsonException();
                }
            case ClientToServerMessageType.Database:
                // Names are compared after lowercasing both sides, so this literal matches
                // "eventType" in any casing.
                var databaseEvent = (DatabaseEventType)getJsonPropertyValue(reader, "eventType");

                switch (databaseEvent)
                {
                    case DatabaseEventType.Connect:
                        return StringUtils.JsonParse<DatabaseMessageData>(ref reader);
                    case DatabaseEventType.Execute:
                        return StringUtils.JsonParse<DatabaseExecuteMessageData>(ref reader);
                    default:
                        throw new JsonException();
                }
            case ClientToServerMessageType.ApiRequestAcknowledgement:
                return StringUtils.JsonParse<ApiCredentialsAcknowledgeData>(ref reader);
        }

        throw new JsonException();
    }

    /// <summary>
    /// Returns the integer value of the first property whose name matches, ignoring case. Every
    /// token is read, nested ones included, so in {"messageType":2,"data":{"eventType":1}} a search
    /// for eventType finds 1 inside data. If no name matches, currentProperty holds the last name
    /// seen, or null, and the check below throws.
    /// </summary>
    private static int getJsonPropertyValue(Utf8JsonReader reader, string propertyName)
    {
        propertyName = propertyName.ToLower();
        string? currentProperty = null;

        // Read until the property is reached.
        while (reader.Read())
        {
            if (reader.TokenType == JsonTokenType.PropertyName)
            {
                currentProperty = reader.GetString();

                if (currentProperty?.ToLower() == propertyName)
                {
                    break;
                }
            }
        }

        // Throw exception if property isn't the desired one.
        if (currentProperty?.ToLower() != propertyName)
        {
            throw new JsonException();
        }

        // Read curr value and return it.
        reader.Read();

        // The value must be a JSON number. A string such as "2" is rejected here rather than
        // converted.
        if (reader.TokenType != JsonTokenType.Number)
        {
            throw new JsonException();
        }

        // GetInt32 throws a FormatException for numbers that are not whole or do not fit in an
        // int.
        return reader.GetInt32();
    }

    public override bool CanConvert(Type typeToConvert)
    {
        // Also accepts subclasses of ClientToServerData, so requests for the derived message types
        // come to this converter too.
        return typeof(ClientToServerData).IsAssignableFrom(typeToConvert);
    }

    public override void Write(Utf8JsonWriter writer, ClientToServerData value, JsonSerializerOptions options)
    {
        throw new NotSupportedException();
    }
}
