/*
 * Shared enums; their member names serve as header, cookie, claim and session keys.
 */
namespace ZALTEREL.Internal.Common.Consts;

public static class BaseConst
{
    public enum CryptoTransformType
    {
        Encrypt,
        Decrypt
    }

    public enum ExcelStyle
    {
        XLSX,
        XLS,
        Unknown
    }

    /// <summary>
    /// The names are lower-case because ProductsController parses the client's SortOrder string
    /// into this enum by name. ascend is member 0, so it is the value left after a failed parse.
    /// </summary>
    public enum SortOrderFilter
    {
        ascend,
        descend
    }

    /// <summary>
    /// Each of these enums has one member, whose name serves as the key.
    /// </summary>
    public enum HeaderName
    {
        SystemToken
    }

    public enum CookieName
    {
        AccessCookie
    }

    public enum TokenClaim
    {
        Type,
        Username,
        BuildingId,
        Role
    }

    public enum SessionName
    {
        IsReadSystemToken,
        SystemToken,
        UserId,
        PathAndQuery,
        Method,
        ExpireDate,
        IsReadToken,
        Token,
        TokenType,
        Username,
        Roles
    }
}
