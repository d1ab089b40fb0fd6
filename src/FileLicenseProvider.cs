/*
 * Reads and writes license keys as one-line text files under the directory from
 * CryptoHelpers.GetAssemblyDirectory, and turns a key into LicenseDetails through
 * ValidateLicenseKey. One static ProfileSettings is shared by every instance. ApplyLicenseKey or
 * CurrentState sets it, and the Activate methods apply it before validating, so on those paths it
 * is in place before CreateLicense or GetLicense runs. DES with the static key and IV encrypts and
 * decrypts raw key bytes. GenerateLicenseKey fills a ProfileSettings with RSA-signed key data.
 * File errors either propagate or are traced, depending on CryptoHelpers.LogErrors.
 */
using Microsoft.Extensions.Logging;
using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

partial class FileLicenseProvider : System.ComponentModel.LicenseProvider
{
    #region Fields

    readonly ILogger _logger;

    #endregion // Fields

    public FileLicenseProvider(ILoggerFactory logger)
    {
        _logger = logger.CreateLogger("LicenseService");
    }

    #region Constants

    const string LicenseChars = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ";

    #endregion // Constants

    #region Static Fields

    /// <summary>
    /// Both arrays are 8 bytes, the key and block size DES needs. EncryptBytes and DecryptToBytes
    /// share the key and the IV; GenerateLicenseKey uses only the key.
    /// </summary>
    static byte[] _key = { 0x01, 0x23, 0x45, 0x67, 0x89, 0xAB, 0xCD, 0xEF };
    static byte[] _iv = { 0x12, 0x34, 0x56, 0x78, 0x90, 0xAB, 0xCD, 0xEF };

    /// <summary>
    /// Shared by every instance. It is null until ApplyLicenseKey or the CurrentState setter
    /// assigns it, and while it is null LogLicenseError falls back to the default category label.
    /// </summary>
    static ProfileSettings _serverLicense;

    #endregion // Static Fields

    #region Public Static Methods

    /// <summary>
    /// The new settings are stored only after Reload returns, so if Reload throws, the settings
    /// applied earlier stay in place.
    /// </summary>
    public static void ApplyLicenseKey(string licenseText)
    {
        var license = new ProfileSettings();

        license.Reload(licenseText);

        _serverLicense = license;
    }

    #endregion // Public Static Methods

    #region Public Static Properties

    /// <summary>
    /// Reads or replaces the shared settings directly, with no validation; setting null makes
    /// LogLicenseError use the default label again.
    /// </summary>
    public static ProfileSettings CurrentState
    {
        get
        {
            return _serverLicense;
        }
        set
        {
            _serverLicense = value;
        }
    }

    #endregion // Public Static Properties

    #region Public Methods

    /// <summary>
    /// Rejects null settings with ArgumentNullException and a null Description with
    /// InvalidOperationException, and treats null text as empty. It derives key bytes from
    /// Description and Level, UTF-8 encodes the text, and leaves the key format and length handling
    /// to BuildLicenseKey.
    /// </summary>
    public virtual string EncryptLicense(ProfileSettings settings, string text, int length)
    {
        if (settings == null)
        {
            throw new ArgumentNullException(StringLookup.xsr(29038));
        }

        if (settings.Description == null)
        {
            throw new InvalidOperationException(StringLookup.xsr(28953));
        }

        if (text == null)
        {
            text = "";
        }

        byte[] keyBytes = DeriveKeyBytes(settings.Description, settings.Level);
        byte[] textBytes = Encoding.UTF8.GetBytes(text);
        return BuildLicenseKey(settings, keyBytes, textBytes, length);
    }

    /// <summary>
    /// Validates in design-time mode with the flag set to true and returns the string written
    /// through the ref argument, not the LicenseDetails. The result is null if ValidateLicenseKey
    /// leaves it unset.
    /// </summary>
    public virtual string ReadLicenseKey(string licenseKey)
    {
        string key = null;
        ValidateLicenseKey(licenseKey, LicenseUsageMode.Designtime, true, ref key);
        return key;
    }

    /// <summary>
    /// Writes to the type-specific path that GetLicenseKeyNameForType builds; DeleteLicenseForType
    /// and the runtime GetLicense use the same path. FileMode.Create in WriteLicenseKeyFile
    /// replaces any existing file.
    /// </summary>
    public virtual void SaveLicenseForType(Type type, LicenseDetails license)
    {
        if (license == null)
        {
            throw new ArgumentNullException(StringLookup.xsr(28965));
        }

        string fileName = GetLicenseKeyNameForType(LicenseManager.CurrentContext, type);
        WriteLicenseKeyFile(fileName, license.LicenseKey);
    }

    /// <summary>
    /// Persists the key only when it validates; an invalid key returns null and leaves the file
    /// untouched.
    /// </summary>
    public virtual LicenseDetails LoadLicenseForType(Type type, string licenseKey)
    {
        LicenseDetails license = CreateLicense(licenseKey);
        if (license != null)
        {
            SaveLicenseForType(type, license);
        }
        return license;
    }

    /// <summary>
    /// Uses the same directory as GetLicense(string) and DeleteLicenseFile. With Path.Combine, a
    /// rooted fileName replaces that directory entirely.
    /// </summary>
    public virtual void SaveLicenseToFile(string fileName, LicenseDetails license)
    {
        if (license == null)
        {
            throw new ArgumentNullException(StringLookup.xsr(28973));
        }

        string directory = GetLicenseFileName(LicenseManager.CurrentContext, null);
        string path = Path.Combine(directory, fileName);
        WriteLicenseKeyFile(path, license.LicenseKey);
    }

    public virtual LicenseDetails LoadLicenseFromFile(string fileName, string licenseKey)
    {
        LicenseDetails license = CreateLicense(licenseKey);
        if (license != null)
        {
            SaveLicenseToFile(fileName, license);
        }
        return license;
    }

    public virtual void DeleteLicenseForType(Type type)
    {
        string fileName = GetLicenseKeyNameForType(LicenseManager.CurrentContext, type);
        CryptoHelpers.DeleteFileSafely(fileName);
    }

    public virtual void DeleteLicenseFile(string fileName)
    {
        string directory = GetLicenseFileName(LicenseManager.CurrentContext, null);
        string path = Path.Combine(directory, fileName);
        CryptoHelpers.DeleteFileSafely(path);
    }

    /// <summary>
    /// Validates in the usage mode of the current LicenseManager context, with the flag set to
    /// false, and ignores the ref output.
    /// </summary>
    public LicenseDetails CreateLicense(string licenseKey)
    {
        string key = null;
        return ValidateLicenseKey(licenseKey, LicenseManager.CurrentContext.UsageMode, false, ref key);
    }

    /// <summary>
    /// The order matters: the settings text is applied first so that validating the key sees it.
    /// </summary>
    public LicenseDetails ActivateLicense(string licenseText, string licenseKey)
    {
        ApplyLicenseKey(licenseText);
        return CreateLicense(licenseKey);
    }

    /// <summary>
    /// A missing file gives a null key, which is then passed to CreateLicense.
    /// </summary>
    public virtual LicenseDetails GetLicense(string fileName)
    {
        string directory = GetLicenseFileName(LicenseManager.CurrentContext, null);
        string path = Path.Combine(directory, fileName);
        string licenseKey = ReadLicenseKeyFromFile(path);
        return CreateLicense(licenseKey);
    }

    public LicenseDetails ActivateLicenseFile(string licenseText, string fileName)
    {
        ApplyLicenseKey(licenseText);
        return GetLicense(fileName);
    }

    /// <summary>
    /// At runtime it first tries the key saved in the context, and any exception there is swallowed
    /// so the type's key file is tried next. In design time it reads only the file. It throws
    /// LicenseException only when nothing validates and allowExceptions is true; otherwise it
    /// returns null.
    /// </summary>
    public override License GetLicense(LicenseContext context, Type type, object instance, bool allowExceptions)
    {
        LicenseDetails license = null;

        if (context.UsageMode == LicenseUsageMode.Runtime)
        {
            try
            {
                string savedKey = context.GetSavedLicenseKey(type, null);
                license = ValidateLicenseKey(savedKey, context, type);
            }
            catch
            {
            }
        }

        if (license == null)
        {
            string fileKey = ReadLicenseKeyFromFile(GetLicenseKeyNameForType(context, type));
            license = ValidateLicenseKey(fileKey, context, type);
        }

        if (license == null && allowExceptions)
        {
            throw new LicenseException(type, instance, StringLookup.xsr(29141));
        }

        return license;
    }

    [Obsolete("LicenseUtilities.GetSavedLicenseKey is obsolete on .net 5")]
    public virtual LicenseDetails GetLicense(LicenseContext context, Assembly assembly, Type type)
    {
        // A null assembly returns null without reading any resource.
        if (assembly == null)
        {
            return null;
        }

        string licenseKey = CryptoHelpers.LoadEmbeddedResourceValue(assembly, type);
        return ValidateLicenseKey(licenseKey, context, type);
    }

    #endregion // Public Methods

    #region Protected Internal Methods

    /// <summary>
    /// Encrypts the data and encodes it as a license key string.
    /// </summary>
    /// <param name="data">
    /// The bytes to encrypt.
    /// </param>
    /// <param name="encoding">
    /// The encoding used for the license key text.
    /// </param>
    /// <returns>
    /// string - license key
    /// </returns>
    protected internal virtual string EncryptBytes(byte[] data, KeyEncoding encoding)
    {
        DES des = DES.Create();
        byte[] encBytes;

        des.Key = FileLicenseProvider._key;
        des.IV = FileLicenseProvider._iv;
        // TransformFinalBlock pads to whole 8-byte blocks with the default PKCS7 padding. For
        // example, 10 input bytes become 16, and 16 input bytes become 24 because a full padding
        // block is added.
        encBytes = des.CreateEncryptor().TransformFinalBlock(data, 0, data.Length);

        string licKey = CryptoHelpers.Encode(encBytes, encoding);
        return licKey;
    }

    /// <summary>
    /// Decodes a license key string and decrypts it to its bytes.
    /// </summary>
    /// <param name="licText">
    /// The license key text.
    /// </param>
    /// <param name="encoding">
    /// The encoding used for the license key text.
    /// </param>
    /// <returns>
    /// byte[] - decrypted license data
    /// </returns>
    protected internal virtual byte[] DecryptToBytes(string licText, KeyEncoding encoding)
    {
        byte[] srcBytes = CryptoHelpers.Decode(licText, encoding);
        DES des = DES.Create();

        des.Key = FileLicenseProvider._key;
        des.IV = FileLicenseProvider._iv;
        // Throws CryptographicException when the decoded length is not a multiple of 8 or the
        // padding does not check out, so a corrupted key fails here.
        byte[] finalBytes = des.CreateDecryptor().TransformFinalBlock(srcBytes, 0, srcBytes.Length);

        return finalBytes;
    }
    #endregion // Protected Internal Methods

    #region Methods

    /// <summary>
    /// Copies input of the short key length into a larger buffer; other input is returned unchanged.
    /// </summary>
    /// <param name="input"></param>
    /// <returns></returns>
    private static byte[] ExpandVersion(byte[] input)
    {
        // Only input of exactly this length is widened. The copy keeps the original bytes at the
        // front and leaves the rest zero; input of any other length is returned as the same array.
        if (input.Length == ConstantTable.xsx(7))
        {
            byte[] newInput = new byte[ConstantTable.xsx(16)];
            System.Array.Copy(input, 0, newInput, 0, input.Length);
            return newInput;
        }
        else
        {
            return input;
        }
    }

    /// <summary>
    /// Mutates settings: KeyData gets the signature of the expanded plain key bytes, and InitVector
    /// gets the signature of the leading ciphertext bytes. RsaProvider must already be set on
    /// settings.
    /// </summary>
    internal static void GenerateLicenseKey(ProfileSettings settings)
    {
        byte[] keyBytes = ExpandVersion(DeriveKeyBytes(settings.Description, settings.Level));

        settings.KeyData = CryptoHelpers.SignData(settings.RsaProvider, keyBytes);

        byte[] iv = new byte[ConstantTable.xsx(16)];
        // Array.Copy throws if keyBytes is shorter than the copied count.
        System.Array.Copy(keyBytes, 0, iv, 0, ConstantTable.xsx(7));

        DES des = DES.Create();
        des.Key = _key;
        des.IV = iv;
        byte[] encBytes = des.CreateEncryptor().TransformFinalBlock(keyBytes, 0, keyBytes.Length);

        // Level is both the array size and the copy count. A negative Level throws
        // OverflowException, and a Level larger than the ciphertext makes Array.Copy throw.
        byte[] levelBytes = new byte[settings.Level];
        System.Array.Copy(encBytes, 0, levelBytes, 0, settings.Level);
        levelBytes = ExpandVersion(levelBytes);

        settings.InitVector = CryptoHelpers.SignData(settings.RsaProvider, levelBytes);
    }

    /// <summary>
    /// Returns only the first line of the file, or null when the file does not exist or a logged
    /// error occurs. When CryptoHelpers.LogErrors is false, exceptions reach the caller instead.
    /// </summary>
    protected virtual string ReadLicenseKeyFromFile(string path)
    {
        string licenseKey = null;

        try
        {
            if (File.Exists(path))
            {
                Stream stream = new FileStream(path, (FileMode)ConstantTable.xsx(20), FileAccess.Read, FileShare.Read);
                var reader = new StreamReader(stream);
                licenseKey = reader.ReadLine();
                reader.Close();
            }
        }
        catch (Exception ex)
        {
            if (!CryptoHelpers.LogErrors)
            {
                throw;
            }

            string message = string.Format(LicenseMessages.readErrorFormat, ex.Message, path);
            LogLicenseError(LicenseMessages.readErrorCategory, message);
        }

        return licenseKey;
    }

    /// <summary>
    /// Creates the target directory if needed. FileMode.Create truncates an existing file, and
    /// FileShare.None blocks other readers while writing. Errors follow the same LogErrors rule as
    /// ReadLicenseKeyFromFile.
    /// </summary>
    protected virtual void WriteLicenseKeyFile(string path, string licenseKey)
    {
        try
        {
            string directory = Path.GetDirectoryName(path);
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            Stream stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
            var writer = new StreamWriter(stream);
            writer.WriteLine(licenseKey);
            writer.Close();
        }
        catch (Exception ex)
        {
            if (!CryptoHelpers.LogErrors)
            {
                throw;
            }

            string message = string.Format(LicenseMessages.writeErrorFormat, ex.Message, path);
            LogLicenseError(LicenseMessages.writeErrorCategory, message);
        }
    }

    /// <summary>
    /// Despite its name, this returns a directory; every caller combines a file name with it.
    /// </summary>
    protected virtual string GetLicenseFileName(LicenseContext context, Type type)
    {
        return CryptoHelpers.GetAssemblyDirectory(context, type);
    }

    protected virtual string GetLicenseKeyNameForType(LicenseContext context, Type type)
    {
        string directory = GetLicenseFileName(context, type);
        // Reads type.FullName, so a null type throws NullReferenceException.
        return string.Format(StringLookup.xsr(28876), directory, type.FullName);
    }

    protected virtual void LogLicenseError(string format, string message)
    {
        // The format argument is a category pattern whose placeholder receives the shared
        // settings' Label, or the default category when no settings are applied.
        string label = _serverLicense != null ? _serverLicense.Label : LicenseMessages.defaultLogCategory;
        CryptoHelpers.WriteTrace(string.Format(format, label), message);
    }

    #endregion // Methods
}
