/*
 * Base response with a numeric code, which starts at 200, plus an optional message code and text.
 */
using System.ComponentModel;

namespace ZALTEREL.Internal.Common.Models.DTOs;

public class ResponseDto
{
    public ResponseDto()
    {
        Code = 200;
    }

    [DefaultValue(200)] public int Code { get; set; }

    public string? MessageCode { get; set; }

    public string? Message { get; set; }
}
