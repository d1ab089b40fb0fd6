/*
 * Hashes a license key string with MD5 over its UTF-8 bytes and returns the digest as Base64,
 * using one shared hash instance.
 */
using System.Security.Cryptography;
using System.Text;

namespace Oblatix.ManicTime.Server.Licensing;

public static class LicenseKeyHashGenerator
{
  private static readonly HashAlgorithm HashAlgorithm = MD5.Create();

  public static string GenerateHash(string licenseKey)
  {
    byte[] bytes = Encoding.UTF8.GetBytes(licenseKey);
    return Convert.ToBase64String(HashAlgorithm.ComputeHash(bytes));
  }
}
