/*
 * Groups a dataset's feature type, lists and queries into one JSON shape, with the key names fixed
 * by the JsonPropertyName attributes: featureType, lists and queries.
 */
using System.Collections.Generic;
using lorledex.entities;
using lorledex.entities.Base;
using lorledex.entities.Enums;
using lorledex.entities.Interfaces;
using System.Text.Json.Serialization;

namespace lorledex.api.Entities
{
    public class DatasetDefinitionWrapper
    {
        [JsonPropertyName("featureType")]
        public FeatureTypeWrapper FeatureType { get; set; }
        [JsonPropertyName("lists")]
        public IEnumerable<ListWrapper> Lists { get; set; }
        [JsonPropertyName("queries")]
        public IEnumerable<QueryWrapper> Queries { get; set; }
    }

}
