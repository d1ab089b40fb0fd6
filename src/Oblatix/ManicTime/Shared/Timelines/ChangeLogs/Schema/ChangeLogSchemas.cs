/*
 * Names the change log schemas of the timelines whose entities carry text; each schema wraps only
 * a type name.
 */
namespace Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;

public record ChangeLogSchemaType(string Name);

public record ChangeLogSchema(ChangeLogSchemaType Type);

/// <summary>
/// The schemas of the timelines whose entities carry text data.
/// </summary>
public static class ChangeLogSchemas
{
    /// <summary>
    /// Each name is kept as written: "Applications", "Documents" and "Tags" are plural, and
    /// "ComputerUsage" is not.
    /// </summary>
    public static readonly ChangeLogSchema Application = new(new ChangeLogSchemaType("Applications"));

    public static readonly ChangeLogSchema Document = new(new ChangeLogSchemaType("Documents"));

    public static readonly ChangeLogSchema ComputerUsage = new(new ChangeLogSchemaType("ComputerUsage"));

    public static readonly ChangeLogSchema Tag = new(new ChangeLogSchemaType("Tags"));
}
