/// <summary>
/// How a license key's bytes are written as text.
/// </summary>
internal enum KeyEncoding
{
    Hex,
    Base32,
}
