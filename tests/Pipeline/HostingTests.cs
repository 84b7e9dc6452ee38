/*
 * Tests of the Swagger document and of Serilog as the example's settings turn them on.
 */
using System.Net;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using Serilog.Extensions.Logging;
using ZALTEREL.Internal.Common.Tests.Support;

namespace ZALTEREL.Internal.Common.Tests.Pipeline;

/// <summary>
/// Fetches the Swagger document from the shared example host and checks its security scheme,
/// summaries from comments, enum names and examples. Separate hosts with overridden settings show
/// that Swagger and the token check can be switched off. They also show that Serilog is then the
/// only logger provider, writing console lines filtered by per-category level.
/// </summary>
[Collection(nameof(ExampleCollection))]
public class HostingTests
{
    private readonly ExampleFactory _factory;

    public HostingTests(ExampleFactory factory)
    {
        _factory = factory;
    }

    [Fact]
    public async Task TheSwaggerDocumentHasTheSchemeCommentsEnumAndExamples()
    {
        var document = JObject.Parse(await _factory.CreateClient().GetStringAsync("/swagger/v1/swagger.json"));

        Assert.Equal("Authorization", document["components"]!["securitySchemes"]!["Bearer"]!["name"]);
        // The document-wide security requirement names only the Bearer scheme.
        Assert.Equal("Bearer", document["security"]![0]!.Value<JObject>()!.Properties().Single().Name);
        var list = document["paths"]!["/api/products"]!["get"]!;
        Assert.Equal("Lists products one page at a time.", list["summary"]);
        var parameters = list["parameters"]!.ToDictionary(x => (string)x["name"]!);
        // The sort-order enum is listed by its names, not its numbers.
        Assert.Equal(new[] { "ascend", "descend" }, parameters["SortOrder"]["schema"]!["enum"]!.Values<string>());
        Assert.Equal("10", parameters["MinPrice"]["examples"]!["ten"]!["value"]);
        Assert.Equal("Only products at this price or above.", parameters["MinPrice"]["description"]);
    }

    [Fact]
    public async Task WithTheSettingsOffThereIsNoDocumentAndNoTokenCheck()
    {
        // This is a separate host with its own settings, disposed at the end so the shared fixture
        // is not affected.
        await using var factory = new ExampleFactory
        {
            Settings = { ["UseSwagger"] = "false", ["UseSessionAuthentication"] = "false" }
        };
        var client = factory.CreateClient();

        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/swagger/v1/swagger.json")).StatusCode);
        // Without session authentication, the products list answers even though no token is sent.
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/api/products")).StatusCode);
    }

    [Fact]
    public async Task LoggingGoesThroughSerilogToTheConsoleAsConfigured()
    {
        var console = Console.Out;
        var output = new StringWriter();
        // Console output is captured before the host is built so that its console sink writes into
        // this buffer. The original writer is restored in finally even if building the host fails.
        Console.SetOut(output);
        try
        {
            // The override puts category "Quiet" at Warning, so its information line is dropped
            // while "Loud" still logs information.
            await using var factory = new ExampleFactory { Settings = { ["Serilog:MinimumLevel:Override:Quiet"] = "Warning" } };
            Assert.IsType<SerilogLoggerProvider>(Assert.Single(factory.Services.GetServices<ILoggerProvider>()));
            var loggers = factory.Services.GetRequiredService<ILoggerFactory>();

            loggers.CreateLogger("Loud").LogInformation("loud information");
            loggers.CreateLogger("Quiet").LogInformation("quiet information");
            loggers.CreateLogger("Quiet").LogWarning("quiet warning");
        }
        finally
        {
            Console.SetOut(console);
        }

        // Each line carries an hh:mm:ss time and a three-letter level.
        Assert.Matches(@"\[\d\d:\d\d:\d\d INF\] loud information", output.ToString());
        Assert.DoesNotContain("quiet information", output.ToString());
        Assert.Contains("WRN] quiet warning", output.ToString());
    }
}
