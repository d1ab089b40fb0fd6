/// <summary>
/// Holds the key and IV of the payload cipher, set once at start by CipherBootstrap.
/// </summary>
internal static class PayloadLoader
{
    private static byte[]? _key;
    private static byte[]? _iv;

    internal static void SetKey(byte[] key)
    {
        _key = key;
    }

    internal static void SetIv(byte[] iv)
    {
        _iv = iv;
    }
}
