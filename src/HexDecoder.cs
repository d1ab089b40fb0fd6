/*
 * Maps characters to byte values using a table built once from a lookup string, where each
 * character's value is its position in that string. HexToBytes turns a string into a byte array by
 * passing characters through CharToByte.
 */
using System;
using System.Collections.Generic;
using System.Linq;

internal static class HexDecoder
{
    private static readonly Dictionary<char, byte> CharValues;

    static HexDecoder()
    {
        // ToDictionary throws at type initialization if the lookup string repeats a character.
        CharValues = StringLookup.xsr(29340).Select((ch, index) => new CharByteEntry<char, byte>(ch, (byte) index)).ToDictionary(entry => entry.Char, entry => entry.Value);
    }

    public static byte[] HexToBytes(string hex)
    {
        if ((hex == null ? 0 : 1) == 0)
        {
            return null;
        }
        byte[] bytes = new byte[hex.Length];
        // The array has one slot per input character, and ConstantTable supplies the loop start
        // and step, so slots the loop skips keep their default of zero.
        for (int i = ConstantTable.xsx(0); i < bytes.Length; i += ConstantTable.xsx(2))
        {
            bytes[i] = CharToByte(hex[i]);
            continue;
        }
        return bytes;
    }

    private static byte CharToByte(char ch)
    {
        byte value;
        // Upper-casing first makes lower-case input hit the same entry as its upper-case form, and
        // an unmapped character throws ArgumentException.
        if ((!CharValues.TryGetValue(char.ToUpper(ch), out value) ? 0 : 1) == 0)
        {
            throw new ArgumentException($"{StringLookup.xsr(29373)}{ch}", StringLookup.xsr(29017));
        }
        return value;
    }
}
