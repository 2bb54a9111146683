using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PlatformServer
{
    /// <summary>
    /// Evaluates a query expression (the JSON of the api's Expression and operand classes, with the
    /// operator tokens of its Operators class) against a feature record.
    /// </summary>
    public static class Ast
    {
        public static bool Match(JsonNode expression, JsonObject record) => Truth(Eval(expression, record));

        static object Eval(JsonNode operand, JsonObject record)
        {
            switch ((string)operand["type"])
            {
                case "expression":
                    return Apply((string)operand["operator"], operand["operands"].AsArray().Select(o => Eval(o, record)).ToList());
                case "field":
                    var name = (string)operand["field"];
                    var props = Store.Props(record);
                    return Value(props.ContainsKey(name) || !name.StartsWith("_") ? props[name] : record[name.Substring(1)]);
                case "value":
                    return Value(operand["value"]);
                case "null":
                    return null;
                case "array_value":
                    return operand["values"].AsArray().Select(Value).ToList();
                default:
                    throw new ArgumentException($"Operand type '{operand["type"]}' is not supported");
            }
        }

        static object Apply(string op, List<object> a)
        {
            switch (op)
            {
                case "&&": return a.All(Truth);
                case "||": return a.Any(Truth);
                case "!": return !Truth(a[0]);
                case "==": case "is": return Equal(a[0], a[1]);
                case "!=": case "!is": return !Equal(a[0], a[1]);
                case "===": return Equal(a[0], a[1]) && a[0]?.GetType() == a[1]?.GetType();
                case "!==": return !(Equal(a[0], a[1]) && a[0]?.GetType() == a[1]?.GetType());
                case "<": return Compare(a[0], a[1]) is int c1 && c1 < 0;
                case "<=": return Compare(a[0], a[1]) is int c2 && c2 <= 0;
                case ">": return Compare(a[0], a[1]) is int c3 && c3 > 0;
                case ">=": return Compare(a[0], a[1]) is int c4 && c4 >= 0;
                case "startswith": return Text(a[0]).StartsWith(Text(a[1]), StringComparison.OrdinalIgnoreCase);
                case "!startswith": return !Text(a[0]).StartsWith(Text(a[1]), StringComparison.OrdinalIgnoreCase);
                case "endswith": return Text(a[0]).EndsWith(Text(a[1]), StringComparison.OrdinalIgnoreCase);
                case "!endswith": return !Text(a[0]).EndsWith(Text(a[1]), StringComparison.OrdinalIgnoreCase);
                case "contains": return Contains(a[0], a[1]);
                case "!contains": return !Contains(a[0], a[1]);
                case "in": return a[1] is List<object> l1 && l1.Any(v => Equal(a[0], v));
                case "!in": return !(a[1] is List<object> l2 && l2.Any(v => Equal(a[0], v)));
                default: throw new ArgumentException($"Unknown operator '{op}'");
            }
        }

        static object Value(JsonNode node)
        {
            switch (node?.GetValueKind())
            {
                case null: case JsonValueKind.Null: return null;
                case JsonValueKind.True: return true;
                case JsonValueKind.False: return false;
                case JsonValueKind.Number: return node.GetValue<double>();
                case JsonValueKind.Array: return node.AsArray().Select(Value).ToList();
                default: return node.ToString();
            }
        }

        static bool Truth(object v) => v is bool b ? b : v != null;

        static string Text(object v) => v == null ? "" : Convert.ToString(v, CultureInfo.InvariantCulture);

        static double? Number(object v) => v is double d ? d : v is string s && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var p) ? p : null;

        static bool Contains(object a, object b) => a is List<object> list ? list.Any(v => Equal(v, b)) : Text(a).Contains(Text(b), StringComparison.OrdinalIgnoreCase);

        static bool Equal(object a, object b)
        {
            if (a == null || b == null)
            {
                return a == null && b == null;
            }
            if ((a is double || b is double) && Number(a) is double x && Number(b) is double y)
            {
                return x == y;
            }
            return Text(a) == Text(b) || a is bool && string.Equals(Text(a), Text(b), StringComparison.OrdinalIgnoreCase);
        }

        static int? Compare(object a, object b)
        {
            if (a == null || b == null)
            {
                return null;
            }
            if (Number(a) is double x && Number(b) is double y)
            {
                return x.CompareTo(y);
            }
            return string.CompareOrdinal(Text(a), Text(b));
        }
    }
}
