using System.Text.Json;

namespace lorledex.entities.Extensions
{
    public static class Extensions
    {
        /// <summary>
        /// Cuts the string to at most maxLength characters. Null stays null.
        /// </summary>
        public static string Truncate(this string value, int maxLength)
        {
            return string.IsNullOrEmpty(value) || value.Length <= maxLength ? value : value.Substring(0, maxLength);
        }

        /// <summary>
        /// Deep copy through a JSON round trip of the object's own type.
        /// </summary>
        public static T Clone<T>(this T source)
        {
            if (source == null) return source;
            return (T)JsonSerializer.Deserialize(JsonSerializer.Serialize(source, source.GetType()), source.GetType())!;
        }
    }
}
