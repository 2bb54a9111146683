namespace lorledex.inout;

using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using CsvHelper;

/// <summary>
/// Writes objects as CSV rows, one column per property in ColumnOrder order.
/// </summary>
public static class CsvSerializer
{
    /// <summary>
    /// The header row holds the property names; leaveOpen keeps writer open for the caller.
    /// </summary>
    public static async Task SerializeAsync<T>(TextWriter writer, IEnumerable<T> items, bool writeHeader, bool leaveOpen)
    {
        var properties = typeof(T).GetProperties()
            .OrderBy(p => p.GetCustomAttribute<ColumnOrderAttribute>()?.Order ?? int.MaxValue).ToArray();

        await using var csv = new CsvWriter(writer, CultureInfo.InvariantCulture, leaveOpen);
        if (writeHeader)
        {
            foreach (var property in properties)
            {
                csv.WriteField(property.Name);
            }
            await csv.NextRecordAsync();
        }

        foreach (var item in items)
        {
            foreach (var property in properties)
            {
                csv.WriteField(property.GetValue(item));
            }
            await csv.NextRecordAsync();
        }
    }
}
