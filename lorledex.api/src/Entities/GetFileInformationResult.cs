/*
 * Holds the outcome of inspecting an input file. On top of ProcessResult it carries the parsed
 * feature collection, the profile and imported-type JSON text, a feature collection JSON file path
 * and the layer names found.
 */
using lorledex.entities.Base;
using lorledex.entities;
using lorledex.helper;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace lorledex.api.Entities
{
	public class GetFileInformationResult : ProcessResult
    {
        public FeatureCollection FeatureCollection { get; set; }
        public string ProfileJson { get; set; }
        public string FeatureCollectionJsonFile { get; set; }
        public string ImportedTypesJson { get; set; }
        public List<string> Layers { get; set; }
    }
}
