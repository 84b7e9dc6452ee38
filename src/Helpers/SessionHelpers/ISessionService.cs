/*
 * Reads the per-request session: the system token's user, expiry, method and path, and the user
 * token's type, username and roles.
 */
namespace ZALTEREL.Internal.Common.Helpers.SessionHelpers;

public interface ISessionService
{
    Task<string?> SystemToken();
    Task<string?> UserId();
    Task<DateTime?> ExpireDate();
    Task<string?> Method();
    Task<string?> PathAndQuery();
    Task<string?> Token();
    Task<string?> TokenType();
    Task<string?> Username();
    Task<List<string>?> Roles();
    Task ReadToken(bool validateLifeTime = true);
    Task ReadSystemToken(bool verify = true);
    Task Clear();
}
