/*
 * Wraps a Project as a catalogue item and derives LayerItems from its map layers. Each feature
 * layer becomes a KDataset or, when the layer has a form id, a KQuery. RemoveLayer edits the
 * wrapped project in place, dropping the matching map layer, profile rules and label sources for
 * the item's id, then rebuilds LayerItems.
 */
using lorledex.entities;
using lorledex.entities.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace lorledex.api.Entities
{
    public class KProject : ICatalogueItem
    {
        Project _associatedObject;
        /// <summary>
        /// Replaced by a new list on every PopulateLayers call rather than edited, so a list taken
        /// from LayerItems before a removal still holds the old items.
        /// </summary>
        List<ICatalogueItem> _layerItems;

        #region Catalogue Item Impl

        public override string ToString()
        {
            return Alias;
        }

        [System.ComponentModel.Description("The project id is used for any project integration api calls")]
        [JsonPropertyName("id")]
        public string Id { get; set; }

        [System.ComponentModel.Description("The name of the project")]
        [JsonPropertyName("alias")]
        public string Alias { get; set; }

        [System.ComponentModel.Description("The description of the project")]
        [JsonPropertyName("description")]
        public string Description { get; set; }

        [System.ComponentModel.Description("When the project was created")]
        [JsonPropertyName("created")]
        public string Created { get; set; }

        [System.ComponentModel.Description("When the project was last modified")]
        [JsonPropertyName("modified")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string Modified { get; set; }

        [System.ComponentModel.Description("Who created the project")]
        [JsonPropertyName("created_by")]
        public string CreatedBy { get; set; }

        [System.ComponentModel.Description("Who modified the project last")]
        [JsonPropertyName("modified_by")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string ModifiedBy { get; set; }

        #endregion

        public List<ICatalogueItem> LayerItems { get { return _layerItems; } }

        /// <summary>
        /// Throws ArgumentException, not ArgumentNullException, on null. Only Id and Alias are
        /// copied, and the layer list is built right away from the project's map.
        /// </summary>
        public KProject(Project project)
        {
            if (project == null) { throw new ArgumentException(); }

            Id = project.Id;
            Alias = project.Alias;
            _associatedObject = project;

            PopulateLayers();
        }

        #region ICatalogueItem

        public Project GetAssociatedObject()
        {
            return _associatedObject;
        }

        #endregion

        /// <summary>
        /// The argument must not be null when the map has layers, since its Id is read in the
        /// match. With no map or layer list the method returns at once, so profile rules and labels
        /// for that id stay in place too.
        /// </summary>
        public void RemoveLayer(ICatalogueItem layerItem)
        {
            // get the layer item from the map layers
            if (_associatedObject == null || _associatedObject.Map == null || _associatedObject.Map.Layers == null) { return; }

            // Only the first layer with a matching id is removed; any further layers with the same
            // id stay on the map.
            Layer layerToRemove = _associatedObject.Map.Layers.FirstOrDefault(item => item.Id == layerItem.Id);

            if (layerToRemove != null)
            {
                _associatedObject.Map.Layers.Remove(layerToRemove);
            }

            // remove profile rules
            this.RemoveProfileRules(layerItem);

            // remove label styles
            this.RemoveLabelStyles(layerItem);

            this.PopulateLayers();
        }

        private void PopulateLayers()
        {
            List<ICatalogueItem> layerItems = new List<ICatalogueItem>();

            if (_associatedObject != null && _associatedObject.Map != null && _associatedObject.Map.Layers != null)
            {
                // Layers are taken in ascending Zindex, and OrderBy is stable, so layers with
                // equal Zindex keep their map order. A layer with no source or a type other than
                // "feature" adds no item.
                foreach (var layer in _associatedObject.Map.Layers.OrderBy(layer => layer.Zindex))
                {
                    var layerSource = layer.LayerSource;
                    if (layerSource != null)
                    {
                        if (layerSource.Type == "feature")
                        {
                            // Without a form id the layer's feature type id becomes the dataset
                            // id; the built FeatureType has no fields, so the KDataset's Fields is
                            // empty.
                            if (String.IsNullOrEmpty(layerSource.FormId))
                            {
                                layerItems.Add(new KDataset(new FeatureType
                                {
                                    Id = layerSource.FeatureTypeId,
                                    Alias = layerSource.Alias,
                                    Description = layerSource.Description,
                                }));
                            }
                            else
                            {
                                // With a form id, the dataset is keyed on the form id and the
                                // query on the feature type id. For example, FormId "f1" and
                                // FeatureTypeId "q7" give a KQuery with Id "q7" and
                                // ParentFeatureTypeId "f1", because this constructor takes the
                                // parent id from the dataset.
                                layerItems.Add(new KQuery(
                                    new KDataset(
                                        new FeatureType
                                        {
                                            Id = layerSource.FormId,
                                            Alias = layerSource.Alias,
                                            Description = layerSource.Description,
                                        }
                                    ),
                                    new Query
                                    {
                                        Alias = layerSource.Alias,
                                        Id = layerSource.FeatureTypeId,
                                        FeatureTypeId = layerSource.FeatureTypeId
                                    })
                                );
                            }
                        }
                    }
                }
            }

            _layerItems = layerItems;
        }

        /// <summary>
        /// Removes every profile rule whose FeatureTypeId equals the item's id; a null item or a
        /// null rule list does nothing.
        /// </summary>
        private void RemoveProfileRules(ICatalogueItem layerItem)
        {
            if (layerItem == null) { return; }
            if (_associatedObject.ProfileRules == null) { return; }

            // Matches are gathered first and removed in a second pass, so the rule collection is
            // not changed while it is being enumerated.
            List<ProfileRule> rulesToRemove = new List<ProfileRule>();

            foreach (var rule in _associatedObject.ProfileRules)
            {
                if (rule.FeatureTypeId == layerItem.Id)
                {
                    rulesToRemove.Add(rule);
                }
            }

            foreach (var rule in rulesToRemove)
            {
                _associatedObject.ProfileRules.Remove(rule);
            }
        }

        /// <summary>
        /// Same two-pass removal as RemoveProfileRules, applied to the map's label sources; a null
        /// item, map or label list does nothing.
        /// </summary>
        public void RemoveLabelStyles(ICatalogueItem layerItem)
        {
            if (layerItem == null) { return; }
            if (_associatedObject.Map == null || _associatedObject.Map.Labels == null) { return; }

            List<LabelSource> labelsToRemove = new List<LabelSource>();

            foreach (var label in _associatedObject.Map.Labels)
            {
                if (label.FeatureTypeId == layerItem.Id)
                {
                    labelsToRemove.Add(label);
                }
            }

            foreach (var label in labelsToRemove)
            {
                _associatedObject.Map.Labels.Remove(label);
            }
        }
    }
}
