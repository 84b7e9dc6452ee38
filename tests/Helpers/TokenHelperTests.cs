/*
 * Tests of the user JWT and the encrypted system token.
 */
using System.Security.Claims;
using Microsoft.IdentityModel.Tokens;
using ZALTEREL.Internal.Common.Consts;
using ZALTEREL.Internal.Common.Helpers.TokenHelpers;
using ZALTEREL.Internal.Common.Models;

namespace ZALTEREL.Internal.Common.Tests.Helpers;

/// <summary>
/// Signs user tokens with a shared key and issuer and reads them back. A wrong key, a wrong issuer
/// or a past expiry each raise a SecurityTokenException, unless lifetime checking is turned off. A
/// separate round trip encrypts a system value with a key and IV and decrypts it again.
/// </summary>
public class TokenHelperTests
{
    private const string JwtKey = "a-jwt-signing-key-of-at-least-32-bytes";
    private const string Issuer = "identity";

    /// <summary>
    /// Builds a token with four claims named after the claim enum. The key and issuer default to
    /// the valid pair and are overridden only to produce refusals.
    /// </summary>
    private static Task<string> Token(DateTime expiry, string key = JwtKey, string issuer = Issuer) =>
        TokenHelper.CreateToken(key, issuer, expiry, new List<Claim>
        {
            new(BaseConst.TokenClaim.Type.ToString(), "access"),
            new(BaseConst.TokenClaim.Username.ToString(), "alice"),
            new(BaseConst.TokenClaim.BuildingId.ToString(), "b1"),
            new(BaseConst.TokenClaim.Role.ToString(), "admin editor")
        });

    [Fact]
    public async Task AUserTokenReadsBackItsClaims()
    {
        var value = await TokenHelper.ReadToken(JwtKey, Issuer, await Token(DateTime.Now.AddMinutes(5)));

        Assert.Equal("access", value.TokenType);
        Assert.Equal("alice", value.Username);
        Assert.Equal("b1", value.BuildingId);
        // The single space-separated role claim "admin editor" comes back split into two roles.
        Assert.Equal(new[] { "admin", "editor" }, value.Roles);
    }

    [Fact]
    public async Task ABadSignatureIssuerOrExpiryIsRefused()
    {
        var valid = DateTime.Now.AddMinutes(5);
        await Assert.ThrowsAnyAsync<SecurityTokenException>(async () =>
            await TokenHelper.ReadToken(JwtKey, Issuer, await Token(valid, "another-key-that-is-long-enough-too!")));
        await Assert.ThrowsAnyAsync<SecurityTokenException>(async () =>
            await TokenHelper.ReadToken(JwtKey, Issuer, await Token(valid, issuer: "someone-else")));

        // The token is only one second past expiry and is still expected to fail, so ReadToken's
        // lifetime check must not allow a clock skew of minutes.
        var expired = await Token(DateTime.Now.AddSeconds(-1));
        await Assert.ThrowsAnyAsync<SecurityTokenException>(() => TokenHelper.ReadToken(JwtKey, Issuer, expired));
        // With lifetime validation off, the same expired token still yields its claims, so the
        // earlier refusal came from expiry alone.
        Assert.Equal("alice", (await TokenHelper.ReadToken(JwtKey, Issuer, expired, validateLifetime: false)).Username);
    }

    [Fact]
    public async Task ASystemTokenRoundTripsItsValue()
    {
        const string key = "0123456789abcdef0123456789abcdef", iv = "abcdef0123456789";
        // The expiry has no fractional seconds, so the exact equality below does not depend on
        // sub-second precision surviving the token.
        var expiry = new DateTime(2030, 1, 2, 3, 4, 5);
        var token = await TokenHelper.CreateSystemToken(key, iv, new SystemValueDto
        {
            UserId = "u1", ExpireDate = expiry, Method = "GET", PathAndQuery = "/api/items?x=1"
        });

        var value = await TokenHelper.ReadSystemToken(key, iv, token);

        Assert.Equal(("u1", expiry, "GET", "/api/items?x=1"), (value.UserId, value.ExpireDate!.Value, value.Method, value.PathAndQuery));
    }
}
