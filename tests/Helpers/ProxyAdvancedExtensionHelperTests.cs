/*
 * Tests of building outgoing requests (JSON, multipart and query-string bodies, bearer and
 * headers) and of reading the caller's IP address.
 */
using System.Net;
using Microsoft.AspNetCore.Http;
using ZALTEREL.Internal.Common.Helpers.ProxyAdvancedExtensionHelpers;
using ZALTEREL.Internal.Common.Models.DTOs;

namespace ZALTEREL.Internal.Common.Tests.Helpers;

public class ProxyAdvancedExtensionHelperTests
{
    /// <summary>
    /// Upload has one property for each shape a multipart body must handle: a plain value, a list
    /// of numbers, an object, a list of objects, one file, a list of files and a null.
    /// </summary>
    public class Upload
    {
        public string Title { get; set; } = null!;
        public List<int> Ids { get; set; } = null!;
        public EndpointScopeDto Scope { get; set; } = null!;
        public List<EndpointScopeDto> Scopes { get; set; } = null!;
        public IFormFile File { get; set; } = null!;
        public List<IFormFile> Files { get; set; } = null!;
        public string? Missing { get; set; }
    }

    /// <summary>
    /// Query has a value with a space, a list with an empty entry, a date, an object and a null.
    /// 856 shows how each of them lands in the query string.
    /// </summary>
    public class Query
    {
        public string Name { get; set; } = null!;
        public List<string> Tags { get; set; } = null!;
        public DateTime From { get; set; }
        public EndpointScopeDto Scope { get; set; } = null!;
        public string? Missing { get; set; }
    }

    /// <summary>
    /// Wraps the UTF-8 bytes of the text as an uploaded file. Every text passed is ASCII, so
    /// text.Length equals the byte count.
    /// </summary>
    private static IFormFile File(string name, string text) =>
        new FormFile(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(text)), 0, text.Length, "f", name);

    [Fact]
    public async Task AJsonBodyAndHeaders()
    {
        var headers = new HeaderDictionary { { "X-Trace", "t1" } };
        // With application/json the object becomes a JSON body, and the given header dictionary is
        // copied onto the message.
        var message = await HttpMethod.Post.CreateHttpRequestMessage("http://127.0.0.1/items", new { Name = "a" }, "application/json", headers);
        // AddBearer returns the message, so it can be reassigned as here or chained.
        message = await message.AddBearer("tok");

        Assert.Equal(HttpMethod.Post, message.Method);
        // The JSON is compact and keeps the property names as declared.
        Assert.Equal("{\"Name\":\"a\"}", await message.Content!.ReadAsStringAsync());
        Assert.Equal("application/json", message.Content.Headers.ContentType!.ToString());
        Assert.Equal("Bearer tok", message.Headers.Authorization!.ToString());
        Assert.Equal("t1", message.Headers.GetValues("X-Trace").Single());
        // A token made only of whitespace adds no Authorization header.
        Assert.Null((await new HttpRequestMessage().AddBearer("  ")).Headers.Authorization);
    }

    [Fact]
    public async Task AMultipartBodyCarriesFilesListsAndObjects()
    {
        var data = new Upload
        {
            Title = "t", Ids = new() { 1, 2 }, Scope = new() { Method = "GET", Route = "/a" },
            Scopes = new() { new() { Method = "PUT", Route = "/b" } },
            File = File("one.txt", "first"), Files = new() { File("two.txt", "second"), File("three.txt", "third") }
        };

        var message = await HttpMethod.Post.CreateHttpRequestMessage("http://127.0.0.1/up", data, "multipart/form-data");

        var parts = ((MultipartFormDataContent)message.Content!).ToList();
        // The parts are grouped by the Content-Disposition name with its quotes trimmed, because
        // one name can carry several parts.
        var byName = parts.ToLookup(p => p.Headers.ContentDisposition!.Name!.Trim('"'));
        Assert.Equal("t", await byName["Title"].Single().ReadAsStringAsync());
        // A list of numbers becomes one part per item under the same name, in list order.
        Assert.Equal(new[] { "1", "2" }, await Task.WhenAll(byName["Ids"].Select(p => p.ReadAsStringAsync())));
        Assert.Equal("{\"Method\":\"GET\",\"Route\":\"/a\"}", await byName["Scope"].Single().ReadAsStringAsync());
        // The one-item Scopes list gives a part holding that item's JSON object, not a JSON array.
        Assert.Equal("{\"Method\":\"PUT\",\"Route\":\"/b\"}", await byName["Scopes"].Single().ReadAsStringAsync());
        Assert.Equal("first", await byName["File"].Single().ReadAsStringAsync());
        // A file part keeps both the file's content and its original file name.
        Assert.Equal("one.txt", byName["File"].Single().Headers.ContentDisposition!.FileName!.Trim('"'));
        Assert.Equal(new[] { "second", "third" }, await Task.WhenAll(byName["Files"].Select(p => p.ReadAsStringAsync())));
        // A null property adds no part at all.
        Assert.Empty(byName["Missing"]);
    }

    [Fact]
    public async Task OtherBodiesAndGetsBecomeAQueryString()
    {
        var data = new Query { Name = "a b", Tags = new() { "x", "", "y" }, From = new DateTime(2026, 1, 2, 3, 4, 5), Scope = new() };

        // A GET puts its data into the query string even with a null content type, and it gets no
        // body.
        var get = await HttpMethod.Get.CreateHttpRequestMessage("http://127.0.0.1/items", data, null!);
        // POST with text/plain also moves the data into the query string.
        var post = await HttpMethod.Post.CreateHttpRequestMessage("http://127.0.0.1/items", data, "text/plain");
        // PATCH with application/json gets neither a query string nor a body.
        var patch = await HttpMethod.Patch.CreateHttpRequestMessage("http://127.0.0.1/items", data, "application/json");

        // Name "a b" becomes a%20b. Tags lists "x" and "y" under repeated keys and drops the empty
        // entry. From is written as 2026-01-02T03:04:05 with each colon escaped as %3A. Scope and
        // the null Missing add nothing.
        const string query = "?Name=a%20b&Tags=x&Tags=y&From=2026-01-02T03%3A04%3A05";
        Assert.Equal("/items" + query, get.RequestUri!.PathAndQuery);
        Assert.Null(get.Content);
        Assert.Equal("/items" + query, post.RequestUri!.PathAndQuery);
        Assert.Equal("/items", patch.RequestUri!.PathAndQuery);
        Assert.Null(patch.Content);

        // Null data gives neither a query string nor a body, for both multipart and text/plain.
        foreach (var contentType in new[] { "multipart/form-data", "text/plain" })
        {
            var empty = await HttpMethod.Post.CreateHttpRequestMessage("http://127.0.0.1/items", null!, contentType);
            Assert.Equal(("/items", null), (empty.RequestUri!.PathAndQuery, empty.Content));
        }
    }

    [Fact]
    public async Task TheIpAddressComesFromXForwardedForOrTheConnection()
    {
        var context = new DefaultHttpContext();
        context.Connection.RemoteIpAddress = IPAddress.Parse("127.0.0.2");
        Assert.Equal("127.0.0.2", await ProxyAdvancedExtensionHelper.GetIpAddress(context));

        // When X-Forwarded-For is present, it is used before the connection address and returned
        // whole, including the proxy list after the comma.
        context.Request.Headers["X-Forwarded-For"] = "10.1.2.3, 127.0.0.2";
        Assert.Equal("10.1.2.3, 127.0.0.2", await ProxyAdvancedExtensionHelper.GetIpAddress(context));

        // The value "Unknown" is not used as an address, so the result falls back to the
        // connection's remote IP.
        context.Request.Headers["X-Forwarded-For"] = "Unknown";
        Assert.Equal("127.0.0.2", await ProxyAdvancedExtensionHelper.GetIpAddress(context));
    }
}
