namespace Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

/// <summary>
/// A change of a timeline entity; EntityId is the entity it made.
/// </summary>
public record Change(int EntityId);

/// <summary>
/// The field values of a timeline entity, by field name.
/// </summary>
public class EntityValues : Dictionary<string, object>
{
    /// <summary>
    /// Keeps the values that are not null; of two values of one field the later wins.
    /// </summary>
    public static EntityValues CreateNonNullValues(params KeyValuePair<string, object>[] values)
    {
        var entityValues = new EntityValues();
        foreach (var (name, value) in values)
        {
            if (value != null)
            {
                entityValues[name] = value;
            }
        }

        return entityValues;
    }
}

/// <summary>
/// The time an activity covers; it ends no earlier than it starts.
/// </summary>
public record ActivityTimeInterval(DateTimeOffset StartTime, DateTimeOffset EndTime)
{
    public static ActivityTimeInterval? CreateValidOrNull(DateTimeOffset? startTime, DateTimeOffset? endTime)
    {
        return startTime == null || endTime == null || endTime < startTime ? null : new ActivityTimeInterval(startTime.Value, endTime.Value);
    }

    public KeyValuePair<string, object> CreateFieldValue() => new("timeInterval", this);
}
