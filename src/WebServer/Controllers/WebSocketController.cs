/*
 * Exposes /connect to authorized callers. It hands the HTTP context to the web server's Server,
 * which takes over the WebSocket, and it gets the service from the global provider in its
 * constructor.
 */
using ZalleZo.LocalApp.Models;
using ZalleZo.LocalApp.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;

namespace ZalleZo.LocalApp.WebServer.Controllers;

[Route("/")]
[ApiController]
public class WebSocketController : Controller
{
    private readonly IWebServerService webServerService;

    public WebSocketController()
    {
         webServerService = GlobalState.ServiceProvider.GetRequiredService<IWebServerService>();
    }

    [Route("/connect")]
    [Authorize]
    public async Task Connect()
    {
        await webServerService.Server.StartWebSocketRequest(HttpContext);
    }
}
