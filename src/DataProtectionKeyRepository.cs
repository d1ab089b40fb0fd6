using System.Xml.Linq;
using Microsoft.AspNetCore.DataProtection.Repositories;
using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Server.Authentication.ManicTime;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;

/// <summary>
/// Keeps each data-protection key as its own XML file in the DataProtection-Keys folder under the
/// data directory.
/// </summary>
internal class DataProtectionKeyRepository : IXmlRepository
{
	private readonly IGlobalAppSettingsSnapshot _globalSettings;
	private readonly ILogger _logger;

	public DataProtectionKeyRepository(IGlobalAppSettingsSnapshot globalSettings, ILoggerFactory loggerFactory)
	{
		_globalSettings = globalSettings;
		_logger = loggerFactory.CreateLogger<ManicTimeAuthenticationModule>();
	}

	/// <summary>
	/// Load XML key definitions
	/// </summary>
	/// <returns>Collection of all XML key definitions</returns>
	public IReadOnlyCollection<XElement> GetAllElements()
	{
		var dir = GetStorageFolder();
		// A missing folder means no keys have been stored yet, so this returns an empty collection
		// and does not create the folder.
		if (!dir.Exists)
			return [];
		return dir.EnumerateFileSystemInfos("*.xml", SearchOption.TopDirectoryOnly)
			.Select(LoadXml)
			.Where(a => a != null)
			.Cast<XElement>()
			.ToArray();
	}

	/// <summary>
	/// Load XML key definition
	/// </summary>
	/// <param name="fileName">File to read from</param>
	/// <returns>XML key definition</returns>
	private XElement? LoadXml(string fileName)
	{
		XElement? result;
		try
		{
			result = File.ReadAllBytes(fileName).ToXml();
		}
		catch (Exception exc)
		{
			_logger.LogError(exc, "Error reading '{FileName}'", fileName);
			// A file that cannot be parsed is logged, deleted and skipped, so one bad file
			// does not stop the other keys from loading.
			// A file that cannot be read now (locked, or a passing I/O error) is logged and skipped
			// but kept, so its key loads again next time.
			if (exc is not (IOException or UnauthorizedAccessException))
				File.Delete(fileName);
			result = null;
		}
		return result;
	}

	/// <summary>
	/// Save XML key definition
	/// </summary>
	/// <param name="element">Element to save</param>
	/// <param name="friendlyName">Friendly key name</param>
	public void StoreElement(XElement element, string friendlyName)
	{
		if (element == null)
			throw new ArgumentNullException(nameof(element));
		// The friendly name becomes the file name, so only letters, digits and hyphens are
		// allowed. This keeps out path separators and dots, and an empty name is rejected.
		if (string.IsNullOrEmpty(friendlyName) || !friendlyName.All(a => char.IsLetterOrDigit(a) || a == '-'))
			throw new InvalidOperationException(
				$"Friendly name contains unsupported characters ({friendlyName}). The only supported characters are letters, digits and hyphen.");

		var dir = GetStorageFolder();
		// If it doesn't exist, create it
		if (!dir.Exists)
			dir.Create();
		// Write it to disk
		var fileName = Path.Combine(dir.FullName, friendlyName + ".xml");
		// Storing a second key under the same friendly name overwrites the existing file.
		File.WriteAllBytes(fileName, element.ToBytes());
		_logger.LogInformation("Saved '{FriendlyName}' to '{FileName}'", friendlyName, fileName);
	}

	private DirectoryInfo GetStorageFolder()
	{
		var keysFolder = Path.Combine(_globalSettings.DataDir(), "DataProtection-Keys");
		return new DirectoryInfo(keysFolder);
	}

	private XElement? LoadXml(FileSystemInfo file)
	{
		return LoadXml(file.FullName);
	}
}
