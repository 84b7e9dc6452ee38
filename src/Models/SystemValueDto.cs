/*
 * Carries a user id, an expiry time and the HTTP method and path of a request.
 */
namespace ZALTEREL.Internal.Common.Models;

public class SystemValueDto
{
    public string? UserId { get; set; }
    public DateTime? ExpireDate { get; set; }
    public string? Method { get; set; }
    public string? PathAndQuery { get; set; }
}
