/*
 * Unit tests of the api entity types with no server involved. A query expression is read from JSON
 * and rendered both as display text and as parsable text that uses field names. Repeated flavour
 * extraction is checked for duplicate rules, and the reverse-geocode URL is checked under a
 * culture that writes decimals with a comma.
 */
using lorledex.api.Entities;
using System.Globalization;
using System.Text.Json;

namespace lorledex.Tests;

public class ExpressionTests
{
    // A query's filter as the api sends it: (height == 5 && name == "Oak") || planted < today.
    private const string QueryJson = """
        {"_id":"q1","alias":"Tall oaks","feature_type_id":"ft1","expression":
          {"type":"expression","operator":"||","operands":[
            {"type":"expression","operator":"&&","operands":[
              {"type":"expression","operator":"==","operands":[{"type":"field","field":"f1","data_type":"number"},{"type":"value","value":5}]},
              {"type":"expression","operator":"==","operands":[{"type":"field","field":"f2","data_type":"text"},{"type":"value","value":"Oak"}]}]},
            {"type":"expression","operator":"<","operands":[{"type":"field","field":"f3","data_type":"date"},{"type":"placeholder","name":"today","parameters":[],"time_zone_offset":0}]}]}}
        """;

    [Fact]
    public void QueryExpressionIsReadAndWrittenAsText()
    {
        var expression = JsonSerializer.Deserialize<Query>(QueryJson)!.Expression;
        // Only f1 and f2 are named; f3 is left out, which is why only the left operand can be
        // rendered as parsable text.
        var fields = new List<Field>
        {
            new Field { Id = "f1", FieldName = "height" },
            new Field { Id = "f2", FieldName = "name" }
        };
        var nl = Environment.NewLine;

        // Display text keeps field ids rather than names, writes Today for the placeholder, and
        // breaks lines around AND but not around OR.
        Assert.Equal($"f1 = 5{nl}AND{nl}f2 = Oak OR f3 < Today", expression.ToString());
        // The parsable form puts field names in place of ids, brackets each comparison, quotes
        // text and uses == and &&.
        Assert.Equal("((height == 5) && (name == \"Oak\"))", expression.Operands[0].ToParsableString(fields));
        // A placeholder has to be resolved before a calculation is parsed.
        Assert.Throws<ArgumentException>(() => expression.ToParsableString(fields));
        // Copies and JSON round trips keep each operand's own type.
        Assert.Equal(expression.ToString(), JsonSerializer.Deserialize<Expression>(JsonSerializer.Serialize(expression.copy()))!.ToString());
    }

    [Fact]
    public void ExtractingAFlavourAgainCopiesEachRuleOnce()
    {
        // One field with one rule on it, and Flavours starting empty.
        var type = new FeatureType { Alias = "Trees", Fields = [new Field { Id = "f1", Constraints = new FieldConstraint() }],
            Rules = [new FieldRule { FieldId = "f1", TargetId = "f2", ChangeProperty = "vis" }], Flavours = [] };
        // Adding the first "survey" flavour means the second extraction runs while one of that
        // name already exists, and its rules must still hold the single rule only once.
        type.Flavours.Add(type.extractFlavour(type, "survey"));
        Assert.Single(type.extractFlavour(type, "survey").Rules);
    }

    [Fact]
    public void ReverseGeocodeWritesTheCoordinatesWithAPointUnderAnyCulture()
    {
        var culture = CultureInfo.CurrentCulture;
        // German formats 151.2 as "151,2", so the URL ends in "151.2/-33.8" only if the
        // coordinates are formatted independently of the current culture.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            Assert.EndsWith("reverse-geocode/151.2/-33.8", new lorledex.api.DataStoreUrl().GetReverseGeocode(151.2, -33.8)!.AbsoluteUri);
        }
        finally
        {
            // Restoring in finally keeps the German culture from leaking into later code on this
            // thread, even when the assertion fails.
            CultureInfo.CurrentCulture = culture;
        }
    }
}
