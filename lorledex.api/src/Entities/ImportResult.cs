/*
 * Describes the result of an import: the imported feature type and feature collection, their JSON
 * forms and file paths, and flags derived from the type's fields and the collection's geometry
 * type.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using lorledex.entities;
using lorledex.entities.Base;
using lorledex.helper;

namespace lorledex.api.Entities
{
    public class ImportResult : ResultBase
    {
        string _featureCollectionJsonFile;

        public object ResultData { get; set; }
        public FeatureType ImportedFeatureType { get; set; }
        public FeatureCollection ImportedFeatureCollection { get; set; }
        public string ProfileJson { get; set; }
        public string FeatureCollectionJsonFile { get { return _featureCollectionJsonFile; } set { _featureCollectionJsonFile = value; } }
        public string FeatureTypeJsonFile { get; set; }
        public string ImportedTypesJson { get; set; }
        /// <summary>
        /// True when the imported feature type has a field whose Id is exactly "_id". A null type
        /// or a null field list gives false rather than throwing.
        /// </summary>
        public bool HasLorledexIdField 
        { 
            get
            {
                if (ImportedFeatureType == null || ImportedFeatureType.Fields == null) return false;
                
                return (
                    ImportedFeatureType.Fields.FirstOrDefault(item => item.Id == "_id") != null
                    );
            } 
        }
        /// <summary>
        /// Same check as HasLorledexIdField but for the "_parent_id" field; the match is
        /// case-sensitive, so "_Parent_Id" would not count.
        /// </summary>
        public bool HasLorledexParentIdField
        {
            get
            {
                if (ImportedFeatureType == null || ImportedFeatureType.Fields == null) return false;

                return (
                    ImportedFeatureType.Fields.FirstOrDefault(item => item.Id == "_parent_id") != null
                    );
            }
        }
        /// <summary>
        /// False for a null collection, a null or empty GeometryType, or the literal "None"; any
        /// other value, such as "Point", counts as geometry.
        /// </summary>
        public bool HasGeometry
        {
            get { return ImportedFeatureCollection != null && !String.IsNullOrEmpty(ImportedFeatureCollection.GeometryType) && ImportedFeatureCollection.GeometryType != "None"; }
        }
        public string LatitudeFieldName { get; set; }
        public string LongitudeFieldName { get; set; }
    }
}
