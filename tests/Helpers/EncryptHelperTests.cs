/*
 * Tests of AES encryption: round trips of text and bytes, and failure with a wrong key or IV.
 */
using System.Security.Cryptography;
using ZALTEREL.Internal.Common.Helpers.EncryptHelpers;

namespace ZALTEREL.Internal.Common.Tests.Helpers;

public class EncryptHelperTests
{
    private const string Key = "0123456789abcdef0123456789abcdef";
    private const string IV = "abcdef0123456789";

    [Fact]
    public async Task TextAndBytesRoundTripWithOneKeyAndIV()
    {
        // The text includes a non-ASCII character, so the round trip also covers text encoding,
        // not only the cipher.
        var encrypted = await EncryptHelper.EncryptText(Key, IV, "xin chào");
        // The ciphertext must differ from the input, and decrypting it with the same Key and IV
        // must give the original back.
        Assert.NotEqual("xin chào", encrypted);
        Assert.Equal("xin chào", await EncryptHelper.DecryptText(Key, IV, encrypted));

        // The array includes a byte above 127, so the byte round trip covers values outside the
        // ASCII range.
        var bytes = new byte[] { 1, 2, 3, 250 };
        var encryptedBytes = await EncryptHelper.EncryptArray(Key, IV, bytes);
        Assert.Equal(bytes, await EncryptHelper.DecryptArray(Key, IV, encryptedBytes));
    }

    [Fact]
    public async Task AWrongKeyOrIVDoesNotGiveTheTextBack()
    {
        var encrypted = await EncryptHelper.EncryptText(Key, IV, "secret");
        // A different key or a different IV may either throw or return other text. Decrypts counts
        // both outcomes as failure.
        Assert.False(await Decrypts("fedcba9876543210fedcba9876543210", IV));
        Assert.False(await Decrypts(Key, "9876543210fedcba"));
        // A five-character key is refused when encrypting. ThrowsAnyAsync also accepts subclasses
        // of CryptographicException.
        await Assert.ThrowsAnyAsync<CryptographicException>(() => EncryptHelper.EncryptText("short", IV, "secret"));

        async Task<bool> Decrypts(string key, string iv)
        {
            try { return await EncryptHelper.DecryptText(key, iv, encrypted) == "secret"; }
            catch (CryptographicException) { return false; }
        }
    }
}
