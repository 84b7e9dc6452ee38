/*
 * Holds a username, building id, role list and token type taken from a token.
 */
namespace ZALTEREL.Internal.Common.Models;

public class TokenValueDto
{
    public string Username { get; set; } = null!;
    public string BuildingId { get; set; } = null!;
    public List<string> Roles { get; set; } = null!;
    public string TokenType { get; set; } = null!;
}
