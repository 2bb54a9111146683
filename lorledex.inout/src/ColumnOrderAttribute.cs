namespace lorledex.inout;

using System;

/// <summary>
/// Position of a property's column in the CSV that CsvSerializer writes.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public class ColumnOrderAttribute : Attribute
{
    public int Order { get; }

    public ColumnOrderAttribute(int order)
    {
        Order = order;
    }
}
