/*
 * Wraps a Query as a catalogue item. It copies the query's id, alias and expression and records
 * the id of the feature type it belongs to; KProject builds these for layers that carry a form id.
 */
using lorledex.entities;
using lorledex.entities.Interfaces;
using System;
using System.Text.Json.Serialization;

namespace lorledex.api.Entities
{
    public class KQuery : ICatalogueItem
    {
        /// <summary>
        /// The Query passed to either constructor; never null, as both constructors throw
        /// ArgumentException on null.
        /// </summary>
        Query _associatedObject;

        #region Catalogue Item Impl

        public override string ToString()
        {
            return Alias;
        }

        [System.ComponentModel.Description("The query id is used for any query integration api calls")]
        [JsonPropertyName("id")]
        public string Id { get; set; }

        [System.ComponentModel.Description("The name of the query")]
        [JsonPropertyName("alias")]
        public string Alias { get; set; }

        [System.ComponentModel.Description("The description of the query")]
        [JsonPropertyName("description")]
        public string Description { get; set; }

        [System.ComponentModel.Description("When the query was created")]
        [JsonPropertyName("created")]
        public string Created { get; set; }

        [System.ComponentModel.Description("When the query was last modified")]
        [JsonPropertyName("modified")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string Modified { get; set; }

        [System.ComponentModel.Description("Who created the query")]
        [JsonPropertyName("created_by")]
        public string CreatedBy { get; set; }

        [System.ComponentModel.Description("Who modified the query last")]
        [JsonPropertyName("modified_by")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string ModifiedBy { get; set; }

        #endregion

        /// <summary>
        /// Id of the feature type or dataset the query belongs to; which source fills it depends on
        /// the constructor used.
        /// </summary>
        public string ParentFeatureTypeId { get; set; }

        public Expression QueryExpression { get; set; }

        /// <summary>
        /// Takes the parent id from the query's own FeatureTypeId; Description and the date
        /// properties are not copied.
        /// </summary>
        public KQuery(Query query)
        {
            if (query == null) { throw new ArgumentException(); }

            _associatedObject = query;

            Id = query.Id;
            Alias = query.Alias;
            ParentFeatureTypeId = query.FeatureTypeId;
            QueryExpression = query.Expression;
        }

        /// <summary>
        /// Takes the parent id from the dataset's Id instead and ignores query.FeatureTypeId. For
        /// example, a dataset "f1" with a query whose FeatureTypeId is "q7" gives
        /// ParentFeatureTypeId "f1".
        /// </summary>
        public KQuery(KDataset profile, Query query)
        {
            if (profile == null || query == null) { throw new ArgumentException(); }

            _associatedObject = query;
            Id = query.Id;
            Alias = query.Alias;
            ParentFeatureTypeId = profile.Id;
            QueryExpression = query.Expression;
        }

        #region ICatalogueItem

        public Query GetAssociatedObject()
        {
            return _associatedObject;
        }

        #endregion
    }
}
