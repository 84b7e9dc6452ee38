/*
 * Describes one logged request and its outcome, from path, method, body and headers to status code
 * and error details.
 */
using System.ComponentModel;

namespace ZALTEREL.Internal.Common.Models.DTOs;

public class AppLogDto
{
    public AppLogDto()
    {
        // The status is assumed to be 200 unless it is set otherwise.
        StatusCode = 200;
    }

    public string Code { get; set; } = null!;

    public string? PathAndQuery { get; set; }

    public string Method { get; set; } = null!;

    public string? ContentType { get; set; }

    public string? Body { get; set; }

    [DefaultValue(200)]
    public int StatusCode { get; set; }

    public string? Type { get; set; }

    public string? Message { get; set; }

    public string? StackTrace { get; set; }
    
    public string? HeaderString { get; set; }
    
    public string? FormDataString { get; set; }
}
