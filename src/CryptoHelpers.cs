/*
 * Gathers static helpers for RSA keys, symmetric encryption and key text. RSA parameters are
 * written to and read from XML as base64 child elements. Byte arrays are turned into hex or
 * base-32 text according to a KeyEncoding. Data is signed and verified through a SHA-1 hash, and a
 * symmetric key and IV are wrapped under RSA. Two static flags, seeded in the static constructor,
 * steer CreateRsaProvider and DeleteFileSafely. Defining TRACE keeps the Trace.WriteLine call in
 * WriteTrace compiled in.
 */
#define TRACE

using System.Runtime.InteropServices;
using System.Runtime.Serialization.Formatters.Binary;

internal static class CryptoHelpers
{
	/// <summary>
	/// Backs LogErrors; when true, DeleteFileSafely sends a failure to WriteTrace instead of
	/// rethrowing it.
	/// </summary>
	private static bool logErrors;

	/// <summary>
	/// Backs PreferDefaultProvider; when true, CreateRsaProvider skips the key-size-only
	/// constructor and goes straight to the Windows machine-key-store path.
	/// </summary>
	private static bool preferDefaultProvider;

	public static bool LogErrors
	{
		get
		{
			return logErrors;
		}
		set
		{
			logErrors = value;
		}
	}

	public static bool PreferDefaultProvider
	{
		get
		{
			return preferDefaultProvider;
		}
		set
		{
			preferDefaultProvider = value;
		}
	}

	/// <summary>
	/// Both defaults come from ConstantTable lookups compared with zero. The setters can change
	/// them later, and because the fields are static every later call in the process sees the
	/// change.
	/// </summary>
	static CryptoHelpers()
	{
		logErrors = ConstantTable.xsx(2) != 0;
		preferDefaultProvider = ConstantTable.xsx(0) != 0;
	}

	/// <summary>
	/// A null value takes ConstantTable.xsx(0) as its hash instead of being hashed. The remainder
	/// is taken before Abs, so Abs gets an argument smaller in magnitude than the divisor. The
	/// result is formatted with the invariant culture so the bucket text does not vary by locale.
	/// </summary>
	public static string HashBucket(string value)
	{
		int hash = value == null ? ConstantTable.xsx(0) : ComputeStringHash(value);
		hash = System.Math.Abs(hash % ConstantTable.xsx(25));
		return hash.ToString(System.Globalization.CultureInfo.InvariantCulture);
	}

	/// <summary>
	/// Shift-add-xor hash with a seed and shift amount from ConstantTable. Each step adds the
	/// shifted running value to the old one and then xors in the character code, because the
	/// parentheses make the sum happen before ^. Overflow wraps silently, since the code does not
	/// use checked arithmetic.
	/// </summary>
	private static int ComputeStringHash(string value)
	{
		int hash = ConstantTable.xsx(35);
		for (int index = ConstantTable.xsx(0); index < value.Length; index += ConstantTable.xsx(2))
		{
			int character = value[index];
			hash = (hash << ConstantTable.xsx(30)) + hash ^ character;
		}

		return hash;
	}

	/// <summary>
	/// Returns a copy of value without any character that occurs in charsToRemove, keeping the
	/// order of the rest. A null value returns null before charsToRemove is used.
	/// </summary>
	public static string StripChars(string value, string charsToRemove)
	{
		if (value == null)
		{
			return null;
		}

		System.Text.StringBuilder builder = new System.Text.StringBuilder();
		for (int index = ConstantTable.xsx(0); index < value.Length; index += ConstantTable.xsx(2))
		{
			char character = value[index];
			// A character is appended only when its IndexOf search in charsToRemove, started at
			// the xsx(0) position, yields a result below that same looked-up bound.
			if (charsToRemove.IndexOf(character, ConstantTable.xsx(0)) < ConstantTable.xsx(0))
			{
				builder.Append(character);
			}
		}

		return builder.ToString();
	}

	/// <summary>
	/// The looked-up characters are stripped before decoding because Convert.FromBase64String
	/// throws FormatException on characters outside the base64 alphabet.
	/// </summary>
	public static byte[] ReadBase64Element(System.Xml.XmlReader reader)
	{
		string text = reader.ReadElementString();
		return System.Convert.FromBase64String(StripChars(text, StringLookup.xsr(32048)));
	}

	/// <summary>
	/// Same as ReadBase64Element, except ReadElementString(name) throws XmlException when the
	/// current element is not named name.
	/// </summary>
	public static byte[] ReadNamedBase64Element(System.Xml.XmlReader reader, string name)
	{
		string text = reader.ReadElementString(name);
		return System.Convert.FromBase64String(StripChars(text, StringLookup.xsr(32053)));
	}

	public static void WriteBase64Element(System.Xml.XmlWriter writer, string name, byte[] data)
	{
		writer.WriteElementString(name, System.Convert.ToBase64String(data));
	}

	/// <summary>
	/// Writes one element named elementName holding the modulus and exponent, plus the six private
	/// CRT values only when includePrivateParameters is set. ExportParameters(true) throws
	/// CryptographicException for a public-only key. ReadRsaParameters matches child names through
	/// its own lookups, so a renamed child here must be mirrored there.
	/// </summary>
	public static void WriteRsaParameters(System.Security.Cryptography.RSACryptoServiceProvider rsa, System.Xml.XmlWriter writer, string elementName, bool includePrivateParameters)
	{
		System.Security.Cryptography.RSAParameters parameters = rsa.ExportParameters(includePrivateParameters);
		writer.WriteStartElement(elementName);
		WriteBase64Element(writer, StringLookup.xsr(32035), parameters.Modulus);
		WriteBase64Element(writer, StringLookup.xsr(32058), parameters.Exponent);
		if (includePrivateParameters)
		{
			WriteBase64Element(writer, StringLookup.xsr(32043), parameters.P);
			WriteBase64Element(writer, StringLookup.xsr(32208), parameters.Q);
			WriteBase64Element(writer, StringLookup.xsr(32045), parameters.DP);
			WriteBase64Element(writer, StringLookup.xsr(32210), parameters.DQ);
			WriteBase64Element(writer, StringLookup.xsr(32213), parameters.InverseQ);
			WriteBase64Element(writer, StringLookup.xsr(32222), parameters.D);
		}

		writer.WriteEndElement();
	}

	/// <summary>
	/// Accepts the child elements in any order until the parent's end tag. Each recognized name
	/// fills one RSAParameters field, and fields never seen stay null. A public-only document
	/// therefore imports as a public key.
	/// </summary>
	public static void ReadRsaParameters(System.Security.Cryptography.RSACryptoServiceProvider rsa, System.Xml.XmlReader reader, string elementName)
	{
		System.Security.Cryptography.RSAParameters parameters = default;
		reader.ReadStartElement(elementName);
		while (reader.IsStartElement())
		{
			string name = reader.Name;
			if (name != null)
			{
				// Names are sorted first by length. Names of one length are told apart by their
				// first character, names of another length by full text. Every accepted branch
				// reads the element and continues with the next sibling.
				if (name.Length == ConstantTable.xsx(2))
				{
					char first = name[ConstantTable.xsx(0)];
					if (first == ConstantTable.xsx(15))
					{
						parameters.D = ReadBase64Element(reader);
						continue;
					}

					if (first == ConstantTable.xsx(13))
					{
						parameters.P = ReadBase64Element(reader);
						continue;
					}

					if (first == ConstantTable.xsx(28))
					{
						parameters.Q = ReadBase64Element(reader);
						continue;
					}
				}
				else if (name.Length == ConstantTable.xsx(18))
				{
					if (name == StringLookup.xsr(32174))
					{
						parameters.DP = ReadBase64Element(reader);
						continue;
					}

					if (name == StringLookup.xsr(31837))
					{
						parameters.DQ = ReadBase64Element(reader);
						continue;
					}
				}
				else if (name == StringLookup.xsr(32149))
				{
					parameters.Modulus = ReadBase64Element(reader);
					continue;
				}
				else if (name == StringLookup.xsr(32157))
				{
					parameters.Exponent = ReadBase64Element(reader);
					continue;
				}
				else if (name == StringLookup.xsr(32140))
				{
					parameters.InverseQ = ReadBase64Element(reader);
					continue;
				}
			}

			// Reached for a null name, or for any name no branch accepted, including a short name
			// whose first character matched none of the three lookups.
			string format = StringLookup.xsr(31755);
			throw new System.InvalidOperationException(string.Format(format, reader.Name));
		}

		// The end tag is consumed before ImportParameters, so a malformed document throws before
		// the provider's key changes.
		reader.ReadEndElement();
		rsa.ImportParameters(parameters);
	}

	/// <summary>
	/// Formats each byte with a looked-up format string, inserting a looked-up separator before
	/// every byte whose index is a positive multiple of xsx(18). An empty array yields an empty
	/// string.
	/// </summary>
	public static string ToHexString(byte[] data)
	{
		System.Text.StringBuilder builder = new System.Text.StringBuilder();
		for (int index = ConstantTable.xsx(0); index < data.Length; index += ConstantTable.xsx(2))
		{
			if (index > ConstantTable.xsx(0) && index % ConstantTable.xsx(18) == 0)
			{
				builder.Append(StringLookup.xsr(29521));
			}

			builder.Append(data[index].ToString(StringLookup.xsr(29528), System.Globalization.CultureInfo.InvariantCulture));
		}

		return builder.ToString();
	}

	/// <summary>
	/// Reverses ToHexString. A null input makes StripChars return null, and this check turns that
	/// into a FormatException, just as it does for a leftover length that is not a multiple of the
	/// chunk size.
	/// </summary>
	public static byte[] FromHexString(string value)
	{
		string hex = StripChars(value, StringLookup.xsr(29531));
		if (hex == null || hex.Length % ConstantTable.xsx(18) != 0)
		{
			throw new System.FormatException(StringLookup.xsr(29458));
		}

		// Identity returns its argument unchanged, so the array length equals the number of
		// chunks.
		byte[] bytes = new byte[Identity(hex.Length / ConstantTable.xsx(18))];
		int byteIndex = ConstantTable.xsx(0);
		// byteIndex advances in the loop header while charIndex advances in the body, keeping one
		// output byte per parsed chunk.
		for (int charIndex = ConstantTable.xsx(0); charIndex < hex.Length; byteIndex += ConstantTable.xsx(2))
		{
			string pair = hex.Substring(charIndex, ConstantTable.xsx(18));
			// byte.Parse throws FormatException for a chunk that is not valid hex.
			bytes[byteIndex] = byte.Parse(pair, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture);
			charIndex += ConstantTable.xsx(18);
		}

		return bytes;
	}

	/// <summary>
	/// Packs bits into symbols, each an index into a looked-up alphabet string, with bitPosition
	/// marking where the next symbol starts in the current byte. Above xsx(16), the symbol takes
	/// the current byte's remaining bits and, if another byte exists, bits from it. At exactly
	/// xsx(16), it takes the byte's upper bits and advances. Below, it lies inside the current
	/// byte, so byteIndex does not move.
	/// </summary>
	public static string ToBase32String(byte[] data)
	{
		System.Text.StringBuilder builder = new System.Text.StringBuilder();
		int bitPosition = ConstantTable.xsx(30);
		int byteIndex = ConstantTable.xsx(0);
		while (byteIndex < data.Length)
		{
			byte index;
			if (bitPosition > ConstantTable.xsx(16))
			{
				index = (byte)(data[byteIndex++] >> (bitPosition - ConstantTable.xsx(30) & ConstantTable.xsx(31)));
				if (byteIndex != data.Length)
				{
					index = (byte)((byte)(data[byteIndex] << (ConstantTable.xsx(32) - bitPosition & ConstantTable.xsx(31))) >> ConstantTable.xsx(20) | index);
				}

				bitPosition -= ConstantTable.xsx(20);
			}
			else if (bitPosition == ConstantTable.xsx(16))
			{
				index = (byte)(data[byteIndex++] >> ConstantTable.xsx(20));
				bitPosition -= ConstantTable.xsx(20);
			}
			else
			{
				index = (byte)((byte)(data[byteIndex] << (ConstantTable.xsx(16) - bitPosition & ConstantTable.xsx(31))) >> ConstantTable.xsx(20));
				bitPosition += ConstantTable.xsx(30);
			}

			builder.Append(StringLookup.xsr(29592)[index]);
			// The grouping count uses the builder's length including separators already appended,
			// so groups are measured in output characters.
			int groupPosition = builder.Length + ConstantTable.xsx(2);
			if (groupPosition > ConstantTable.xsx(0) && groupPosition % ConstantTable.xsx(30) == 0)
			{
				builder.Append((char)ConstantTable.xsx(33));
			}
		}

		// Drops a trailing separator so the result never ends in one. Empty input returns an empty
		// string.
		if (builder.Length > ConstantTable.xsx(0) && builder[builder.Length - ConstantTable.xsx(2)] == ConstantTable.xsx(33))
		{
			builder.Remove(builder.Length - ConstantTable.xsx(2), ConstantTable.xsx(2));
		}

		return builder.ToString();
	}

	/// <summary>
	/// Strips the looked-up separator set and uppercases so mixed-case input maps into the
	/// alphabet. The integer division in byteCount drops leftover bits that do not fill a whole
	/// byte.
	/// </summary>
	public static byte[] FromBase32String(string value)
	{
		value = StripChars(value, StringLookup.xsr(29205));
		value = value.ToUpper();
		int byteCount = value.Length * ConstantTable.xsx(30) / ConstantTable.xsx(16);
		byte[] bytes = new byte[byteCount];
		// Short input fills only the first byte, from the first two symbols.
		if (value.Length < ConstantTable.xsx(20))
		{
			bytes[ConstantTable.xsx(0)] = (byte)(StringLookup.xsr(29211).IndexOf(value[ConstantTable.xsx(0)]) | StringLookup.xsr(29211).IndexOf(value[ConstantTable.xsx(2)]) << ConstantTable.xsx(30));
			return bytes;
		}

		// The buffer is primed with the first two symbols, and charIndex and bitsInBuffer start
		// just past them.
		int buffer = StringLookup.xsr(29211).IndexOf(value[ConstantTable.xsx(0)]) | StringLookup.xsr(29211).IndexOf(value[ConstantTable.xsx(2)]) << ConstantTable.xsx(30);
		int bitsInBuffer = ConstantTable.xsx(23);
		int charIndex = ConstantTable.xsx(18);
		// Each pass emits the buffer's low byte and shifts it out. It then pulls in further
		// symbols while fewer than xsx(16) bits remain and input characters are left.
		for (int index = ConstantTable.xsx(0); index < bytes.Length; index += ConstantTable.xsx(2))
		{
			bytes[index] = (byte)buffer;
			buffer = buffer >> ConstantTable.xsx(16);
			bitsInBuffer -= ConstantTable.xsx(16);
			for (; bitsInBuffer < ConstantTable.xsx(16) && charIndex < value.Length; bitsInBuffer += ConstantTable.xsx(30))
			{
				buffer = buffer | StringLookup.xsr(29211).IndexOf(value[charIndex++]) << (bitsInBuffer & ConstantTable.xsx(31));
			}
		}

		return bytes;
	}

	/// <summary>
	/// An encoding whose integer value equals xsx(2) selects base-32; every other value selects
	/// hex. Decode must receive the same encoding.
	/// </summary>
	public static string Encode(byte[] data, KeyEncoding encoding)
	{
		if ((int)encoding == ConstantTable.xsx(2))
		{
			return ToBase32String(data);
		}

		return ToHexString(data);
	}

	public static byte[] Decode(string value, KeyEncoding encoding)
	{
		if ((int)encoding == ConstantTable.xsx(2))
		{
			return FromBase32String(value);
		}

		return FromHexString(value);
	}

	/// <summary>
	/// Any exception from the key-size constructor is swallowed and treated as a failure. The
	/// fallback, or the only path when PreferDefaultProvider is set, works only on Windows. It uses
	/// the machine key store with the same key size; on other platforms it throws
	/// InvalidOperationException.
	/// </summary>
	public static System.Security.Cryptography.RSACryptoServiceProvider CreateRsaProvider()
	{
		System.Security.Cryptography.RSACryptoServiceProvider rsa = null;
		if (!PreferDefaultProvider)
		{
			try
			{
				rsa = new System.Security.Cryptography.RSACryptoServiceProvider(ConstantTable.xsx(34));
			}
			catch
			{
			}
		}

		if (rsa == null)
		{
			if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
			{
				throw new System.InvalidOperationException(StringLookup.xsr(29244));
			}

			System.Security.Cryptography.CspParameters parameters = new System.Security.Cryptography.CspParameters();
			parameters.Flags = System.Security.Cryptography.CspProviderFlags.UseMachineKeyStore;
			rsa = new System.Security.Cryptography.RSACryptoServiceProvider(ConstantTable.xsx(34), parameters);
		}

		return rsa;
	}

	/// <summary>
	/// VerifyData must use the same SHA-1 hash and the same null algorithm identifier for a
	/// signature made here to verify.
	/// </summary>
	public static byte[] SignData(System.Security.Cryptography.RSACryptoServiceProvider rsa, byte[] data)
	{
		System.Security.Cryptography.SHA1 sha = System.Security.Cryptography.SHA1.Create();
		byte[] hash = sha.ComputeHash(data);
		return rsa.SignHash(hash, null);
	}

	public static bool VerifyData(System.Security.Cryptography.RSACryptoServiceProvider rsa, byte[] data, byte[] signature)
	{
		System.Security.Cryptography.SHA1 sha = System.Security.Cryptography.SHA1.Create();
		byte[] hash = sha.ComputeHash(data);
		return rsa.VerifyHash(hash, null, signature);
	}

	/// <summary>
	/// Output layout before base64: a length prefix of xsx(19) bytes from BitConverter in machine
	/// byte order, the RSA-encrypted key, then a second prefix and the encrypted IV.
	/// ImportEncryptedKey reads this layout with the same padding flag.
	/// </summary>
	public static string ExportEncryptedKey(System.Security.Cryptography.RSACryptoServiceProvider rsa, System.Security.Cryptography.SymmetricAlgorithm algorithm)
	{
		System.IO.MemoryStream stream = new System.IO.MemoryStream();
		byte[] encryptedKey = rsa.Encrypt(algorithm.Key, ConstantTable.xsx(0) != 0);
		byte[] encryptedIv = rsa.Encrypt(algorithm.IV, ConstantTable.xsx(0) != 0);
		int keyLength = encryptedKey.Length;
		stream.Write(System.BitConverter.GetBytes(keyLength), ConstantTable.xsx(0), ConstantTable.xsx(19));
		stream.Write(encryptedKey, ConstantTable.xsx(0), encryptedKey.Length);
		int ivLength = encryptedIv.Length;
		stream.Write(System.BitConverter.GetBytes(ivLength), ConstantTable.xsx(0), ConstantTable.xsx(19));
		stream.Write(encryptedIv, ConstantTable.xsx(0), encryptedIv.Length);
		stream.Flush();
		return System.Convert.ToBase64String(stream.ToArray());
	}

	/// <summary>
	/// Reads the layout ExportEncryptedKey writes. Key is assigned before IV, and either setter
	/// throws CryptographicException if the decrypted length does not suit the algorithm.
	/// </summary>
	public static void ImportEncryptedKey(System.Security.Cryptography.RSACryptoServiceProvider rsa, System.Security.Cryptography.SymmetricAlgorithm algorithm, string encryptedData)
	{
		byte[] data = System.Convert.FromBase64String(encryptedData);
		System.IO.MemoryStream stream = new System.IO.MemoryStream(data);
		byte[] lengthBytes = new byte[ConstantTable.xsx(19)];
		stream.Read(lengthBytes, ConstantTable.xsx(0), ConstantTable.xsx(19));
		int keyLength = System.BitConverter.ToInt32(lengthBytes, ConstantTable.xsx(0));
		byte[] encryptedKey = new byte[keyLength];
		stream.Read(encryptedKey, ConstantTable.xsx(0), keyLength);
		stream.Read(lengthBytes, ConstantTable.xsx(0), ConstantTable.xsx(19));
		int ivLength = System.BitConverter.ToInt32(lengthBytes, ConstantTable.xsx(0));
		byte[] encryptedIv = new byte[ivLength];
		stream.Read(encryptedIv, ConstantTable.xsx(0), encryptedIv.Length);
		algorithm.Key = rsa.Decrypt(encryptedKey, ConstantTable.xsx(0) != 0);
		algorithm.IV = rsa.Decrypt(encryptedIv, ConstantTable.xsx(0) != 0);
	}

	/// <summary>
	/// Writes each entry as an element named by its key's ToString, with its value's ToString as
	/// text, under a looked-up root. The writer sends UTF-8 XML through an encrypting CryptoStream.
	/// A key that is not a valid XML name, or a null value, makes the call throw.
	/// </summary>
	public static byte[] EncryptDictionary(System.Security.Cryptography.SymmetricAlgorithm algorithm, System.Collections.Hashtable values)
	{
		System.IO.MemoryStream stream = new System.IO.MemoryStream();
		System.Security.Cryptography.CryptoStream cryptoStream = new System.Security.Cryptography.CryptoStream(stream, algorithm.CreateEncryptor(), System.Security.Cryptography.CryptoStreamMode.Write);
		System.Xml.XmlTextWriter writer = new System.Xml.XmlTextWriter(cryptoStream, System.Text.Encoding.UTF8);
		writer.WriteStartElement(StringLookup.xsr(29384));
		foreach (System.Collections.DictionaryEntry entry in values)
		{
			writer.WriteElementString(entry.Key.ToString(), entry.Value.ToString());
		}

		writer.WriteEndElement();
		// The writer and then the crypto stream must be closed before ToArray so the final padded
		// block reaches the memory stream. MemoryStream.ToArray still works after the stream is
		// closed.
		writer.Close();
		cryptoStream.Close();
		stream.Flush();
		return stream.ToArray();
	}

	/// <summary>
	/// Decrypts and parses the XML written by EncryptDictionary, with DTDs prohibited. Its root
	/// name comes from a separate lookup. A repeated element name overwrites the earlier value, and
	/// every value comes back as a string.
	/// </summary>
	public static System.Collections.Hashtable DecryptDictionary(System.Security.Cryptography.SymmetricAlgorithm algorithm, byte[] data)
	{
		System.Collections.Hashtable values = new System.Collections.Hashtable();
		using (System.IO.MemoryStream stream = new System.IO.MemoryStream(data))
		{
			using (System.Security.Cryptography.CryptoStream cryptoStream = new System.Security.Cryptography.CryptoStream(stream, algorithm.CreateDecryptor(), System.Security.Cryptography.CryptoStreamMode.Read))
			{
				using (System.Xml.XmlTextReader reader = new System.Xml.XmlTextReader(cryptoStream, System.Xml.XmlNodeType.Element, null))
				{
					reader.DtdProcessing = System.Xml.DtdProcessing.Prohibit;
					reader.ReadStartElement(StringLookup.xsr(29391));
					while (reader.IsStartElement())
					{
						values[reader.Name] = reader.ReadElementString();
					}

					reader.ReadEndElement();
				}
			}
		}

		return values;
	}

	/// <summary>
	/// One-shot encryption of the UTF-8 bytes; DecryptString reverses it with the same key and IV.
	/// </summary>
	public static byte[] EncryptString(System.Security.Cryptography.SymmetricAlgorithm algorithm, string value)
	{
		byte[] data = System.Text.Encoding.UTF8.GetBytes(value);
		return algorithm.CreateEncryptor().TransformFinalBlock(data, ConstantTable.xsx(0), data.Length);
	}

	public static string DecryptString(System.Security.Cryptography.SymmetricAlgorithm algorithm, byte[] data)
	{
		byte[] decrypted = algorithm.CreateDecryptor().TransformFinalBlock(data, ConstantTable.xsx(0), data.Length);
		return System.Text.Encoding.UTF8.GetString(decrypted);
	}

	/// <summary>
	/// Tries two resource names, each the assembly name plus a looked-up suffix. It deserializes an
	/// object array and takes its xsx(2) element as a Hashtable. It returns the value of the first
	/// trimmed key that begins with type.FullName, and Hashtable enumeration order decides between
	/// several matches. It returns null when no resource, table or key matches.
	/// </summary>
	[System.ObsoleteAttribute("BinaryFormatter is obsolete on .net 5")]
	internal static string LoadEmbeddedResourceValue(System.Reflection.Assembly assembly, System.Type type)
	{
		string value = null;
		string assemblyName = assembly.GetName().Name;
		string resourceName = assemblyName + StringLookup.xsr(29430);
		System.IO.Stream stream = assembly.GetManifestResourceStream(resourceName);
		if (stream == null)
		{
			resourceName = assemblyName + StringLookup.xsr(29412);
			stream = assembly.GetManifestResourceStream(resourceName);
		}

		if (stream != null)
		{
			System.Runtime.Serialization.IFormatter formatter = new BinaryFormatter();
			object[] items = formatter.Deserialize(stream) as object[];
			if (items != null)
			{
				System.Collections.Hashtable table = items[ConstantTable.xsx(2)] as System.Collections.Hashtable;
				if (table != null)
				{
					foreach (System.Collections.DictionaryEntry entry in table)
					{
						string key = entry.Key as string;
						if (key != null)
						{
							key = key.Trim();
							if (key.IndexOf(type.FullName) == 0)
							{
								value = entry.Value as string;
								break;
							}
						}
					}
				}
			}

			stream.Close();
		}

		return value;
	}

	/// <summary>
	/// Deletes path only if it exists. Any exception, including one from Exists, is rethrown unless
	/// LogErrors is set; in that case the message and path go to WriteTrace under the warning
	/// category.
	/// </summary>
	internal static void DeleteFileSafely(string path)
	{
		try
		{
			if (System.IO.File.Exists(path))
			{
				System.IO.File.Delete(path);
			}
		}
		catch (System.Exception exception)
		{
			if (!LogErrors)
			{
				throw;
			}

			string message = string.Format(LicenseMessages.unusedMessage, exception.Message, path);
			WriteTrace(LicenseMessages.warningFormat, message);
		}
	}

	/// <summary>
	/// Writes only when the process is not user-interactive, joining category and message with a
	/// looked-up separator.
	/// </summary>
	internal static void WriteTrace(string category, string message)
	{
		if (!System.Environment.UserInteractive)
		{
			System.Diagnostics.Trace.WriteLine(category + StringLookup.xsr(29330) + message);
		}
	}

	/// <summary>
	/// First asks the license context's ITypeResolutionService for the assembly path. If that
	/// service is missing or yields no path, Path.GetDirectoryName returns null and the fallback
	/// runs: the type's assembly location, or the AppDomain base directory when type is null.
	/// </summary>
	internal static string GetAssemblyDirectory(System.ComponentModel.LicenseContext context, System.Type type)
	{
		string directory = null;
		if (context != null && type != null)
		{
			System.ComponentModel.Design.ITypeResolutionService resolver = (System.ComponentModel.Design.ITypeResolutionService)context.GetService(typeof(System.ComponentModel.Design.ITypeResolutionService));
			if (resolver != null)
			{
				directory = resolver.GetPathOfAssembly(type.Assembly.GetName());
				directory = System.IO.Path.GetDirectoryName(directory);
			}
		}

		if (directory == null)
		{
			if (type == null)
			{
				directory = System.AppDomain.CurrentDomain.BaseDirectory;
			}
			else
			{
				directory = System.IO.Path.GetDirectoryName(type.Assembly.Location);
			}
		}

		return directory;
	}

	internal static int Identity(int value)
	{
		return value;
	}

	/// <summary>
	/// The same reference, including two nulls, counts as equal. One null or a length mismatch
	/// counts as unequal. Otherwise the bytes are compared in order, returning at the first
	/// difference.
	/// </summary>
	internal static bool ArraysEqual(byte[] first, byte[] second)
	{
		if (first == second)
		{
			return ConstantTable.xsx(2) != 0;
		}

		if (first == null || second == null)
		{
			return ConstantTable.xsx(0) != 0;
		}

		if (first.Length != second.Length)
		{
			return ConstantTable.xsx(0) != 0;
		}

		for (int index = ConstantTable.xsx(0); index < first.Length; index += ConstantTable.xsx(2))
		{
			if (first[index] != second[index])
			{
				return ConstantTable.xsx(0) != 0;
			}
		}

		return ConstantTable.xsx(2) != 0;
	}

	/// <summary>
	/// Same shift-add-xor scheme and seed as ComputeStringHash, applied to bytes, with the result
	/// reduced by the xsx(10) remainder before the ushort cast.
	/// </summary>
	internal static ushort ComputeChecksum(byte[] data)
	{
		int checksum = ConstantTable.xsx(35);
		for (int index = ConstantTable.xsx(0); index < data.Length; index += ConstantTable.xsx(2))
		{
			int value = data[index];
			checksum = (checksum << ConstantTable.xsx(30)) + checksum ^ value;
		}

		checksum %= ConstantTable.xsx(10);
		return (ushort)checksum;
	}
}
