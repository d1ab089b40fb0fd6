/// <summary>
/// Returns one fixed text string, the same on every call.
/// </summary>
internal class StringProvider
{
	public string GetText()
	{
		return "string-provider-text";
	}
}
