using lorledex.inout.NewtonsoftJson.Entities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;

namespace lorledex.inout.NewtonsoftJson
{
    /// <summary>
    /// Principle usage is to write new geojson features to file,
    /// You will have to write a GeoJSONFeature json object yourself and write that to the class which updates it's metadata
    /// </summary>
    public class GeoJSONFeatureWriter : IDisposable
    {
        /// <summary>
        /// The header is written in the constructor, so the output is a valid collection only after
        /// close or Dispose.
        /// </summary>
        private readonly JsonTextWriter writer;
        /// <summary>
        /// Nothing ever assigns this field, so no bbox is written at either end.
        /// </summary>
        private JArray bbox;
        public bool WriteBBOXsIfMissing { get; set; }

        public GeoJSONFeatureWriter(string outFile)
        {
            writer = new JsonTextWriter(new StreamWriter(new FileStream(outFile, FileMode.Create, FileAccess.Write)));
            WriteBBOXsIfMissing = false;
            writeFeatureCollectionToFeatures(writer, bbox);
        }

        private bool closed = false;

        /// <summary>
        /// Please call close after writing the things from features, otherwise the geojson will not be valid
        /// </summary>
        public void close()
        {
            if (!closed)
            {
                closed = true;
                writeFeatureCollectionAfterFeatures(writer, bbox);
                writer.Flush();
                writer.Close();
                ((IDisposable)writer).Dispose();
            }
        }


        /// <summary>
        /// A feature that already has a bbox keeps it; otherwise a box is computed from the
        /// geometry coordinates, but only when the geometry is an object with a coordinates array.
        /// </summary>
        private void checkBBox(JObject feature)
        {
            if (WriteBBOXsIfMissing)
            {
                var bbox = feature.GetValue("bbox") as JArray;

                if(bbox == null)
                {
                    var geometry = feature.GetValue("geometry") as JObject;

                    if(geometry == null)
                    {
                        return;
                    }

                    var coordinates = geometry.GetValue("coordinates") as JArray;

                    if(coordinates == null)
                    {
                        return;
                    }

                    bbox = new JArray(buildBBox(coordinates));
                    feature.Add("bbox", bbox);
                }
            }
        }

        /// <summary>
        /// Walks the nested arrays; at the innermost level only the first two numbers count as x
        /// and y, and an empty array gives back the inverted starting box.
        /// </summary>
        private double[] buildBBox(JArray coordinates)
        {
            double currentCoordX = 0;
            double currentCoordY = 0;
            double[] currentBbox = new double[] {
                double.MaxValue, double.MaxValue, double.MinValue, double.MinValue
            };
            bool pointParsed = false;

            for(int i = 0; i < coordinates.Count; i++)
            {
                if(coordinates[i] is JArray)
                {
                    var subBbox = buildBBox(coordinates[i] as JArray);

                    currentBbox[0] = Math.Min(currentBbox[0], subBbox[0]);
                    currentBbox[1] = Math.Min(currentBbox[1], subBbox[1]);
                    currentBbox[2] = Math.Max(currentBbox[2], subBbox[2]);
                    currentBbox[3] = Math.Max(currentBbox[3], subBbox[3]);

                }
                else if (i == 0)
                {
                    pointParsed = true;

                    // An integer coordinate such as 5 is stored as a long, so the value is
                    // converted rather than unboxed.
                    currentCoordX = Convert.ToDouble((coordinates[i] as JValue).Value);
                }
                else if(i  == 1)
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
        /// Adds a feature to geojson feature, former features arent updated in the bbox section (if present), only the new one is taken into account
        /// </summary>
        /// <param name="feature"></param>
        /// <returns>Returns true if feature is valid, otherwise it returns false and the feature is not added to the target geojson file</returns>
        /// <exception cref="ArgumentException"></exception>
        public bool AddFeature(GeoJSONFeature feature)
        {
            // Attached features belong to a transformer's feature, so they must be copied before
            // they can be written here.
            if (feature.attachedToReader)
            {
                throw new ArgumentException("This feature is attached to a feature transformer, use the copy functions to use with a feature writer");
            }

            var rawFeature = feature.GetRawFeature() as JObject;

            // Features must be objects (they can't be something else), although if feature is null they will not write it to file and return false instead
            if (rawFeature != null)
            {
                // The bbox is added to the caller's object itself, so the feature passed in is
                // changed as well.
                checkBBox(rawFeature);
                rawFeature.WriteTo(writer);
                return true;
            }

            return false;
        }

        private static void writeFeatureCollectionToFeatures(JsonTextWriter jsonWriter, JArray bbox)
        {
            jsonWriter.WriteStartObject();
            jsonWriter.WritePropertyName("type");
            jsonWriter.WriteValue("FeatureCollection");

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
            // Write all things to close to features
            jsonWriter.WriteEndArray();

            if (bbox != null)
            {
                jsonWriter.WritePropertyName("bbox");
                bbox.WriteTo(jsonWriter);
            }

            jsonWriter.WriteEndObject();
        }

        /// <summary>
        /// Dispose closes the output when the caller has not, so a using block always ends with a
        /// complete collection.
        /// </summary>
        void IDisposable.Dispose()
        {
            // Making sure we clean up
            if (!closed)
            {
                close();
            }
        }
    }
}
