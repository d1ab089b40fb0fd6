/*
 * Holds one profile (a label, a description, a bounded level, several flags, an RSA key pair and a
 * key/IV byte pair) and converts it to and from XML. The key and IV are filled lazily: when either
 * is null, its getter calls FileLicenseProvider.GenerateLicenseKey with this profile. Changing
 * Description replaces the RSA provider and clears both arrays, and changing Level clears both
 * arrays, so the next read of either regenerates them. ReadProperties and WriteProperties are near
 * inverses, but writing leaves out some values when they hold their defaults, and leaves out
 * private data unless asked.
 */
#pragma warning disable CS8600
#pragma warning disable CS8601
#pragma warning disable CS8602
#pragma warning disable CS8603
#pragma warning disable CS8604
#pragma warning disable CS8619
#pragma warning disable CS8621
#pragma warning disable CS8625
#pragma warning disable CS8765
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.ComponentModel;
using System.Globalization;

internal class ProfileSettings {

    private string label;

    private string description;

    private int level;

    private bool isEnabled;

    private KeyEncoding mode;

    private bool isDefault;

    private System.Security.Cryptography.RSACryptoServiceProvider rsaProvider;

    private byte[] keyData;

    private byte[] initVector;

    public ProfileSettings() {
        // Starts at the same table value that the Level setter uses as its lower bound, so a new
        // profile holds the minimum allowed level.
        this.level = ConstantTable.xsx(7);

        this.isDefault = ConstantTable.xsx(2) != 0;

        this.rsaProvider = CryptoHelpers.CreateRsaProvider();
    }

    public string Label {
        get {
            return this.label;
        }
        set {
            this.label = value;
        }
    }

    public string Description {
        get {
            return this.description;
        }

        set {

            // Assigning the same text keeps the current RSA provider and key material; only a real
            // change discards them.
            if (value != this.description) {
                this.description = value;

                this.rsaProvider = CryptoHelpers.CreateRsaProvider();
                this.keyData = null;
                this.initVector = null;
            }
        }
    }

    public int Level {
        get {
            return this.level;
        }
        set {
            // Both bounds are inclusive, so a value equal to either bound is accepted.
            if ((value < ConstantTable.xsx(7)) || (value > ConstantTable.xsx(8)))
                throw new ArgumentOutOfRangeException(StringLookup.xsr(32192), StringLookup.xsr(32204));

            // Assigning the level it already has keeps the existing key and IV.
            if (value != this.level) {
                this.keyData = null;
                this.initVector = null;

                this.level = value;
            }
        }
    }

    public KeyEncoding Mode {
        get {
            return this.mode;
        }
        set {
            this.mode = value;
        }
    }

    public bool IsEnabled {
        get {
            return this.isEnabled;
        }
        set {
            this.isEnabled = value;
        }
    }

    public bool IsDefault {
        get {
            return this.isDefault;
        }
        set {
            this.isDefault = value;
        }
    }

    public int StatusCode {
        get {

            // Returns one of two table values depending only on isDefault.
            if (!this.isDefault)
                return ConstantTable.xsx(9);
            else
                return ConstantTable.xsx(10);
        }
    }

    internal System.Security.Cryptography.RSACryptoServiceProvider RsaProvider {
        get {
            return this.rsaProvider;
        }
    }

    internal byte[] KeyData {
        get {

            // The getter returns whatever the field holds after the generation call, so it still
            // returns null if that call leaves the field unset.
            if (this.keyData == null)
                FileLicenseProvider.GenerateLicenseKey(this);

            return this.keyData;
        }
        set {
            this.keyData = value;
        }
    }

    internal byte[] InitVector {
        get {
            if (this.initVector == null)
                FileLicenseProvider.GenerateLicenseKey(this);

            return this.initVector;
        }
        set {
            this.initVector = value;
        }
    }

#region Read from XML

    /// <summary>
    /// Replaces this profile with the one in the given XML text.
    /// </summary>
    public virtual void Reload(string xml) {
        LoadFromXml(xml);
    }

    public virtual void LoadFromXml(string xml) {
        // This constructor parses the string as a fragment; DTDs are prohibited and the resolver
        // is removed, so no external entities or documents are fetched.
        System.Xml.XmlTextReader reader = new System.Xml.XmlTextReader(xml, (System.Xml.XmlNodeType)ConstantTable.xsx(2), null);
        reader.DtdProcessing = System.Xml.DtdProcessing.Prohibit;
        reader.XmlResolver = null;

        ReadProperties(reader);

        reader.Close();
    }

    /// <summary>
    /// Expects the reader on a wrapping start element and reads its child elements in any order
    /// until the matching end element. Fields are set directly rather than through the setters, so
    /// a loaded description keeps the RSA key and key material, and a loaded level is not range
    /// checked. An element name that matches none of the branches stops reading with an
    /// InvalidOperationException naming that element.
    /// </summary>
    public virtual void ReadProperties(System.Xml.XmlReader reader) {
        reader.ReadStartElement();

        while (reader.IsStartElement()) {

            string name = reader.Name;

            if (name == StringLookup.xsr(31825))
                this.label = reader.ReadElementString();
            else if (name == StringLookup.xsr(31864))
                this.description = reader.ReadElementString();
            else if (name == StringLookup.xsr(31808))
                CryptoHelpers.ReadRsaParameters(this.rsaProvider, reader, StringLookup.xsr(31808));
            else if (name == StringLookup.xsr(31848))
                this.keyData = CryptoHelpers.ReadNamedBase64Element(reader, StringLookup.xsr(31848));
            else if (name == StringLookup.xsr(31768))
                this.initVector = CryptoHelpers.ReadNamedBase64Element(reader, StringLookup.xsr(31768));
            else if (name == StringLookup.xsr(31820))
                this.level = int.Parse(reader.ReadElementString(), System.Globalization.CultureInfo.InvariantCulture);
            else if (name == StringLookup.xsr(31959))
                this.isEnabled = bool.Parse(reader.ReadElementString());
            else if (name == StringLookup.xsr(31947))
                this.mode = (KeyEncoding)System.Enum.Parse(typeof(KeyEncoding), reader.ReadElementString());
            else if (name == StringLookup.xsr(31992))
                this.isDefault = bool.Parse(reader.ReadElementString());
            else {
                var format = StringLookup.xsr(31974);
                throw new System.InvalidOperationException(string.Format(format, reader.Name));
            }
        }

        reader.ReadEndElement();
    }
#endregion

#region Save into XML document

    public virtual string ToXmlString(bool includePrivateData) {

        var stringWriter = new System.IO.StringWriter();
        var xmlWriter = new System.Xml.XmlTextWriter(stringWriter);

        WriteProperties(xmlWriter, includePrivateData);

        // Closing the XML writer flushes its output into the StringWriter, so the text is complete
        // before ToString reads it.
        xmlWriter.Close();
        string result = stringWriter.ToString();
        stringWriter.Close();

        return result;
    }

    /// <summary>
    /// Reading KeyData and InitVector through their properties means that writing a profile whose
    /// arrays are null generates them first.
    /// </summary>
    public virtual void WriteProperties(System.Xml.XmlWriter writer, bool includePrivateData) {
        writer.WriteStartElement(StringLookup.xsr(29559));

        writer.WriteElementString(StringLookup.xsr(29453), this.Label);

        // Without private data the description is left out, so loading that XML later leaves the
        // existing description in place.
        if (includePrivateData)
            writer.WriteElementString(StringLookup.xsr(29689), this.Description);

        CryptoHelpers.WriteRsaParameters(this.RsaProvider, writer, StringLookup.xsr(29676), includePrivateData);

        writer.WriteElementString(StringLookup.xsr(29610), System.Convert.ToBase64String(this.KeyData));

        writer.WriteElementString(StringLookup.xsr(29625), System.Convert.ToBase64String(this.InitVector));

        writer.WriteElementString(StringLookup.xsr(29274), this.Level.ToString(System.Globalization.CultureInfo.InvariantCulture));

        // IsEnabled is written only when true, Mode only when not its default, and IsDefault only
        // when false; when an element is left out, the reader keeps the field's current value.
        if (this.IsEnabled)
            writer.WriteElementString(StringLookup.xsr(29254), this.IsEnabled.ToString(System.Globalization.CultureInfo.InvariantCulture));

        if (this.Mode != default(KeyEncoding))
            writer.WriteElementString(StringLookup.xsr(29306), this.Mode.ToString());

        if (!this.IsDefault)
            writer.WriteElementString(StringLookup.xsr(29287), this.IsDefault.ToString(System.Globalization.CultureInfo.InvariantCulture));

        writer.WriteEndElement();
    }
#endregion
}
