/*
 * A stand-in for the identity service and the logging service, which are other programs. It takes
 * the start-up sync (MicroserviceInfoDto) at the IdentityPathEndpointSyncAuto path and app logs
 * (AppLogCreateDto) at the AppLogPath, keeps what it received in memory, prints each to the
 * console and answers 200. GET /received lists what it has kept.
 */
using System.Collections.Concurrent;
using Newtonsoft.Json;
using ZALTEREL.Internal.Common.Models.DTOs;

var app = WebApplication.CreateBuilder(args).Build();
var received = new ConcurrentQueue<object>();

IResult Keep(string kind, object payload)
{
    received.Enqueue(new { kind, payload });
    Console.WriteLine($"{kind}: {JsonConvert.SerializeObject(payload)}");
    return Results.Ok();
}

app.MapPost(app.Configuration["IdentityPathEndpointSyncAuto"] ?? "/api/microservices/sync",
    (MicroserviceInfoDto info) => Keep("sync", info));
app.MapPost(app.Configuration["AppLogPath"] ?? "/api/app-logs",
    (AppLogCreateDto log) => Keep("app-log", log));
app.MapGet("/received", () => received);

app.Run();
