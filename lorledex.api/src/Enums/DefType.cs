/*
 * Kinds of definition, dataset or project, each with a readable Description.
 */
using System.ComponentModel;

namespace lorledex.api.Enums;

public enum DefType
{
    [Description("Dataset definition")]
    Datasets,

    [Description("Project definition")]
    Projects
}
