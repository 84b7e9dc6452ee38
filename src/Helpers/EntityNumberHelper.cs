/*
 * Makes short uppercase record numbers. It runs HMAC-SHA256 over a mix of time, GUID and random
 * input, writes the hash in base 36 and keeps the leading characters.
 */
using System.Numerics;
using System.Security.Cryptography;
using System.Text;

namespace ZALTEREL.Internal.Common.Helpers;

public static class EntityNumberHelper
{
    private static readonly string SecretKey = "REPLACE_WITH_ENTITY_NUMBER_SECRET";

    public static string Generate(int length = 8)
    {
        // Ticks, a fresh GUID and a cryptographic random number combine, so two calls in the same
        // tick still differ.
        var input =
            $"{DateTime.UtcNow.Ticks}-{Guid.NewGuid()}-{RandomNumberGenerator.GetInt32(int.MaxValue)}";

        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(SecretKey));
        var hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(input));
        var base36 = ToBase36(hash);

        // A 256-bit hash gives at most 50 base-36 digits. With the default of 8, the first 8 are
        // kept, and a length above the digit count makes Substring throw.
        return base36
            .Substring(0, length)
            .ToUpper();
    }

    private static string ToBase36(byte[] data)
    {
        const string chars = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";
        var sb = new StringBuilder();
        // BigInteger reads bytes little-endian and signed. The appended zero byte keeps the value
        // non-negative.
        var value = new BigInteger(data.Append((byte)0).ToArray());

        while (value > 0)
        {
            // Each DivRem peels off the lowest digit, which is inserted at the front, so the most
            // significant digit ends up first.
            value = BigInteger.DivRem(value, 36, out var rem);
            sb.Insert(0, chars[(int)rem]);
        }

        return sb.ToString();
    }
}
