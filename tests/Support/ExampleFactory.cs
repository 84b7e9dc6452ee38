/*
 * Runs the example service as its Program wires it, on the test database of the local PostgreSQL
 * (scripts/start-postgres.sh), with the identity and logging services and one more cached endpoint
 * ("Peer") pointed at a Peer on loopback, and with the test-only TestController added.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using ZALTEREL.Internal.Common.Helpers.MicroserviceHelpers;
using ZALTEREL.Internal.Common.Models;

namespace ZALTEREL.Internal.Common.Tests.Support;

public class ExampleFactory : WebApplicationFactory<Program>
{
    public const string Urls = "http://127.0.0.1:5080;http://127.0.0.1:5081";

    public ExampleFactory()
    {
        Environment.SetEnvironmentVariable("ASPNETCORE_URLS", Urls);
    }

    public Dictionary<string, string> Settings { get; init; } = new();

    public Peer Peer { get; } = new();

    public IConfiguration Configuration => Services.GetRequiredService<IConfiguration>();

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("ConnectionStrings:Default", "Host=127.0.0.1;Port=55432;Database=example_tests;Username=postgres");
        builder.UseSetting("IdentityApplicationUrl", Peer.Url);
        builder.UseSetting("Endpoints:0:Route", Peer.Url + "/api/app-logs");
        builder.UseSetting("Endpoints:1:Key", "Peer");
        builder.UseSetting("Endpoints:1:Method", "POST");
        builder.UseSetting("Endpoints:1:Route", Peer.Url + "/peer");
        foreach (var (key, value) in Settings) builder.UseSetting(key, value);
        builder.ConfigureServices(services => services.AddControllers().AddApplicationPart(typeof(ExampleFactory).Assembly));
    }

    /// <summary>
    /// Sends a request to the example carrying a system token for it, made as another service's
    /// MicroserviceHelper makes one, unless systemToken is given (empty sends none).
    /// </summary>
    public async Task<(HttpResponseMessage Response, JObject? Body)> Send(HttpMethod method, string path,
        HttpContent? content = null, string? userId = null, string? bearer = null, string? systemToken = null)
    {
        var client = CreateClient();
        var request = new HttpRequestMessage(method, new Uri(client.BaseAddress!, path)) { Content = content };
        if (bearer != null) request.Headers.Authorization = new("Bearer", bearer);
        if (systemToken == null)
            request = await MicroserviceHelper.AddSystemToken(request, new SystemValueDto { UserId = userId },
                Configuration["SystemEncryptKey"]!, Configuration["SystemEncryptIV"]!, 5);
        else if (systemToken != "")
            request.Headers.Add("SystemToken", systemToken);
        var response = await client.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        return (response, text.StartsWith('{') ? JObject.Parse(text) : null);
    }

    public override async ValueTask DisposeAsync()
    {
        await base.DisposeAsync();
        await Peer.DisposeAsync();
    }
}

[CollectionDefinition(nameof(ExampleCollection))]
public class ExampleCollection : ICollectionFixture<ExampleFactory>
{
}
