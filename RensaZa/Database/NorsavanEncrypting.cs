/*
 * Encrypts and decrypts strings and byte arrays with Rijndael in CBC mode. The key and IV are
 * built from static strings. When asked, the data is deflate-compressed before encryption, with
 * its length written as a 4-byte prefix. Decryption tries the requested mode first. If that
 * throws, it tries once more with the deflate setting flipped, so callers can decrypt data without
 * knowing which way it was written.
 */
using System.Security.Cryptography;
using System.Text;
using System.IO.Compression;

namespace RensaZa.Database;

public abstract class NorsavanEncrypting
{
    private static readonly string PasswordHash = "PASSWORD_PLACEHOLDER";
    private static readonly string SaltKey = "SALT_PLACEHOLDER";
    private static readonly string VIKey = "IV_PLACEHOLDER__";

    private static readonly byte[] salta = Encoding.ASCII.GetBytes(SaltKey);

    /// <summary>
    /// 256 / 8 asks PBKDF2 for 32 bytes, which gives a 256-bit key.
    /// </summary>
    private static readonly byte[] keyBytes = new Rfc2898DeriveBytes(PasswordHash, salta).GetBytes(256 / 8);

    /// <summary>
    /// Zero padding fills the last block with 0 bytes. Decryption cannot tell these from data,
    /// which is why DecryptByteArrayToString trims trailing '\0' characters.
    /// </summary>
    private static readonly RijndaelManaged symmetricKey = new()
    {
        Mode = CipherMode.CBC,
        Padding = PaddingMode.Zeros
    }; 

    public static string EncryptStringToBase64String(string? plainText, bool useDeflateStream = false)
    {
        // A null input is encrypted as the empty string.
        plainText ??= "";
        return Convert.ToBase64String(EncryptStringToByteArray(plainText, useDeflateStream));
    }

    public static byte[] EncryptStringToByteArray(string plainText, bool useDeflateStream = false)
    {
        return EncryptByteArrayToByteArray(Encoding.UTF8.GetBytes(plainText), useDeflateStream);
    }

    public static byte[] EncryptByteArrayToByteArray(byte[] TextBytes, bool useDeflateStream = false)
    {
        using MemoryStream memoryStream = new MemoryStream();
        using ICryptoTransform encryptor = symmetricKey.CreateEncryptor(keyBytes, Encoding.ASCII.GetBytes(VIKey));
        using var cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write);

        Stream stream = cryptoStream;
        if (useDeflateStream)
        {
            stream = new DeflateStream(cryptoStream, CompressionMode.Compress, false);
            // The plain length goes in first as a 4-byte int in the machine's byte order.
            // Decryption reads it to size its output buffer exactly.
            stream.Write(BitConverter.GetBytes(TextBytes.Length), 0, sizeof(int));
        }
        stream.Write(TextBytes, 0, TextBytes.Length);
        // Disposing the deflate stream flushes it into the crypto stream. Disposing the crypto
        // stream then writes the final padded block. Both must happen before ToArray, or the
        // output would be incomplete.
        stream.Dispose();
        cryptoStream.Dispose();

        TextBytes = memoryStream.ToArray();
        memoryStream.Dispose();

        return TextBytes;
    }

    public static string DecryptBase64StringToString(string encryptedText, bool useDeflateStream = false)
    {
        return DecryptByteArrayToString(Convert.FromBase64String(encryptedText), useDeflateStream);
    }

    public static string DecryptByteArrayToString(byte[] cipherTextBytes, bool useDeflateStream = false, int counter = 0)
    {
        return Encoding.UTF8.GetString(DecryptByteArrayToByteArray(cipherTextBytes, useDeflateStream)).TrimEnd("\0".ToCharArray());
    }

    public static byte[] DecryptByteArrayToByteArray(byte[] cipherTextBytes, bool useDeflateStream = false, int counter = 0)
    {
        try
        {
            using MemoryStream memoryStream = new MemoryStream(cipherTextBytes);
            using ICryptoTransform decryptor = symmetricKey.CreateDecryptor(keyBytes, Encoding.ASCII.GetBytes(VIKey));
            using var cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read);

            Stream stream = cryptoStream;
            // The plain bytes go to their own buffer, so a retry still has the cipher text.
            var plainBytes = new byte[cipherTextBytes.Length];
            if (useDeflateStream)
            {
                stream = new DeflateStream(cryptoStream, CompressionMode.Decompress);
                
                var b = new byte[4];
                stream.ReadExactly(b, 0, 4);
                // With deflate, the buffer is sized by the stored length, so no padding bytes are
                // returned.
                plainBytes = new byte[BitConverter.ToInt32(b, 0)];
            }

            stream.ReadExactly(plainBytes, 0, plainBytes.Length);
            cryptoStream.Dispose();
            stream.Dispose();
            memoryStream.Dispose();

            return plainBytes;
        }
        catch (Exception e)
        {
            // Passing counter 1 limits this to one retry, with the deflate flag inverted. A second
            // failure is thrown to the caller.
            if (counter == 0) return DecryptByteArrayToByteArray(cipherTextBytes, !useDeflateStream, 1);

            throw e;
        }
    }
}
