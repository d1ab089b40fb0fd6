/*
 * Converts objects to JSON, and XML elements to and from UTF-8 bytes.
 */
using System.Text;
using System.Xml.Linq;
using Newtonsoft.Json;

namespace Oblatix.ManicTime.Shared;

public static class SerializationExtensions
{
    public static string ToJson(this object value) => JsonConvert.SerializeObject(value);

    public static XElement ToXml(this byte[] bytes)
    {
        using var stream = new MemoryStream(bytes);
        return XElement.Load(stream);
    }

    /// <summary>
    /// Writes without indentation or an XML declaration; ToXml reads these bytes back.
    /// </summary>
    public static byte[] ToBytes(this XElement element) => Encoding.UTF8.GetBytes(element.ToString(SaveOptions.DisableFormatting));
}
