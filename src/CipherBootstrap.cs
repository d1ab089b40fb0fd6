/*
 * Holds the process-wide Triple DES key and IV for TripleDesCipher, and hands separate byte values
 * to PayloadLoader. LoadKey and LoadIv must both run before TripleDesCipher.Encrypt or Decrypt.
 * Until then, those methods throw InvalidOperationException. Each setter captures its array in a
 * closure, and every later call returns that closure's array.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

internal static class CipherBootstrap
{
    internal static void LoadKey()
    {
        var key = "F787585A4EAA4189A28CCFF3B0DD4ECC";
        // Each character becomes one byte through the cast, and only the first 24 bytes are kept,
        // the size of a three-key Triple DES key. The string has 32 characters, so its last 8 are
        // dropped.
        TripleDesCipher.SetKey(key.Select(i => (byte)i).Take(24).ToArray());
        PayloadLoader.SetKey(Convert.FromHexString("D54A2312EF94468196B16976A19902D97D"));
    }

    internal static void LoadIv()
    {
        var iv = "6CF16E50BE8C4FE596CCD3E74196EB0B";
        // Triple DES works on 8-byte blocks, so only the first 8 characters become the IV.
        TripleDesCipher.SetIv(iv.Select(i => (byte)i).Take(8).ToArray());
        PayloadLoader.SetIv(Convert.FromHexString("4B18E423DD3041C2A55C9100A98C5F6A17"));
    }
}

internal static class TripleDesCipher
{
    private static Func<byte[]> GetEncryptionKey;
    private static Func<byte[]> GetInitializationVector;

    internal static void SetKey(byte[] key)
    {
        // Calling SetKey again replaces the key for every later Encrypt and Decrypt.
        GetEncryptionKey = () => key;
    }

    internal static void SetIv(byte[] iv)
    {
        GetInitializationVector = () => iv;
    }

    internal static string Encrypt(string s)
    {
        EnsureInitialized();

        using (var tdc = TripleDES.Create())
        using (var cryptoTransform = tdc.CreateEncryptor(GetEncryptionKey(), GetInitializationVector()))
        {
            var input = Encoding.UTF8.GetBytes(s);
            // TripleDES.Create defaults to PKCS7 padding, so even an empty string yields one
            // 8-byte block, which is 12 Base64 characters.
            var result = cryptoTransform.TransformFinalBlock(input, 0, input.Length);
            return Convert.ToBase64String(result);
        }
    }

    internal static string Decrypt(string s)
    {
        EnsureInitialized();

        using (var tdc = TripleDES.Create())
        using (var cryptoTransform = tdc.CreateDecryptor(GetEncryptionKey(), GetInitializationVector()))
        {
            // Text that isn't Base64 throws FormatException. Bytes encrypted under another key or
            // IV usually fail the padding check and throw CryptographicException.
            var input = Convert.FromBase64String(s);
            var result = cryptoTransform.TransformFinalBlock(input, 0, input.Length);
            return Encoding.UTF8.GetString(result);
        }
    }

    private static void EnsureInitialized()
    {
        // Both closures must be set, so calling LoadKey without LoadIv is not enough.
        if (GetEncryptionKey == null || GetInitializationVector == null)
        {
            throw new InvalidOperationException("Key not initialized.");
        }
    }
}
