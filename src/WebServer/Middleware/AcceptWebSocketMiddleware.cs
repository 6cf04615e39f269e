/*
 * Answers any request that is not a WebSocket upgrade with status 400 and a message, without
 * calling the rest of the pipeline. Upgrade requests pass through unchanged.
 */
using Microsoft.AspNetCore.Http;

namespace ZalleZo.LocalApp.WebServer.Middleware;

public class AcceptWebSocketMiddleware : IMiddleware
{
    public async Task InvokeAsync(HttpContext context, RequestDelegate next)
    {
        if (!context.WebSockets.IsWebSocketRequest)
        {
            context.Response.StatusCode = StatusCodes.Status400BadRequest;
            await context.Response.WriteAsync(LocalAppStr.RequestMustBeWebSocket);

            return;
        }

        await next(context);
    }
}
