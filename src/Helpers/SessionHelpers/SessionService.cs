/*
 * Caches values from two request credentials in the ASP.NET Core session: a bearer token taken
 * from the access cookie or the Authorization header, and an encrypted system token taken from its
 * own header. Each private property maps one session key to a typed value. Strings are stored
 * as-is, bools as "True"/"False", the date in invariant culture and roles as JSON. The public
 * getters first call ReadToken or ReadSystemToken in a non-verifying mode; these parse the
 * credential once, fill the properties and set a read flag so later calls return the cached
 * values. ReadSystemToken with verify on also ties the system token to this request's path, query,
 * method and expiry, and Clear resets every key.
 */
using ZALTEREL.Internal.Common.Consts;
using ZALTEREL.Internal.Common.Exceptions;
using ZALTEREL.Internal.Common.Helpers.TokenHelpers;
using ZALTEREL.Internal.Common.Helpers.ValidateHelpers;
using ZALTEREL.Internal.Common.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.Extensions.Configuration;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using System.Globalization;
using System.Net;

namespace ZALTEREL.Internal.Common.Helpers.SessionHelpers;

public class SessionService : ISessionService
{
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly IConfiguration _configuration;
    public SessionService(IHttpContextAccessor httpContextAccessor, IConfiguration configuration)
    {
        _httpContextAccessor = httpContextAccessor;
        _configuration = configuration;
        // Every construction wipes the whole session, including keys other code set, so values
        // cached earlier are gone and the first getter call parses the credentials again.
        _httpContextAccessor?.HttpContext?.Session.Clear();
    }
    #region SystemSession
    private bool _isReadSystemToken
    {
        // True only when the stored string is non-empty and parses as boolean true; a missing key
        // reads as false, and a stored value other than "True" or "False" makes Convert.ToBoolean
        // throw.
        get => _httpContextAccessor?.HttpContext?.Session?.GetString(BaseConst.SessionName.IsReadSystemToken.ToString()) is var value && !ValidateHelper.IsNullOrEmpty(value) && Convert.ToBoolean(value);
        set => _httpContextAccessor?.HttpContext?.Session?.SetString(BaseConst.SessionName.IsReadSystemToken.ToString(), value.ToString());
    }
    private string? _systemToken
    {
        get => _httpContextAccessor?.HttpContext?.Session?.GetString(BaseConst.SessionName.SystemToken.ToString());
        // Null is stored as an empty string, here and in the other string properties, so after
        // Clear these getters return "" rather than null.
        set => _httpContextAccessor?.HttpContext?.Session?.SetString(BaseConst.SessionName.SystemToken.ToString(), value ?? "");
    }
    private string? _userId
    {
        get => _httpContextAccessor?.HttpContext?.Session.GetString(BaseConst.SessionName.UserId.ToString());
        set => _httpContextAccessor?.HttpContext?.Session.SetString(BaseConst.SessionName.UserId.ToString(), value ?? "");
    }
    private string? _pathAndQuery
    {
        get => _httpContextAccessor?.HttpContext?.Session.GetString(BaseConst.SessionName.PathAndQuery.ToString());
        set => _httpContextAccessor?.HttpContext?.Session.SetString(BaseConst.SessionName.PathAndQuery.ToString(), value ?? "");
    }
    private string? _method
    {
        get => _httpContextAccessor?.HttpContext?.Session.GetString(BaseConst.SessionName.Method.ToString());
        set => _httpContextAccessor?.HttpContext?.Session.SetString(BaseConst.SessionName.Method.ToString(), value ?? "");
    }
    private DateTime? _expireDate
    {
        // Invariant culture is used on both write and read so the round trip does not depend on
        // the server culture; an empty stored string reads back as null.
        get => _httpContextAccessor?.HttpContext?.Session?.GetString(BaseConst.SessionName.ExpireDate.ToString()) is var value && ValidateHelper.IsNullOrEmpty(value) ? null : Convert.ToDateTime(value, CultureInfo.InvariantCulture);
        set => _httpContextAccessor?.HttpContext?.Session?.SetString(BaseConst.SessionName.ExpireDate.ToString(), value == null ? "" : value.Value.ToString(CultureInfo.InvariantCulture));
    }
    #endregion
    private bool _isReadToken
    {
        get => _httpContextAccessor?.HttpContext?.Session?.GetString(BaseConst.SessionName.IsReadToken.ToString()) is var value && !ValidateHelper.IsNullOrEmpty(value) && Convert.ToBoolean(value);
        set => _httpContextAccessor?.HttpContext?.Session?.SetString(BaseConst.SessionName.IsReadToken.ToString(), value.ToString());
    }
    private string? _token
    {
        get => _httpContextAccessor?.HttpContext?.Session?.GetString(BaseConst.SessionName.Token.ToString());
        set => _httpContextAccessor?.HttpContext?.Session?.SetString(BaseConst.SessionName.Token.ToString(), value ?? "");
    }
    private string? _tokenType
    {
        get => _httpContextAccessor?.HttpContext?.Session?.GetString(BaseConst.SessionName.TokenType.ToString());
        set => _httpContextAccessor?.HttpContext?.Session?.SetString(BaseConst.SessionName.TokenType.ToString(), value ?? "");
    }
    private string? _username
    {
        get => _httpContextAccessor?.HttpContext?.Session?.GetString(BaseConst.SessionName.Username.ToString());
        set => _httpContextAccessor?.HttpContext?.Session?.SetString(BaseConst.SessionName.Username.ToString(), value ?? "");
    }
    private List<string> _roles
    {
        // Roles are kept as a JSON array, for example ["admin","user"]; a missing or empty value,
        // including the "" written when null is assigned, reads as a new empty list.
        get => _httpContextAccessor?.HttpContext?.Session?.GetString(BaseConst.SessionName.Roles.ToString()) is string value && !ValidateHelper.IsNullOrEmpty(value) ?
            JsonConvert.DeserializeObject<List<string>>(value) : new List<string>();
        set => _httpContextAccessor?.HttpContext?.Session?.SetString(BaseConst.SessionName.Roles.ToString(), value == null ? "" : JsonConvert.SerializeObject(value));
    }

    #region SessionGetter&Setter
    /// <summary>
    /// Each getter in this region first makes sure the system token has been parsed; with verify
    /// false a missing header leaves the values unset instead of throwing, but a header that fails
    /// to decrypt still throws Forbidden.
    /// </summary>
    public async Task<string?> SystemToken()
    {
        await ReadSystemToken(verify: false);
        return _systemToken;
    }
    public async Task<string?> UserId()
    {
        await ReadSystemToken(verify: false);
        return _userId;
    }
    public async Task<DateTime?> ExpireDate()
    {
        await ReadSystemToken(verify: false);
        return _expireDate;
    }
    public async Task<string?> Method()
    {
        await ReadSystemToken(verify: false);
        return _method;
    }
    public async Task<string?> PathAndQuery()
    {
        await ReadSystemToken(verify: false);
        return _pathAndQuery;
    }
    /// <summary>
    /// Uses the cached token when present; otherwise it takes the access cookie, then the
    /// Authorization header with "Bearer " removed, so "Bearer abc" becomes "abc". A request with
    /// neither yields an empty string, and the lookup repeats on the next call.
    /// </summary>
    public async Task<string?> Token()
    {
        if (ValidateHelper.IsNullOrEmpty(_token))
        {
            _token = _httpContextAccessor.HttpContext.Request.Cookies[BaseConst.CookieName.AccessCookie.ToString()];
            if (ValidateHelper.IsNullOrEmpty(_token)) _token = _httpContextAccessor.HttpContext.Request.Headers.Authorization.ToString().Replace("Bearer ", "");
        }
        return await Task.FromResult(_token);
    }
    /// <summary>
    /// Lifetime checking is off here, so an expired token still yields its type, username and
    /// roles.
    /// </summary>
    public async Task<string?> TokenType()
    {
        await ReadToken(validateLifeTime: false);
        return _tokenType;
    }
    public async Task<string?> Username()
    {
        await ReadToken(validateLifeTime: false);
        return _username;
    }
    public async Task<List<string>?> Roles()
    {
        await ReadToken(validateLifeTime: false);
        return _roles;
    }
    #endregion

    #region SessionMethod
    /// <summary>
    /// Skips work only when the token was already read and lifetime checking is off; a call with
    /// validateLifeTime true always validates again. No token at all returns silently and leaves
    /// the claims unset, while any failure of TokenHelper.ReadToken or a null result becomes 401
    /// with code COMMON_UNAUTHORIZED.
    /// </summary>
    public async Task ReadToken(bool validateLifeTime = true)
    {
        if (_isReadToken && !validateLifeTime) return;
        string? token = await Token();
        if (ValidateHelper.IsNullOrEmpty(token)) return;
        TokenValueDto tokenValue;
        try
        {
            tokenValue = await TokenHelper.ReadToken(_configuration["JwtKey"], _configuration["Issuer"], token, validateLifeTime);
        }
        catch
        {
            throw new AppException(HttpStatusCode.Unauthorized, "COMMON_UNAUTHORIZED");
        }
        if (tokenValue == null) throw new AppException(HttpStatusCode.Unauthorized, "COMMON_UNAUTHORIZED");
        _tokenType = tokenValue.TokenType;
        _username = tokenValue.Username;
        _roles = tokenValue.Roles;
        // The flag is set last, so a throw above leaves it false and the next call retries.
        _isReadToken = true;
    }
    /// <summary>
    /// With verify false, a previously read token is reused and a missing header just returns; with
    /// verify true, the header is always decrypted again, and a missing header, a decryption
    /// failure or a null result each give 403 COMMON_FORBIDDEN.
    /// </summary>
    public async Task ReadSystemToken(bool verify = true)
    {
        if (_isReadSystemToken && !verify) return;
        var systemToken = _httpContextAccessor.HttpContext.Request.Headers[BaseConst.HeaderName.SystemToken.ToString()];
        if (systemToken.IsNullOrEmpty())
        {
            if (verify) throw new AppException(HttpStatusCode.Forbidden, "COMMON_FORBIDDEN");
            return;
        }
        _systemToken = systemToken;
        SystemValueDto systemValue;
        try
        {
            systemValue = await TokenHelper.ReadSystemToken(_configuration["SystemEncryptKey"], _configuration["SystemEncryptIV"], systemToken);
        }
        catch
        {
            throw new AppException(HttpStatusCode.Forbidden, "COMMON_FORBIDDEN");
        }
        if (systemValue == null) throw new AppException(HttpStatusCode.Forbidden, "COMMON_FORBIDDEN");
        // The decrypted values are stored before the check below, so they remain in the session
        // even when that check throws.
        _userId = systemValue.UserId;
        _expireDate = systemValue.ExpireDate;
        _pathAndQuery = systemValue.PathAndQuery;
        _method = systemValue.Method;
        // The token is bound to one request: its path and query must equal this request's encoded
        // path and query exactly, its method must match, and its expiry must be set and not
        // earlier than DateTime.Now, the server's local time.
        if (verify && (_httpContextAccessor.HttpContext.Request.GetEncodedPathAndQuery() != systemValue.PathAndQuery ||
            _httpContextAccessor.HttpContext.Request.Method != systemValue.Method || systemValue.ExpireDate == null || systemValue.ExpireDate < DateTime.Now))
                throw new AppException(HttpStatusCode.Forbidden, "COMMON_FORBIDDEN");
        _isReadSystemToken = true;
    }
    /// <summary>
    /// Resets both read flags so the next getter parses the request again; string keys become ""
    /// and roles read back as an empty list.
    /// </summary>
    public async Task Clear()
    {
        _isReadSystemToken = false;
        _systemToken = null;
        _userId = null;
        _pathAndQuery = null;
        _method = null;
        _expireDate = null;
        _isReadToken = false;
        _token = null;
        _tokenType = null;
        _username = null;
        _roles = null;
        await Task.CompletedTask;
    }
    #endregion
}
