/*
 * Tests of the app log that CreateAppLog builds from a request.
 */
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;
using ZALTEREL.Internal.Common.Helpers.WebApplicationHelpers;
using ZALTEREL.Internal.Common.Models.DTOs;

namespace ZALTEREL.Internal.Common.Tests.Helpers;

public class LoggingHelperTests
{
    [Fact]
    public async Task AnAppLogCarriesTheBodyAttachmentsAndMaskedHeaders()
    {
        var file = new ByteArrayContent(new byte[] { 1, 2, 3 });
        file.Headers.ContentType = new("application/octet-stream");
        // The multipart body holds a text field and a three-byte file, which give the form data
        // and the single attachment.
        var content = new MultipartFormDataContent { { new StringContent("v"), "field" }, { file, "file", "report.xlsx" } };
        // The content is written out to a MemoryStream, so the request body is a seekable stream
        // like one ASP.NET Core hands a handler.
        var body = new MemoryStream(await content.ReadAsByteArrayAsync());
        var context = new DefaultHttpContext();
        var request = context.Request;
        (request.Method, request.Path, request.QueryString) = ("POST", "/upload", new QueryString("?a=1"));
        (request.ContentType, request.ContentLength, request.Body) = (content.Headers.ContentType!.ToString(), body.Length, body);
        // All four headers get the same value, so only masking can make their logged values
        // differ.
        foreach (var name in new[] { "Authorization", "cookie", "SystemToken", "X-Other" }) request.Headers[name] = "secret";

        var log = (AppLogCreateDto)await context.CreateAppLog();

        // No response is written, so StatusCode is the DefaultHttpContext default of 200.
        Assert.Equal(("/upload?a=1", "POST", 200), (log.PathAndQuery, log.Method, log.StatusCode));
        Assert.Contains("report.xlsx", log.Body);
        // The body's Position is back at 0 after logging, so the action can still read the request
        // from its start.
        Assert.Equal(0, request.Body.Position);
        var attachment = Assert.Single(log.AttachmentLogs);
        Assert.Equal(("report.xlsx", ".xlsx", 3L, "application/octet-stream"),
            (attachment.FileName, attachment.Extension, attachment.FileSize, attachment.ContentType));
        Assert.Contains("field", log.FormDataString);
        var headers = JObject.Parse(log.HeaderString!);
        // The headers are logged as JSON arrays, and each first value is checked: the three
        // credential headers read "***" and X-Other keeps its value.
        Assert.Equal(new[] { "***", "***", "***", "secret" },
            new[] { "Authorization", "cookie", "SystemToken", "X-Other" }.Select(x => (string)headers[x]![0]!));
    }

    [Fact]
    public async Task AGetRequestsBodyIsNotRead()
    {
        var context = new DefaultHttpContext();
        (context.Request.Method, context.Request.ContentLength, context.Request.Body) = ("GET", 2, new MemoryStream("{}"u8.ToArray()));

        Assert.Null((await context.CreateAppLog()).Body);
    }
}
