/// <summary>
/// Holds the mutable static message formats and log categories used when license files fail to read
/// or write.
/// </summary>
internal static class LicenseMessages
{
    #region Locals

    public static string readErrorFormat;
    public static string readErrorCategory;
    public static string unusedMessage;
    public static string warningFormat;
    public static string defaultLogCategory;
    public static string writeErrorFormat;
    public static string writeErrorCategory;

    #endregion // Locals

    /// <summary>
    /// Sets every field to string.Empty, so none is null when it is first read.
    /// </summary>
    static LicenseMessages()
    {
        readErrorFormat = string.Empty;
        readErrorCategory = string.Empty;
        unusedMessage = string.Empty;
        warningFormat = string.Empty;
        defaultLogCategory = string.Empty;
        writeErrorFormat = string.Empty;
        writeErrorCategory = string.Empty;
    }
}
