// Stand-in for the licence code's hidden constant table. The table is not decoded here: every
// lookup throws NotSupportedException naming the id that was asked for.
internal static class ConstantTable
{
    public static int xsx(int id)
    {
        throw new NotSupportedException($"Hidden constant {id} is not available: the constant table is not decoded.");
    }
}
