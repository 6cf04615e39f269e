/*
 * Checks the app's WebSocket endpoint at /connect. A token for the signed-in company opens a
 * socket that acknowledges a messageType 0 request, while other tokens or none get 401. A plain
 * HTTP request gets 400 with a message, and the Backdoor query accepts only a support token.
 */
using System.Net;
using System.Net.WebSockets;
using Avalonia.Headless.XUnit;

namespace ZalleZo.LocalApp.Tests;

public class SocketTests : TestApp.ServerTest
{
    private static async Task assertCanaryAnswered(ClientWebSocket socket)
    {
        TestApp.AssertAcknowledged(await TestApp.Request(socket, """{"messageType":0,"guid":"canary-1"}"""), "canary-1");
    }

    private static async Task<HttpStatusCode> refusedStatus(int port, string query)
    {
        var error = await Assert.ThrowsAsync<WebSocketException>(() => TestApp.Connect(port, query));
        // The status is read as the first three-digit run in the exception's message; for example,
        // a message holding 401 gives HttpStatusCode.Unauthorized.
        return (HttpStatusCode)int.Parse(System.Text.RegularExpressions.Regex.Match(error.Message, @"\d{3}").Value);
    }

    [AvaloniaFact]
    public async Task Connect_WithCompanyToken_AnswersCanary()
    {
        await TestApp.SignIn(5401);
        using var socket = await TestApp.Connect(5401, "Authorization=" + await TestApp.Token("issuers/ACME0001"));
        await assertCanaryAnswered(socket);
    }

    [AvaloniaFact]
    public async Task Connect_WithoutValidTokenOrAsPlainRequest_IsRefused()
    {
        await TestApp.SignIn(5402);
        Assert.Equal(HttpStatusCode.Unauthorized, await refusedStatus(5402, ""));
        // A valid token issued for GLOBEX02 is still refused while the server is signed in as
        // ACME0001.
        Assert.Equal(HttpStatusCode.Unauthorized, await refusedStatus(5402, "Authorization=" + await TestApp.Token("issuers/GLOBEX02")));

        using var client = new HttpClient();
        // This is the same URL with a valid token, but sent without the WebSocket upgrade.
        var response = await client.GetAsync($"http://localhost:5402/connect?Authorization={await TestApp.Token("issuers/ACME0001")}");
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Equal(LocalAppStr.RequestMustBeWebSocket, await response.Content.ReadAsStringAsync());
    }

    [AvaloniaFact]
    public async Task Backdoor_TakesSupportTokenOnly()
    {
        await TestApp.SignIn(5403);
        using var socket = await TestApp.Connect(5403, "Backdoor&Authorization=" + await TestApp.Token("support"));
        await assertCanaryAnswered(socket);
        Assert.Equal(HttpStatusCode.Unauthorized, await refusedStatus(5403, "Backdoor&Authorization=" + await TestApp.Token("issuers/ACME0001")));
    }
}
