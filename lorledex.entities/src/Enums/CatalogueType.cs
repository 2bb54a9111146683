/*
 * Kinds of catalogue item, each with display text in Description. Several members share one text:
 * Dataset, Form and FeatureTypes all read "Dataset", so the text cannot be mapped back to a single
 * member.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace lorledex.entities.Enums
{
    public enum CatalogueType
    {
        [Description("Dataset")]
        Dataset,

        [Description("Dataset")]
        Form,

        [Description("Basemap")]
        Basemap,

        [Description("Project")]
        Project,

        [Description("List")]
        List,

        [Description("User")]
        Device,

        [Description("Import/Export")]
        ImportExport,

        [Description("User group")]
        UserGroup,

        [Description("Dataset")]
        FeatureTypes,

        [Description("Layer")]
        Layer
    }
}
