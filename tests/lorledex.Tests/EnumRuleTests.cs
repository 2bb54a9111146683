/*
 * Checks that text maps back to an enum member through the attribute named in the second type
 * argument, and that text with no matching attribute value throws ArgumentException. It also
 * checks that the import log path uses the log file name when one is given, and otherwise builds a
 * name from the dataset.
 */
using lorledex.entities.Attributes;
using lorledex.entities.Enums;
using lorledex.helper;
using System.ComponentModel;

namespace lorledex.Tests;

public class EnumRuleTests
{
    [Fact]
    public void ActionTextIsReadFromTheDescription()
    {
        Assert.Equal(ImportAction.Update, "update_nominated".GetEnumFromAttributeValue<ImportAction, DescriptionAttribute>());
    }

    [Fact]
    public void ListValueTextIsReadFromTheListValueAttribute()
    {
        Assert.Equal(ExportListAliasEnum.Display, "display".GetEnumFromAttributeValue<ExportListAliasEnum, ListValueAttribute>());
    }

    [Fact]
    public void UnknownTextThrows()
    {
        Assert.Throws<ArgumentException>(() => "merge".GetEnumFromAttributeValue<ImportAction, DescriptionAttribute>());
        // The match is case-sensitive: "Display" throws here while "display" resolves in the
        // previous test.
        Assert.Throws<ArgumentException>(() => "Display".GetEnumFromAttributeValue<ExportListAliasEnum, ListValueAttribute>());
    }

    [Fact]
    public void ImportLogPathTakesTheLogFileNameElseTheDataset()
    {
        // With a null log file name, the dataset "trees" and the Csv type give
        // "trees_import_log.csv" inside the folder.
        Assert.Equal(Path.Combine("logs", "trees_import_log.csv"), FileHelper.GetFullImportLogFilePath(ImportExportFileType.Csv, "trees", "logs", null));
        Assert.Equal(Path.Combine("logs", "mine.gpkg"), FileHelper.GetFullImportLogFilePath(ImportExportFileType.GeoPackage, "trees", "logs", "mine.gpkg"));
    }
}
