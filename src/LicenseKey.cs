/// <summary>
/// Models a license key as a kind with an optional feature and value, and converts it to and from
/// text: Unlimited keys match one fixed string, while Standard keys are a feature and value joined
/// around a separator string.
/// </summary>
internal record LicenseKey(LicenseKeyKind Kind, string? Feature, string? Value)
{
  public string? Feature { get; } = Feature?.Trim();

  public string? Value { get; } = Value?.Trim();

  public static LicenseKey Create(string feature, string value)
  {
    return new LicenseKey(LicenseKeyKind.Standard, feature, value);
  }

  public string FormatKey()
  {
    if (this.Kind == LicenseKeyKind.Unlimited)
    {
      return StringLookup.Get(31465);
    }

    // A Standard key missing either part, or a key of any other kind, formats as an empty string.
    if (this.Kind == LicenseKeyKind.Standard
      && !string.IsNullOrEmpty(this.Feature)
      && !string.IsNullOrEmpty(this.Value))
    {
      return this.Feature + StringLookup.Get(31471) + this.Value;
    }

    return string.Empty;
  }

  public static LicenseKey? Parse(string? text)
  {
    if (string.IsNullOrWhiteSpace(text))
    {
      return null;
    }

    if (text == StringLookup.Get(31377))
    {
      return new LicenseKey(LicenseKeyKind.Unlimited, null, null);
    }

    string[] parts = text.Split(StringLookup.Get(31383), StringSplitOptions.None);
    return new LicenseKey(LicenseKeyKind.Standard, parts[0], parts[1]);
  }

  public static readonly LicenseKey Empty = new LicenseKey(LicenseKeyKind.Unlimited, null, null);
}
