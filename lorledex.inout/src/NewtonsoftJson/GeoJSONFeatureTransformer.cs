using lorledex.inout.NewtonsoftJson.Entities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;

namespace lorledex.inout.NewtonsoftJson
{
    /// <summary>
    /// Principle usage is to traverse the geojson file, filter/change features and write to copy
    /// </summary>
    public class GeoJSONFeatureTransformer : IDisposable
    {
        /// <summary>
        /// The reader is always open; the writer is only created by the two-argument constructor,
        /// so every write checks the write flag first.
        /// </summary>
        private readonly JsonTextReader reader;
        private readonly JsonTextWriter writer;
        private bool write; // this is set when output file exists
        private JObject currentFeature;
        private JArray bbox;
        public bool WriteBBOXsIfMissing { get; set; }


        private bool getToFeatures = true;

        private List<string> propertyNames = new List<string>();

        public GeoJSONFeatureTransformer(string inFile)
        {
            // The reader owns the file stream, so closing the reader in Dispose also releases the
            // input file.
            reader = new JsonTextReader(new StreamReader(new FileStream(inFile, FileMode.Open, FileAccess.Read)));
            reader.MaxDepth = 10000;
            WriteBBOXsIfMissing = false;
        }

        public GeoJSONFeatureTransformer(string inFile, string outFile)
        {
            reader = new JsonTextReader(new StreamReader(new FileStream(inFile, FileMode.Open, FileAccess.Read)));
            reader.MaxDepth = 10000;
            write = true;
            // FileMode.Create truncates an existing output file, so the output path must differ
            // from the input path. The input is closed when the output can't be created.
            try
            {
                writer = new JsonTextWriter(new StreamWriter(new FileStream(outFile, FileMode.Create, FileAccess.Write)));
            }
            catch
            {
                reader.Close();
                throw;
            }
            WriteBBOXsIfMissing = false;
        }

        private JObject CurrentRawFeature
        {
            get
            {
                return currentFeature;
            }
            // Setting a feature also snapshots its property names and may add a missing bbox, so
            // the feature is already complete when it is written.
            set
            {
                currentFeature = value;
                propertyNames.Clear();

                if(currentFeature != null)
                {
                    // A feature whose "properties" is null or absent gets an empty object, so it
                    // can be read and given properties like any other.
                    if (!(currentFeature.GetValue("properties") is JObject))
                    {
                        currentFeature["properties"] = new JObject();
                    }

                    foreach (var p in (currentFeature.GetValue("properties") as JObject).Properties())
                    {
                        propertyNames.Add(p.Name);
                    }

                    // check bbox
                    checkBBox(currentFeature);
                }
            }
        }

        /// <summary>
        /// An existing bbox is never recomputed; one is only added when the feature has none and
        /// has a geometry object with a coordinates array (a geometry collection has none).
        /// </summary>
        private void checkBBox(JObject feature)
        {
            if (WriteBBOXsIfMissing)
            {
                var bbox = feature.GetValue("bbox") as JArray;

                if (bbox == null)
                {
                    var geometry = feature.GetValue("geometry") as JObject;

                    if (geometry == null)
                    {
                        return;
                    }

                    var coordinates = geometry.GetValue("coordinates") as JArray;

                    if (coordinates == null)
                    {
                        return;
                    }

                    bbox = new JArray(buildBBox(coordinates));
                    feature.Add("bbox", bbox);
                }
            }
        }

        /// <summary>
        /// Walks nested coordinate arrays of any depth; at the innermost level only the first two
        /// numbers count as x and y, so any third value such as altitude is ignored.
        /// </summary>
        private double[] buildBBox(JArray coordinates)
        {
            double currentCoordX = 0;
            double currentCoordY = 0;
            // The box starts inverted so the first real point replaces every edge; an empty array
            // returns this inverted box unchanged.
            double[] currentBbox = new double[] {
                double.MaxValue, double.MaxValue, double.MinValue, double.MinValue
            };
            bool pointParsed = false;

            for (int i = 0; i < coordinates.Count; i++)
            {
                if (coordinates[i] is JArray)
                {
                    var subBbox = buildBBox(coordinates[i] as JArray);

                    // Merges a child box, e.g. children (1,2)-(1,2) and (3,0)-(3,0) give
                    // (1,0)-(3,2).
                    currentBbox[0] = Math.Min(currentBbox[0], subBbox[0]);
                    currentBbox[1] = Math.Min(currentBbox[1], subBbox[1]);
                    currentBbox[2] = Math.Max(currentBbox[2], subBbox[2]);
                    currentBbox[3] = Math.Max(currentBbox[3], subBbox[3]);

                }
                else if (i == 0)
                {
                    pointParsed = true;

                    // An integer coordinate such as 5 is stored as a long, so the value is converted
                    // rather than unboxed.
                    currentCoordX = Convert.ToDouble((coordinates[i] as JValue).Value);
                }
                else if (i == 1)
                {
                    pointParsed = true;

                    currentCoordY = Convert.ToDouble((coordinates[i] as JValue).Value);
                }
            }

            if (pointParsed)
            {
                currentBbox[0] = Math.Min(currentBbox[0], currentCoordX);
                currentBbox[1] = Math.Min(currentBbox[1], currentCoordY);
                currentBbox[2] = Math.Max(currentBbox[2], currentCoordX);
                currentBbox[3] = Math.Max(currentBbox[3], currentCoordY);
            }

            return currentBbox;
        }

        /// <summary>
        /// Gets the raw jObject feature (if there current Feature is invalid null is returned
        /// This is mainly for copying features (attaching a feature to a new reader will cause exception as it is attached to another)
        /// </summary>
        /// <returns> a JObject</returns>
        internal object GetRawFeature()
        {
            return CurrentRawFeature;
        }

        /// <summary>
        /// Writes the current feature once more without advancing; Next writes it again before
        /// moving on, so each call adds one extra copy to the output.
        /// </summary>
        internal void WriteCurrentFeatureAgain()
        {
            // Write the feature ONLY when it is valid
            if (write && CurrentRawFeature != null)
            {
                CurrentRawFeature.WriteTo(writer);
            }
        }


        /// <summary>
        /// The current feature, returns null if current state is not a valid geojson feature
        /// To ensure a feature state call next() first or check the return value of the next method
        /// </summary>
        public GeoJSONFeature CurrentFeature
        {
            get
            {
                if (CurrentRawFeature != null)
                {
                    // The wrapper is marked as attached, so a feature writer refuses it; edits
                    // made through it reach the feature that Next will write.
                    return new GeoJSONFeature(CurrentRawFeature, false);
                }
                return null;
            }
        }

        /// <summary>
        /// Goes to the next feature in the geojson file, will also write the previous feature if there is an output file
        /// </summary>
        /// <returns></returns>
        public bool Next()
        {
            // String constants
            var featurePath = "features";
            var bboxPath = "bbox";

            // On the first call the reader skips to the "features" array, keeping a top-level bbox
            // found earlier, and the output header is written.
            if (this.getToFeatures)
            {
                // Read the first token
                reader.Read();

                // If neither "features" nor "bbox" is ever found, the loop stops at the end of the
                // input and no feature is read.
                while (!reader.Path.Equals(featurePath) && !reader.Path.Equals(bboxPath))
                {
                    if (!reader.Read())
                    {
                        break;
                    }
                }

                if (reader.Path.Equals(bboxPath))
                {
                    // read first
                    reader.Read();

                    // JObject and JArray loads stop on the last token of what they loaded, so the
                    // reader still sits inside the bbox array until it is advanced.
                    bbox = JArray.Load(reader);
                    while (!reader.Path.Equals(featurePath))
                    {
                        if (!reader.Read())
                        {
                            break;
                        }
                    }
                }

                // The two reads move from the property name past the array start onto the first
                // feature, or onto the array end when the array is empty.
                reader.Read();
                reader.Read();

                this.getToFeatures = false;

                if (write)
                {
                    writeFeatureCollectionToFeatures(writer, bbox);
                }
            }

            // Write current Feature before going to the next
            if (write && CurrentRawFeature != null)
            {
                // Writing the previous feature here, before loading the next, lets the caller edit
                // the current feature up to the following Next call.
                CurrentRawFeature.WriteTo(writer);
            }

            if (reader.TokenType == JsonToken.StartObject)
            {
                CurrentRawFeature = JObject.Load(reader);
                // Advances past the feature's end so the next call sees either another StartObject
                // or the end of the array.
                reader.Read();
                return true;
            }
            // when no more features, close un-ended objects
            else
            {
                if (write)
                {
                    // a feature collection could have the bbox after the features array ('features' key is empty)
                    if (bbox == null)
                    {
                        // The reader looks ahead for a trailing bbox and loads it when found.
                        while (!reader.Path.Equals(bboxPath))
                        {
                            if (!reader.Read())
                            {
                                break;
                            }
                            // should end here if no bbox is present
                        }

                        if (reader.Path.Equals(bboxPath))
                        {
                            reader.Read();
                            bbox = JArray.Load(reader);
                        }
                    }
                    else
                    {
                        // no need to write bbox since we already encountered it at the top of our FeatureCollection object
                        bbox = null;
                    }
                    writeFeatureCollectionAfterFeatures(writer, bbox);
                }

                return false;
            }
        }

        private static void writeFeatureCollectionToFeatures(JsonTextWriter jsonWriter, JArray bbox)
        {
            jsonWriter.WriteStartObject();
            jsonWriter.WritePropertyName("type");
            jsonWriter.WriteValue("FeatureCollection");

            // The CRS block is always written as CRS84, whatever the input declared.
            jsonWriter.WritePropertyName("crs");
            jsonWriter.WriteStartObject();
            jsonWriter.WritePropertyName("type");
            jsonWriter.WriteValue("name");
            jsonWriter.WritePropertyName("properties");
            jsonWriter.WriteStartObject();
            jsonWriter.WritePropertyName("name");
            jsonWriter.WriteValue("urn:ogc:def:crs:OGC:1.3:CRS84");
            jsonWriter.WriteEndObject();
            jsonWriter.WriteEndObject();

            if (bbox != null)
            {
                jsonWriter.WritePropertyName("bbox");
                bbox.WriteTo(jsonWriter);
            }

            jsonWriter.WritePropertyName("features");
            jsonWriter.WriteStartArray();
        }

        private static void writeFeatureCollectionAfterFeatures(JsonTextWriter jsonWriter, JArray bbox)
        {
            jsonWriter.WriteEndArray();

            if (bbox != null)
            {
                jsonWriter.WritePropertyName("bbox");
                bbox.WriteTo(jsonWriter);
            }

            jsonWriter.WriteEndObject();
        }

        /// <summary>
        /// Disposing without calling Next until it returns false leaves the features array and the
        /// collection object unclosed in the output.
        /// </summary>
        void IDisposable.Dispose()
        {
            // Making sure we clean up...
            reader.Close();
            ((IDisposable)reader).Dispose();

            if (writer != null)
            {
                writer.Flush();
                writer.Close();
                ((IDisposable)writer).Dispose();
            }
        }
    }
}
