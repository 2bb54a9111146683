/*
 * Wraps a FeatureType as a catalogue item for the API. It copies the type's id and alias, turns
 * each of its fields into a KField, and keeps the source object for GetAssociatedObject.
 * DatasetDetailsWrapper pairs such a dataset with its lists under the "details" and "lists" JSON
 * keys.
 */
using lorledex.entities;
using lorledex.entities.Interfaces;
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace lorledex.api.Entities
{
    public class KDataset : ICatalogueItem
    {
        /// <summary>
        /// The FeatureType this dataset was built from; never null, since both constructors throw
        /// on a null argument.
        /// </summary>
        FeatureType _associatedObject;
        string _featureCollectionJson;
        string _externalIdFieldId;

        #region Catalogue Item

        public override string ToString()
        {
            return Alias;
        }

        /// <summary>
        /// Serialized as "id"; the Description attribute text documents the property and has no
        /// effect on System.Text.Json output.
        /// </summary>
        [System.ComponentModel.Description("The dataset id is used for any dataset integration api calls")]
        [JsonPropertyName("id")]
        public string Id { get; set; }

        [System.ComponentModel.Description("The name of the dataset")]
        [JsonPropertyName("alias")]
        public string Alias { get; set; }

        [System.ComponentModel.Description("The description of the dataset")]
        [JsonPropertyName("description")]
        public string Description { get; set; }

        [System.ComponentModel.Description("When the dataset was created")]
        [JsonPropertyName("created")]
        public string Created { get; set; }

        /// <summary>
        /// Left out of serialized JSON while null, as is ModifiedBy; the other catalogue properties
        /// are written even when null.
        /// </summary>
        [System.ComponentModel.Description("When the dataset was last modified")]
        [JsonPropertyName("modified")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string Modified { get; set; }

        [System.ComponentModel.Description("Who created the dataset")]
        [JsonPropertyName("created_by")]
        public string CreatedBy { get; set; }

        [System.ComponentModel.Description("Who modified the dataset last")]
        [JsonPropertyName("modified_by")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string ModifiedBy { get; set; }

        #endregion

        [System.ComponentModel.Description("Fields")]
        [JsonPropertyName("fields")]
        public List<KField> Fields { get; set; }
        /// <summary>
        /// Only the second constructor sets this; with the first it stays null.
        /// </summary>
        public string FeatureCollectionJson { get { return _featureCollectionJson; } }
        public string ExternalIdFieldId { get { return _externalIdFieldId; } }

        /// <summary>
        /// Description, Created and the other catalogue properties are not copied and stay null. A
        /// null Fields list on the type gives an empty Fields list, and each Field becomes a KField
        /// in the same order.
        /// </summary>
        public KDataset(FeatureType featureType)
        {
            if (featureType == null) { throw new ArgumentNullException("feature type"); }

            _associatedObject = featureType;

            Id = featureType.Id;
            Alias = featureType.Alias;

            Fields = new List<KField>();
            if (featureType.Fields != null)
            {
                featureType.Fields.ForEach(f => { Fields.Add(new KField(f)); });
            }
        }

        /// <summary>
        /// Does the same as the single-argument constructor and also keeps the given feature
        /// collection JSON, which may itself be null.
        /// </summary>
        public KDataset(FeatureType featureType, string featureCollectionJson)
        {
            if (featureType == null) { throw new ArgumentNullException("feature type"); }

            _associatedObject = featureType;
            _featureCollectionJson = featureCollectionJson;

            Id = featureType.Id;
            Alias = featureType.Alias;

            Fields = new List<KField>();
            if (featureType.Fields != null)
            {
                featureType.Fields.ForEach(f => { Fields.Add(new KField(f)); });
            }
        }

        #region ICatalogueItem

        public FeatureType GetAssociatedObject()
        {
            return _associatedObject;
        }

        #endregion

        public bool correctFieldsIndicesForAllQueries(Query[] queries)
        { 
            return false;
        }
    }

    public class DatasetDetailsWrapper
    {
        [JsonPropertyName("details")]
        public KDataset Details { get; set; }
        [JsonPropertyName("lists")]
        public IEnumerable<KList> Lists { get; set; }
    }
}
