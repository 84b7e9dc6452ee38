/*
 * Encrypts and decrypts text or byte arrays with AES, and all four public methods go through
 * PerformCryptography. That method builds the key and IV from the UTF-8 bytes of the given strings
 * and streams the data through an encryptor or a decryptor. Text is turned into UTF-16 bytes
 * (Encoding.Unicode) and carried as Base64, so DecryptText can only read strings made by
 * EncryptText with the same key and IV.
 */
using ZALTEREL.Internal.Common.Consts;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace ZALTEREL.Internal.Common.Helpers.EncryptHelpers;

public static class EncryptHelper
{
    public static async Task<string> EncryptText(string key, string iv, string text)
    {
        var data = Encoding.Unicode.GetBytes(text);
        var encrypted = await PerformCryptography(key, iv, data, BaseConst.CryptoTransformType.Encrypt);
        return Convert.ToBase64String(encrypted);
    }

    public static async Task<string> DecryptText(string key, string iv, string text)
    {
        var data = Convert.FromBase64String(text);
        var decrypted = await PerformCryptography(key, iv, data, BaseConst.CryptoTransformType.Decrypt);
        return Encoding.Unicode.GetString(decrypted);
    }

    public static async Task<byte[]> EncryptArray(string key, string iv, byte[] buffer)
	{
		return await PerformCryptography(key, iv, buffer, BaseConst.CryptoTransformType.Encrypt);
	}

    public static async Task<byte[]> DecryptArray(string key, string iv, byte[] buffer)
    {
		return await PerformCryptography(key, iv, buffer, BaseConst.CryptoTransformType.Decrypt);
    }

    public static async Task<byte[]> PerformCryptography(string key, string iv, byte[] data, BaseConst.CryptoTransformType cryptoTransformType)
    {
        using var aes = Aes.Create();

        // The key must encode to 16, 24 or 32 UTF-8 bytes and the IV to 16, or the Aes setters
        // throw; a character that takes several bytes counts more than once.
        aes.Key = Encoding.UTF8.GetBytes(key);
        aes.IV = Encoding.UTF8.GetBytes(iv);

        ICryptoTransform cryptoTransform;
        if (cryptoTransformType == BaseConst.CryptoTransformType.Encrypt)
            cryptoTransform = aes.CreateEncryptor(aes.Key, aes.IV);
        else
            cryptoTransform = aes.CreateDecryptor(aes.Key, aes.IV);

        using var memoryStream = new MemoryStream();
		using var cryptoStream = new CryptoStream(memoryStream, cryptoTransform, CryptoStreamMode.Write);
		await cryptoStream.WriteAsync(data, 0, data.Length);
		// This writes the last padded block, so memoryStream has to be read only after it; on
		// decryption, bad padding from a wrong key or IV surfaces here.
		await cryptoStream.FlushFinalBlockAsync();
		return memoryStream.ToArray();
	}
}
