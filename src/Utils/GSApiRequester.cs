/*
 * Fetches the text of a stored database query from the remote API. It first asks the client on the
 * given socket for API credentials through the server, then adds the returned headers to a new
 * HttpClient. The URL is built from the customer's URL prefix and the call is logged. The method
 * returns the "query" field of the JSON reply. A 404 becomes a not-found error naming the query
 * id, and other HTTP failures are logged and rethrown.
 */
using ZalleZo.LocalApp.Models;
using ZalleZo.LocalApp.Models.ServerToClient;
using ZalleZo.LocalApp.Services;
using System.Net;
using System.Net.Http.Json;
using ZalleZo.LocalApp.Models.ClientToServer;
using ZalleZo.LocalApp.WebServer;

namespace ZalleZo.LocalApp.Utils;

public class GSApiRequester
{
    private readonly ICustomerAuthService customerAuthService;      
    private readonly ILocalSettingsService localSettingsService;    
    private readonly ILogService logService;                       
    private readonly Server server;     

    public GSApiRequester(
        ICustomerAuthService customerAuthService,      
        ILocalSettingsService localSettingsService,    
        ILogService logService,                       
        Server server
    )
    {
        this.customerAuthService = customerAuthService;      
        this.localSettingsService = localSettingsService;      
        this.logService = logService;                         
        this.server = server;   
    }

    public async Task<string> GetDatabaseQuery(long queryId, string socketGuid)
    {
        // This is a round trip over the WebSocket named by socketGuid. It must finish before the
        // HTTP call, because its headers go on every request below.
        ApiCredentialsAcknowledgeData credentials = await server.SendRequest<ApiCredentialsAcknowledgeData>(
            socketGuid,
            new ApiCredentialsRequestData()
        );

        // Replies come compressed in the encodings that Accept-Encoding offers below.
        using HttpClient httpClient = new HttpClient(new HttpClientHandler { AutomaticDecompression = DecompressionMethods.All });

        httpClient.DefaultRequestHeaders.Add("User-Agent","TELSALIA Local App");
        httpClient.DefaultRequestHeaders.Add("Content", "application/json");
        httpClient.DefaultRequestHeaders.Add("Accept", "*/*");
        httpClient.DefaultRequestHeaders.Add("Accept-Encoding", "gzip, deflate, br");

        // The credential headers are added after the fixed ones, on the same default header
        // collection.
        foreach (KeyValuePair<string, string> kvp in credentials.Data.Headers)
        {
            httpClient.DefaultRequestHeaders.Add(kvp.Key, kvp.Value);
        } 

        var url = $"{customerAuthService.CustomerAuthDocument.UrlPrefix}setup/v1/databaseQuery/{queryId}";

        if (localSettingsService.LocalSettings.Environment == GSEnvironment.Local)
        {
            // In the Local environment, every occurrence of "44327" anywhere in the URL is
            // replaced, not only the port.
            url = url.Replace("44327", "44328");
        }

        await logService.AddLog(StringUtils.ReplacePlaceholders(
            LocalAppStr.MakingGSApiCall,
            url
        ), socketGuid);
        
        try
        {
            // Deserializing into Dictionary<string, object> leaves each value as a JsonElement.
            var response = await httpClient.GetFromJsonAsync<Dictionary<string, object>>(url);

            // The reply must be a JSON object with a "query" key, or the call fails with
            // APIRequestFailed.
            if (!response!.TryGetValue("query", out var query))
            {
                throw new Exception(LocalAppStr.APIRequestFailed);
            }

            // For a JSON string, JsonElement.ToString returns the unquoted text. For other kinds
            // it returns their raw JSON.
            return query.ToString()!;
        }
        catch (HttpRequestException ex)
        {
            await logService.AddLog(StringUtils.ReplacePlaceholders(
                    LocalAppStr.ExceptionBlank,
                    ex.Message
                ),
                socketGuid
            );

            // Only a 404 is turned into the query-specific message. Every other status is rethrown
            // unchanged after logging.
            if (ex.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                throw new Exception(StringUtils.ReplacePlaceholders(LocalAppStr.LocalQueryNotFound, queryId));
            }

            throw;
        }
    }
}
