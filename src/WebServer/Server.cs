/*
 * Runs a loopback-only web server that lets an authenticated browser client reach local folders,
 * files and ODBC data sources over WebSocket messages. StartServer builds the host, and each
 * accepted socket is passed to StartWebSocketRequest, whose read loop deserializes messages and
 * dispatches them to the folder, file, database or canary handlers before writing an
 * acknowledgement with the same Guid. File handles live in a per-socket dictionary, so a handle
 * opened on one socket is not visible on another, and every handle is closed when its socket ends.
 * SendRequest lets server code ask the client something and wait until the matching acknowledged
 * message comes back through the read loop. ServerIsIdle fires whenever the last socket closes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Odbc;
using System.IO;
using System.IO.Pipelines;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using DynamicData;
using ZalleZo.LocalApp.Models;
using ZalleZo.LocalApp.Models.ClientToServer;
using ZalleZo.LocalApp.Models.ServerToClient;
using ZalleZo.LocalApp.Services;
using ZalleZo.LocalApp.Utils;
using ZalleZo.LocalApp.WebServer.Middleware;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Tokens;

namespace ZalleZo.LocalApp.WebServer;

public class Server {
  /// <summary>
  /// All three services are resolved in the constructor from GlobalState.ServiceProvider, so that
  /// provider must be set up before a Server is created.
  /// </summary>
  private readonly ILogService logService;
  private readonly ILocalSettingsService localSettingsService;
  private readonly ICustomerAuthService customerAuthService;
  /// <summary>
  /// Holds the ClientToServerJsonConverter, which turns incoming JSON into the ClientToServerData
  /// subtype that the handlers later cast to.
  /// </summary>
  private readonly JsonSerializerOptions serializeOptions;
  
  public event EventHandler ServerIsIdle;
  
  /// <summary>
  /// The CORS policy and the WebSocket origin check both pick one of these two lists from the
  /// configured environment, so a change here affects both checks.
  /// </summary>
  private readonly string[] ALLOWED_ORIGINS_DEV = ["https://dev.app.example", "http://localhost:4200"];
  private readonly string[] ALLOWED_ORIGINS_PROD = ["https://app.example"];
  
  /// <summary>
  /// Named JWT scheme that the policy scheme forwards to when the request has a "Backdoor" query
  /// key.
  /// </summary>
  private const string GS_BACKDOOR_SCHEME = "GSBackdoor";
  
  /// <summary>
  /// Keyed by the per-connection Guid made in StartWebSocketRequest, and its count is what Busy
  /// reports.
  /// </summary>
  private readonly ConcurrentDictionary<string, WebSocketsTransport> openSocketTransports = new ConcurrentDictionary<string, WebSocketsTransport>();
  /// <summary>
  /// Maps a socket Guid to that socket's open files, which are keyed by the Guid of the Open
  /// message that created them.
  /// </summary>
  private readonly ConcurrentDictionary<string, ConcurrentDictionary<string, FileStreamTuple>> openFileStreamsBySocket = new ConcurrentDictionary<string, ConcurrentDictionary<string, FileStreamTuple>>();
  /// <summary>
  /// Keyed by the Guid of an outgoing request; the read loop completes the entry when the client's
  /// acknowledged reply arrives.
  /// </summary>
  private readonly ConcurrentDictionary<string, TaskCompletionSource<ClientToServerData>> pendingRequests = new ConcurrentDictionary<string, TaskCompletionSource<ClientToServerData>>();
  
  public Server() {
    logService = GlobalState.ServiceProvider.GetRequiredService<ILogService>();
    localSettingsService = GlobalState.ServiceProvider.GetRequiredService<ILocalSettingsService>();
    customerAuthService = GlobalState.ServiceProvider.GetRequiredService<ICustomerAuthService>();
    
    serializeOptions = new JsonSerializerOptions();
    serializeOptions.Converters.Add(new ClientToServerJsonConverter());
  }
  
  /// <summary>
  /// True while at least one socket is registered, which covers the span from accept until
  /// cleanUpSocket removes it.
  /// </summary>
  public bool Busy() {
    return openSocketTransports.Count > 0;
  }
  
  /// <summary>
  /// Builds, configures and starts the host, then returns it running; the caller owns the
  /// WebApplication and its shutdown.
  /// </summary>
  public async Task<WebApplication> StartServer(CustomerAuthDocument authDoc, int port = 5000) {
    string authSelectionPolicyName = "AuthSelector";
    var builder = WebApplication.CreateBuilder();
    builder.Services.AddControllers();
    
    builder.Services.AddCors(options => options.AddDefaultPolicy(corsPolicyBuilder => {
      corsPolicyBuilder.WithOrigins(localSettingsService.LocalSettings.Environment == GSEnvironment.Prod ? ALLOWED_ORIGINS_PROD : ALLOWED_ORIGINS_DEV)
        .AllowAnyHeader()
        .AllowAnyMethod()
        .SetPreflightMaxAge(TimeSpan.FromHours(2));
    }));
    
    builder.Services.AddAuthentication(options => {
      options.DefaultScheme = authSelectionPolicyName;
      options.DefaultChallengeScheme = authSelectionPolicyName;
    })
    .AddJwtBearer(options => {
      options.Authority = authDoc.Issuer;
      options.Audience = authDoc.ClientId;
      options.TokenValidationParameters = new TokenValidationParameters {
        ValidateIssuer = true,
        ValidateAudience = true,
        ValidateLifetime = true,
        ValidateIssuerSigningKey = true,
      };
      options.Events = new JwtBearerEvents {
        OnMessageReceived = context => {
          // A browser WebSocket cannot set request headers, so the token for the /connect upgrade
          // is read from the Authorization query value instead.
          if (context.Request.Query.ContainsKey("Authorization") && context.Request.Path == "/connect") {
            context.Token = context.Request.Query["Authorization"];
          }
          return Task.CompletedTask;
        }
      };
    })
    .AddJwtBearer(GS_BACKDOOR_SCHEME, options => {
      options.UseSecurityTokenValidators = true;
      options.RequireHttpsMetadata = true;
      options.Authority = Environment.GetEnvironmentVariable("GSLOCAL_BACKDOOR_AUTHORITY") ?? "https://login.microsoftonline.com/<tenant-id>/v2.0";
      options.TokenValidationParameters.RequireSignedTokens = true;
      options.Audience = "<support-app-client-id>";
      // This assignment replaces the whole TokenValidationParameters object.
      options.TokenValidationParameters = new TokenValidationParameters {
        ValidateIssuer = true,
        ValidateAudience = true,
        ValidateLifetime = true,
        ValidateIssuerSigningKey = true,
      };
      options.Events = new JwtBearerEvents {
        OnMessageReceived = context => {
          if (context.Request.Query.ContainsKey("Authorization") && context.Request.Path == "/connect") {
            context.Token = context.Request.Query["Authorization"];
          }
          return Task.CompletedTask;
        }
      };
    })
    .AddPolicyScheme(authSelectionPolicyName, authSelectionPolicyName, options => {
      // A request with a "Backdoor" query key is forwarded to the second scheme, and any other
      // request goes to the default "Bearer" scheme.
      options.ForwardDefaultSelector = context => {
        return context.Request.Query.ContainsKey("Backdoor") ? GS_BACKDOOR_SCHEME : "Bearer";
      };
    });
    
    builder.Configuration["ASPNETCORE_URLS"] = $"http://localhost:{port}";
    
    builder.WebHost.ConfigureKestrel((context, options) => {
      // Kestrel binds only to the loopback address, so other machines cannot reach the port.
      options.Listen(IPAddress.Loopback, port);
    });
    
    builder.Services.AddTransient<AcceptWebSocketMiddleware>();
    
    var app = builder.Build();
    
    // Routing and CORS must precede authentication and authorization, and the WebSocket middleware
    // must precede AcceptWebSocketMiddleware so that upgrades are recognised and authenticated
    // before that middleware handles them.
    app.UseRouting();
    app.UseCors();
    app.UseAuthentication();
    app.UseAuthorization();
    
    var webSocketOptions = new WebSocketOptions {
      KeepAliveInterval = TimeSpan.FromMinutes(2)
    };
    // The WebSocket middleware rejects upgrade requests whose Origin is not in the list chosen for
    // the current environment.
    webSocketOptions.AllowedOrigins.AddRange(localSettingsService.LocalSettings.Environment == GSEnvironment.Prod ? ALLOWED_ORIGINS_PROD : ALLOWED_ORIGINS_DEV);
    app.UseWebSockets(webSocketOptions);
    
    app.UseMiddleware<AcceptWebSocketMiddleware>();
    
    app.MapControllers();
    
    await app.StartAsync();
    
    return app;
  }
  
  /// <summary>
  /// Each accepted connection gets a fresh Guid, which keys its transport, its file handles and its
  /// log entries.
  /// </summary>
  public async Task StartWebSocketRequest(HttpContext context) {
    var socketGuid = Guid.NewGuid().ToString();
    
    using(var webSocket = await context.WebSockets.AcceptWebSocketAsync()) {
      var webSocketsTransport = new WebSocketsTransport(webSocket);
      
      // The socket is registered before the loop starts, so Busy stays true and SendRequest can
      // find the transport while messages flow.
      openSocketTransports.AddOrUpdate(socketGuid, webSocketsTransport, (_, _) => webSocketsTransport);
      
      await logService.AddLog(LocalAppStr.ConnectionOpened, socketGuid);
      
      webSocketsTransport.Start();
      
      try {
        await handleWebSocketRequests(webSocketsTransport, socketGuid);
      } catch (Exception e) {
        await logService.AddLog(LocalAppStr.ConnectionAborted.ReplacePlaceholders(e.GetType(), e.Message), socketGuid);
      } finally {
        // Stopping the transport and cleaning up run here, before the using block disposes the
        // socket, whether the loop ended normally or threw.
        await webSocketsTransport.StopAsync();
        cleanUpSocket(socketGuid);
      }
    }
    await logService.AddLog(LocalAppStr.ConnectionClosed, socketGuid);
  }
  
  /// <summary>
  /// Sends a request to one client and waits for the client's message that carries the same Guid
  /// with Acknowledged set, then casts it to T. An unknown socketGuid throws from the indexer, and
  /// a reply of another subtype fails the cast.
  /// </summary>
  public async Task<T> SendRequest<T>(string socketGuid, ServerToClientEventData request) where T : ClientToServerData {
    var transport = openSocketTransports[socketGuid];
    
    var taskCompletionSource = new TaskCompletionSource<ClientToServerData>();
    
    // The request is registered before it is written, so a reply that arrives quickly still finds
    // its entry.
    pendingRequests.AddOrUpdate(request.Guid, taskCompletionSource, (_, _) => taskCompletionSource);
    
    await logService.AddLog(LocalAppStr.SentCommandWithGUID.ReplacePlaceholders(request.MessageType, request.Guid), socketGuid);
    await transport.Write(request.Send);
    
    // A socket that closes before the client answers ends the wait.
    if (await Task.WhenAny(taskCompletionSource.Task, transport.Running) != taskCompletionSource.Task) {
      pendingRequests.TryRemove(request.Guid, out _);
      throw new Exception(LocalAppStr.ConnectionClosed);
    }
    return (T)(await taskCompletionSource.Task);
  }

  protected virtual void OnServerIsIdle(EventArgs e) {
    ServerIsIdle?.Invoke(this, e);
  }
  
  /// <summary>
  /// Reads until the pipe completes. Each non-empty read is treated as one JSON message and handed
  /// to a task that is not awaited, so a slow command does not stop the next message from being
  /// read.
  /// </summary>
  private async Task handleWebSocketRequests(WebSocketsTransport webSocketsTransport, string socketGuid) {
    // File commands share this socket's streams and readers, so they run one at a time in the
    // order they arrive.
    var fileTurns = new SemaphoreSlim(1, 1);
    while (true) {
      var result = await webSocketsTransport.Input.ReadAsync();
      var buffer = result.Buffer;

      try {
        if (!buffer.IsEmpty) {
          // The whole buffer from a single ReadAsync is decoded and parsed as a single message.
          var data = Encoding.Default.GetString(buffer);
          AcknowledgeEventData responseData = new ServerToClientAcknowledgeData();
          
          ClientToServerData clientToServerData;
          try {
            clientToServerData = JsonSerializer.Deserialize<ClientToServerData>(data, serializeOptions);
          } catch {
            await logService.AddLog(LocalAppStr.ReceivedInvalidJSON.ReplacePlaceholders(data));
            responseData.Error = new ThreadError {
              Message = "Invalid JSON"
            };
            await webSocketsTransport.Write(responseData.Send);
            continue;
          }
          
          await logService.AddLog(LocalAppStr.ReceivedCommandWithGUID.ReplacePlaceholders(clientToServerData.MessageType, clientToServerData.Guid), socketGuid);
          
          // The semaphore wait is started here on the reading loop, in arrival order, rather than
          // inside the task. Only non-acknowledged File messages take a turn, so acknowledged
          // replies and other message types are never held up.
          var fileTurn = !clientToServerData.Acknowledged && clientToServerData.MessageType == ClientToServerMessageType.File ? fileTurns.WaitAsync() : null;
          var asyncProcessing = Task.Factory.StartNew(async () => {
            // An acknowledged message is a reply to SendRequest. It completes the waiting task,
            // and no acknowledgement is written back for it; a reply whose Guid is not pending is
            // dropped.
            if (clientToServerData.Acknowledged) {
              if (pendingRequests.Remove(clientToServerData.Guid, out var pendingRequest)) {
                pendingRequest.SetResult(clientToServerData);
              }
              return;
            }
            try {
              switch (clientToServerData.MessageType) {
                case ClientToServerMessageType.Canary:
                  responseData = await handleCanary();
                  break;
                case ClientToServerMessageType.File:
                  // The release sits in a finally block, so a failing file command, including a
                  // failed cast, still passes the turn to the next one.
                  await fileTurn;
                  try {
                    responseData = await handleFile((FileMessageData)clientToServerData, socketGuid);
                  } finally {
                    fileTurns.Release();
                  }
                  break;
                case ClientToServerMessageType.Folder:
                  responseData = handleFolder((FolderMessageData)clientToServerData);
                  break;
                case ClientToServerMessageType.Database:
                  responseData = await handleDatabase((DatabaseMessageData)clientToServerData, socketGuid);
                  break;
              }
            } catch (Exception e) {
              // Any handler exception is reported to the client as the error of the
              // acknowledgement rather than ending the connection.
              responseData.Error = new ThreadError {
                Message = e.Message
              };
            } finally {
              // The reply always carries the request's Guid so the client can match it, even when
              // responseData is still the empty default acknowledgement.
              responseData.Guid = clientToServerData.Guid;
              await webSocketsTransport.Write(responseData.Send);
              
              await logService.AddLog(LocalAppStr.SentAcknowledgementForCommand.ReplacePlaceholders(clientToServerData.MessageType, clientToServerData.Guid), socketGuid);
            }
          });
          
          continue;
        }

        if (result.IsCompleted) {
          break;
        }
      } finally {
        // Runs on every path, including the continue statements, and marks the whole buffer
        // consumed so the next ReadAsync waits for new data.
        webSocketsTransport.Input.AdvanceTo(buffer.End);
      }
    }
  }
  
  /// <summary>
  /// Create, Delete and Search act on the given path, and any other event type gets a plain
  /// acknowledgement without touching the disk.
  /// </summary>
  private AcknowledgeEventData handleFolder(FolderMessageData folderMessageData) {
    switch (folderMessageData.GetData().EventType) {
      case FolderEventType.Create:
        Directory.CreateDirectory(folderMessageData.GetData().FolderPath);
        break;
      case FolderEventType.Delete:
        Directory.Delete(folderMessageData.GetData().FolderPath, true); //Always recursive, even if directory is empty
        break;
      case FolderEventType.Search:
        var searchData = (FolderSearchMessageData.FolderSearchMessageDataData)folderMessageData.GetData();
        var opt = searchData.IncludeSubFolders ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
        // Returns the paths of both files and directories that match the search pattern.
        var directories = Directory.GetFileSystemEntries(searchData.FolderPath, searchData.Search, opt);
        return new FolderSearchAcknowledgeData {
          Data = directories
        };
    }
    
    return new ServerToClientAcknowledgeData();
  }
  
  /// <summary>
  /// Open registers a handle under the Open message's own Guid and returns it as FileGuid. Later
  /// messages name that Guid, and the handle is looked up only among this socket's files.
  /// </summary>
  private async Task<AcknowledgeEventData> handleFile(FileMessageData fileMessageData, string socketGuid) {
    switch (fileMessageData.GetData().EventType) {
      case FileEventType.Open:
        var openData = ((FileOpenMessageData)fileMessageData).GetData();
        FileStream stream;
        switch (openData.FileOpenType) {
          case FileOpenType.Read:
            // FileShare.ReadWrite lets other processes, and other handles opened here, read and
            // write the same file while it is open.
            stream = File.Open(openData.FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            break;
          case FileOpenType.Write:
            // Write and Append create any missing parent folders first. Write truncates or creates
            // the file, while Append keeps the existing content and positions the stream at its
            // end.
            Directory.CreateDirectory(Path.GetDirectoryName(openData.FilePath));
            stream = File.Open(openData.FilePath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
            break;
          case FileOpenType.Append:
            Directory.CreateDirectory(Path.GetDirectoryName(openData.FilePath));
            stream = File.Open(openData.FilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
            break;
          // Open types other than Write and Append fall back to opening an existing file for
          // reading.
          default:
            stream = File.Open(openData.FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            break;
        } 
        addStreamToSocketDictionary(socketGuid, fileMessageData.Guid, stream);
        return new FileOpenAcknowledgeData {
          Data = new GSFile {
            FileGuid = fileMessageData.Guid,
            LastModified = File.GetLastWriteTimeUtc(fileMessageData.GetData().FilePath),
            Path = fileMessageData.GetData().FilePath,
            Size = stream.Length
          }
        };
      case FileEventType.Reset:
        var tupleToReset = tryGetFileStreamTupleFromDictionary(socketGuid, fileMessageData.GetData().FileGuid);
        if (tupleToReset?.FileStream == null) {
          throw new Exception(LocalAppStr.FileNotOpenedForReading);
        }
        resetFileTuple(tupleToReset);
        break;
      case FileEventType.Copy:
        var copyData = (FileCopyMessageData)fileMessageData;
        // File.Copy is called without overwrite, so it throws if the target already exists,
        // whereas Move below replaces an existing target.
        File.Copy(copyData.GetData().FilePath, copyData.GetData().CopyToFilePath);
        break;
      case FileEventType.Move:
        var moveData = (FileMoveMessageData)fileMessageData;
        File.Move(moveData.GetData().FilePath, moveData.GetData().MoveToFilePath, true);
        break;
      case FileEventType.Delete:
        File.Delete(fileMessageData.GetData().FilePath);
        break;
      case FileEventType.IsOpen:
        // Answers true or false and never throws for an unknown socket or handle.
        var tupleMaybe = openFileStreamsBySocket.TryGetValue(socketGuid, out var isOpenStreams) && isOpenStreams.TryGetValue(fileMessageData.GetData().FileGuid, out var isOpenTuple) ? isOpenTuple : null;
        return new FileIsOpenAcknowledgeData {
          Data = tupleMaybe != null
        };
      case FileEventType.Write:
        var writeData = ((FileWriteMessageData)fileMessageData).GetData();
        var writeStream = tryGetFileStreamTupleFromDictionary(socketGuid, writeData.FileGuid).FileStream;
        // Text is encoded as UTF-8 and flushed at once, so each Write reaches the file before its
        // acknowledgement is sent.
        await writeStream.WriteAsync(Encoding.UTF8.GetBytes(writeData.Contents).AsMemory());
        await writeStream.FlushAsync();
        break;
      case FileEventType.WriteBinary:
        var writeBinaryData = ((FileWriteMessageData)fileMessageData).GetData();
        var writeBinaryStream = tryGetFileStreamTupleFromDictionary(socketGuid, writeBinaryData.FileGuid).FileStream;
        // Contents are Base64; for example "AAE=" decodes to the two bytes 0x00 and 0x01 before
        // they are written.
        await writeBinaryStream.WriteAsync(Convert.FromBase64String(writeBinaryData.Contents));
        await writeBinaryStream.FlushAsync();
        break;
      case FileEventType.ReadLine:
        var readLineStreamReader = tryGetFileStreamTupleFromDictionary(socketGuid, fileMessageData.GetData().FileGuid).StreamReader;
        // A handle opened only for writing has no reader, so reading from it fails with this
        // message.
        if (readLineStreamReader == null) {
          throw new Exception(LocalAppStr.FileNotOpenedForReading);
        }
        return new FileReadAcknowledgeData {
          Data = await readLineStreamReader.ReadLineAsync()
        };
      case FileEventType.ReadToEnd:
        var readToEndFileStreamTuple = tryGetFileStreamTupleFromDictionary(socketGuid, fileMessageData.GetData().FileGuid);
        var readToEndStreamReader = readToEndFileStreamTuple.StreamReader;
        if (readToEndStreamReader == null) {
          throw new Exception(LocalAppStr.FileNotOpenedForReading);
        }
        var resultData = await readToEndStreamReader.ReadToEndAsync();
        // After a full read the handle is rewound, so a second ReadToEnd returns the whole file
        // again.
        resetFileTuple(readToEndFileStreamTuple);
        return new FileReadAcknowledgeData {
          Data = resultData
        };
      case FileEventType.ReadBinary:
        var readBinaryTuple = tryGetFileStreamTupleFromDictionary(socketGuid, fileMessageData.GetData().FileGuid);
        if (readBinaryTuple?.FileStream == null) {
          throw new Exception(LocalAppStr.FileNotOpenedForReading);
        }

        // The stream's Position can be past what has been returned, because a StreamReader reads
        // ahead into its buffer, so the stream is rewound before the raw bytes are read.
        if (readBinaryTuple.FileStream.Position > 0) {
          resetFileTuple(readBinaryTuple);
        }
        // The buffer is sized to the whole file. For a 3-byte file, three bytes are read and
        // returned as 4 Base64 characters, and the stream is rewound again afterwards.
        var buffer = new byte[readBinaryTuple.FileStream.Length];
        await readBinaryTuple.FileStream.ReadExactlyAsync(buffer, 0, (int)readBinaryTuple.FileStream.Length);
        resetFileTuple(readBinaryTuple);
        return new FileReadAcknowledgeData {
          Data = Convert.ToBase64String(buffer)
        };
      case FileEventType.Close:
        var closeStreamGuid = fileMessageData.GetData().FileGuid;
        var closeTuple = tryGetFileStreamTupleFromDictionary(socketGuid, closeStreamGuid);
        
        // Closing the reader as well releases its buffer; the entry is then removed, so the
        // handle's Guid becomes unknown for later commands.
        closeTuple.FileStream.Close();
        closeTuple.StreamReader?.Close();
        
        openFileStreamsBySocket[socketGuid].TryRemove(closeStreamGuid, out _);
        break;
    }
    
    return new ServerToClientAcknowledgeData();
  }
  
  /// <summary>
  /// Rewinds a handle to the start. The old reader is not closed, because closing a StreamReader
  /// also closes the stream it wraps; it only has its buffered data discarded before a new reader
  /// replaces it.
  /// </summary>
  private void resetFileTuple(FileStreamTuple tuple) {
    if (tuple.FileStream == null) return;
    
    tuple.FileStream.Seek(0, SeekOrigin.Begin);
    if (tuple.StreamReader != null) {
      tuple.StreamReader.DiscardBufferedData();
    }
    // Even a write-only handle gets a reader here, so after a reset its StreamReader is no longer
    // null.
    tuple.StreamReader = new StreamReader(tuple.FileStream);
  }
  
  /// <summary>
  /// Used as a liveness check: it logs a line and answers with a CanaryResponseEvent.
  /// </summary>
  private async Task<AcknowledgeEventData> handleCanary() {
    await logService.AddLog("Hi! I'm a canary. Tweet.");
    return new CanaryResponseEvent();
  }
  
  private async Task<AcknowledgeEventData> handleDatabase(DatabaseMessageData databaseMessageData, string socketGuid) {
    // The message names only an ODBC data source name, so the driver and credentials come from the
    // machine's DSN configuration.
    var odbcConnectionString = $"DSN={databaseMessageData.GetData().DSN}";
    switch (databaseMessageData.GetData().EventType) {
      case DatabaseEventType.Connect:
        await logService.AddLog(LocalAppStr.OpeningODBCConnection.ReplacePlaceholders(odbcConnectionString), socketGuid);
        // Connect opens a connection only to prove the DSN works and disposes it right away;
        // nothing stays open between messages.
        using (var connection = new OdbcConnection(odbcConnectionString)) {
          try {
            await connection.OpenAsync();
          } catch (OdbcException e) {
            // The code maps this SQL state to the message saying that 64-bit ODBC is required,
            // keeping the driver's text and the original exception as its inner exception.
            if (e.Errors.Count > 0 && e.Errors[0].SQLState == "IM014") {
              throw new Exception(e.Message + ". " + LocalAppStr.GSLocalRequires64BitODBC, e);
            }
            throw;
          }
        }
        return new ServerToClientAcknowledgeData();
      case DatabaseEventType.Execute:
        using (var connection = new OdbcConnection(odbcConnectionString)) {
          var command = new OdbcCommand {
            Connection = connection
          };
          
          var executeMessageData = ((DatabaseExecuteMessageData)databaseMessageData).GetData();

          var gsApiRequester = new GSApiRequester(customerAuthService, localSettingsService, logService, this);
          // The client sends only a query id and parameter values, and the SQL text itself is
          // fetched through GSApiRequester for that id.
          var query = await gsApiRequester.GetDatabaseQuery(executeMessageData.QueryId, socketGuid);
          var odbcParameterizer = new ODBCParameterizer(command, query, executeMessageData.Params);
          
          // The parameterizer fills in the command's text and parameters, and it also returns the
          // parameter descriptions that are logged below.
          odbcParameterizer.UpdateCommand(out var paramsToLog);

          await logService.AddLog(LocalAppStr.OpeningODBCConnection.ReplacePlaceholders(odbcConnectionString), socketGuid);
          await connection.OpenAsync();
          
          await logService.AddLog(LocalAppStr.ExecutingODBCQuery.ReplacePlaceholders(command.CommandText, String.Join("\r\n", paramsToLog)), socketGuid);
          
          using (var reader = await command.ExecuteReaderAsync()) {
            // Any result with columns is returned as rows, even when it has no rows at all, so an
            // empty SELECT gives an empty Rows list rather than a count.
            if (reader.HasRows || reader.FieldCount > 0) {
              var response = new DatabaseExecuteSelectResponse {
                Rows = []
              };

              // Column names are filled in only when the provider can report a schema; otherwise
              // Columns stays null, and the log reports 0 columns.
              if (reader.CanGetColumnSchema()) {
                var columnSchema = await reader.GetColumnSchemaAsync();
                response.Columns = columnSchema.Select(x => x.ColumnName).ToList();
              }

              while (await reader.ReadAsync()) {
                List<object> row = [];
                for (int i = 0; i < reader.FieldCount; i++) {
                  // Database nulls become null so that the row serializes with JSON nulls instead
                  // of DBNull objects.
                  row.Add(reader.IsDBNull(i) ? null : reader[i]);
                }
                response.Rows.Add(row);
              }

              await logService.AddLog(LocalAppStr.ODBCQueryReturnedRowsAndColumns.ReplacePlaceholders(response.Rows.Count, response.Columns?.Count ?? 0), socketGuid);

              return new DatabaseExecuteAcknowledgeData {
                Data = response
              };
            } else if (reader.RecordsAffected >= 0) {
              await logService.AddLog(LocalAppStr.ODBCQueryAffectedBlankRows.ReplacePlaceholders(reader.RecordsAffected), socketGuid);


              return new DatabaseExecuteAcknowledgeData {
                Data = reader.RecordsAffected
              };
            }

            await logService.AddLog(LocalAppStr.ODBCQueryCompletedButHadNoReturnValue, socketGuid);

            return new DatabaseExecuteAcknowledgeData {
              Data = null
            };
          }
        }
    }
    
    // Database event types other than Connect and Execute get a plain acknowledgement.
    return new ServerToClientAcknowledgeData();
  }
  
  /// <summary>
  /// Adds a file handle to a socket's dictionary, creating the per-socket dictionary on first use.
  /// </summary>
  private void addStreamToSocketDictionary(string socketGuid, string streamGuid, FileStream stream) {
    try {
      if (!openFileStreamsBySocket.TryGetValue(socketGuid, out var existingFileStreams)) {
        // If another thread adds the socket's dictionary at the same moment, the update delegate
        // keeps that one, and the lookup below then returns whichever is stored.
        openFileStreamsBySocket.AddOrUpdate(socketGuid, new ConcurrentDictionary<string, FileStreamTuple>(), (_, existingDict) => existingDict);
        existingFileStreams = openFileStreamsBySocket[socketGuid];
      }
      
      var tuple = new FileStreamTuple {
        FileStream = stream,
        StreamReader = stream.CanRead ? new StreamReader(stream) : null
      };
      
      existingFileStreams.AddOrUpdate(streamGuid, tuple, (_, _) => tuple);
    } catch {
      // On any failure the stream is closed and any partial entry is removed before rethrowing, so
      // a failed Open leaves no file locked.
      stream.Close();
      if (openFileStreamsBySocket.TryGetValue(socketGuid, out var existingFileStreams)) {
        existingFileStreams.TryRemove(streamGuid, out _);
      }
      
      throw;
    }
  }
  
  /// <summary>
  /// Throws distinct messages for an unknown socket and for an unknown handle, so callers that use
  /// the result directly never see null.
  /// </summary>
  private FileStreamTuple tryGetFileStreamTupleFromDictionary(string socketGuid, string streamGuid) {
    if (!openFileStreamsBySocket.TryGetValue(socketGuid, out var existingFileStreams)) {
      throw new Exception(LocalAppStr.SocketWithGUIDNotFound.ReplacePlaceholders(socketGuid));
    }
    
    if (!existingFileStreams.TryGetValue(streamGuid, out var fileStreamTuple)) {
      throw new Exception(LocalAppStr.FileWithGUIDNotFound.ReplacePlaceholders(streamGuid));
    }
    
    return fileStreamTuple;
  }
  
  /// <summary>
  /// Closes every handle the socket still owns, then forgets the socket; the idle event is raised
  /// only when this was the last open socket.
  /// </summary>
  private void cleanUpSocket(string socketGuid) {
    if (openFileStreamsBySocket.TryGetValue(socketGuid, out var fileStreams)) {
      foreach (var fileStream in fileStreams) {
        fileStream.Value.FileStream.Close();
        fileStream.Value.StreamReader?.Close();
      }
    }
    
    openFileStreamsBySocket.Remove(socketGuid, out _);
    openSocketTransports.Remove(socketGuid, out _);

    if (!Busy()) {
      OnServerIsIdle(new EventArgs());
    }
  }

  /// <summary>
  /// Pairs a handle's stream with the reader used for its text reads; the reader is null when the
  /// stream was opened only for writing.
  /// </summary>
  public class FileStreamTuple {
    public FileStream FileStream { get; set; }
    public StreamReader StreamReader { get; set; }
  }
}
