/// <summary>
/// One character of an alphabet with the value it stands for.
/// </summary>
internal readonly record struct CharByteEntry<TChar, TValue>(TChar Char, TValue Value);
