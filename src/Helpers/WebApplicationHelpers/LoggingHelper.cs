/*
 * Sets up Serilog as the only logging provider and builds a log record that describes an HTTP
 * request. AddEnviromentSerilog reads sink settings from configuration and adds a console sink
 * only in Development. CreateAppLog copies the path, method and content type, reads the body of
 * methods that may carry one, lists the uploaded files of multipart forms, and serializes the
 * headers with credential values masked.
 */
using ZALTEREL.Internal.Common.Consts;
using ZALTEREL.Internal.Common.Models;
using ZALTEREL.Internal.Common.Models.DTOs;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json;
using Serilog;

namespace ZALTEREL.Internal.Common.Helpers.WebApplicationHelpers;

public static class LoggingHelper
{
    /// <summary>
    /// Header values in this set are replaced by "***" in the logged JSON; the comparer ignores
    /// case, so "authorization" is masked too.
    /// </summary>
    private static readonly HashSet<string> SensitiveHeaders = new(StringComparer.OrdinalIgnoreCase)
    {
        "Authorization",
        "Cookie",
        BaseConst.HeaderName.SystemToken.ToString()
    };

    public static ILoggingBuilder AddEnviromentSerilog(this WebApplicationBuilder builder)
    {
        var logging = new LoggerConfiguration()
        .ReadFrom.Configuration(builder.Configuration)
        .Enrich.FromLogContext();
        if (builder.Environment.IsDevelopment()) logging.WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}");
        var logger = logging.CreateLogger();
        // Removing the default providers before adding Serilog sends all log output through the
        // configured logger alone.
        builder.Logging.ClearProviders();
        builder.Logging.AddSerilog(logger);
        return builder.Logging;
    }
    public static async Task<AppLogDto> CreateAppLog(this HttpContext context)
    {
        var request = context.Request;
        AppLogCreateDto errorLog = new()
        {
            PathAndQuery = request.GetEncodedPathAndQuery(),
            Method = request.Method,
            ContentType = request.ContentType
        };
        // Bodies are read only for methods other than GET, HEAD, DELETE and TRACE, and only when
        // ContentLength is known and positive, so a body sent without a length is not logged.
        if (!(HttpMethods.IsGet(request.Method) || HttpMethods.IsHead(request.Method) || HttpMethods.IsDelete(request.Method) || HttpMethods.IsTrace(request.Method)))
        {
            if (request.Body != null && request.ContentLength > 0)
            {
                // Buffering makes the body seekable; rewinding to 0 after reading lets the form
                // reader below and later model binding read it again.
                request.EnableBuffering();
                errorLog.Body = await new StreamReader(context.Request.Body).ReadToEndAsync();
                context.Request.Body.Position = 0;
            }
            // For multipart requests, each non-empty file is logged by name, type, size and
            // extension, not by content, and the whole form is serialized as JSON.
            if (request.ContentType != null && request.ContentType.StartsWith("multipart/form-data", StringComparison.OrdinalIgnoreCase) && request.Form.Count > 0)
            {
                foreach (var file in request.Form.Files)
                {
                    if (file.Length > 0)
                    {
                        AttachmentLogCreateDto attachmentRequest = new()
                        {
                            FileName = file.FileName,
                            ContentType = file.ContentType,
                            FileSize = file.Length,
                            Extension = Path.GetExtension(file.FileName),
                        };
                        errorLog.AttachmentLogs.Add(attachmentRequest);
                    }
                }
                errorLog.FormDataString = JsonConvert.SerializeObject(request.Form);
            }
        }
        errorLog.HeaderString = JsonConvert.SerializeObject(request.Headers.ToDictionary(h => h.Key, h => SensitiveHeaders.Contains(h.Key) ? new StringValues("***") : h.Value));
        return errorLog;
    }
}
