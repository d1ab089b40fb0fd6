// Stand-in for the licence code's hidden string table. The table is not decoded here: every
// lookup throws NotSupportedException naming the id that was asked for.
internal static class StringLookup
{
    public static string xsr(int id)
    {
        throw new NotSupportedException($"Hidden string {id} is not available: the string table is not decoded.");
    }

    public static string Get(int id)
    {
        return xsr(id);
    }
}
