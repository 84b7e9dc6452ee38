/*
 * Issues and reads two kinds of token. The first is an HMAC-SHA256-signed JWT carrying login
 * claims. The second is a service-to-service token: a SystemValueDto serialized to JSON and passed
 * through EncryptHelper with a caller-supplied key and IV. Each reader must get the same secret,
 * issuer, key or IV its writer used. All work runs synchronously inside Task-returning methods.
 */
using ZALTEREL.Internal.Common.Consts;
using ZALTEREL.Internal.Common.Helpers.EncryptHelpers;
using ZALTEREL.Internal.Common.Models;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;

namespace ZALTEREL.Internal.Common.Helpers.TokenHelpers
{
    public static class TokenHelper
    {
        public static async Task<string> CreateToken(string jwtKey, string issuer, DateTime expiryDateTime, List<Claim> claims)
        {
            // The secret's UTF-8 bytes are the HMAC key, so ReadToken must be given the identical
            // string.
            var symmetricSecurityKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(jwtKey));
            var creds = new SigningCredentials(symmetricSecurityKey, SecurityAlgorithms.HmacSha256);
            // No audience is set, which matches ReadToken skipping audience validation.
            var jwtToken = new JwtSecurityToken(issuer, claims: claims, expires: expiryDateTime, signingCredentials: creds);
            string token = new JwtSecurityTokenHandler().WriteToken(jwtToken);

            return await Task.FromResult(token);
        }

        public static async Task<string> CreateSystemToken(string encryptKey, string encryptIV, SystemValueDto systemValueDto)
        {
            var systemValueString = JsonConvert.SerializeObject(systemValueDto);
            return await EncryptHelper.EncryptText(encryptKey, encryptIV, systemValueString);
        }

        public static async Task<SystemValueDto> ReadSystemToken(string encryptKey, string encryptIV, string systemToken)
        {
            var systemValueDecrypted = await EncryptHelper.DecryptText(encryptKey, encryptIV, systemToken);
            // Reverses CreateSystemToken: it decrypts with the same key and IV, then deserializes
            // the JSON back into the DTO.
            return JsonConvert.DeserializeObject<SystemValueDto>(systemValueDecrypted);
        }

        public static async Task<TokenValueDto> ReadToken(string jwtKey, string issuer, string token, bool validateLifetime = true)
        {
            var tokenHandler = new JwtSecurityTokenHandler();
            var symmetricSecurityKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(jwtKey));
            // Checks the signature and issuer, and the lifetime only when validateLifetime is
            // true. With zero clock skew, a token is refused as soon as its expiry passes, instead
            // of after the library's default five-minute grace.
            var tokenValidationResult = await tokenHandler.ValidateTokenAsync(token, new TokenValidationParameters
            {
                ValidateIssuerSigningKey = true,
                IssuerSigningKey = symmetricSecurityKey,
                ValidateIssuer = true,
                ValidateLifetime = validateLifetime,
                ValidateAudience = false,
                ValidIssuer = issuer,
                ClockSkew = TimeSpan.Zero
            });
            if (!tokenValidationResult.IsValid) throw tokenValidationResult.Exception;
            var jwtToken = (JwtSecurityToken)tokenValidationResult.SecurityToken;
            // Each field takes the first claim whose type equals the BaseConst.TokenClaim name, or
            // null if there is none. The role claim holds space-separated roles, so "admin editor"
            // becomes ["admin", "editor"].
            var tokenValueDto = new TokenValueDto()
            {
                TokenType = jwtToken.Claims.FirstOrDefault(x => x.Type == BaseConst.TokenClaim.Type.ToString())?.Value,
                Username = jwtToken.Claims.FirstOrDefault(x => x.Type == BaseConst.TokenClaim.Username.ToString())?.Value,
                BuildingId = jwtToken.Claims.FirstOrDefault(x => x.Type == BaseConst.TokenClaim.BuildingId.ToString())?.Value,
                Roles = jwtToken.Claims.FirstOrDefault(x => x.Type == BaseConst.TokenClaim.Role.ToString())?.Value.Split(" ").ToList(),
            };

            return tokenValueDto;
        }
    }
}
