/*
 * Rewrites GeoJSON files and reads GDAL's ogrinfo summary text for the import, export, refresh,
 * merge and replicate flows. The prepare methods stream features one at a time, either through
 * GeoJSONFeatureTransformer or through a JsonTextReader and JsonTextWriter pair. Along the way
 * they drop or re-key properties, coerce values with dealWithType, and copy each element of
 * array-typed properties into a side file per field, whose paths and counts return in an
 * ExportPreparationResult. ParseOgrInfo turns the ogrinfo text into a FeatureCollection, which
 * CreateFeatureType turns into a FeatureType with default map settings and styles. GetGDALSQL
 * builds a SELECT with casts chosen per field type. Every member is static and no state survives
 * between calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using lorledex.api.Entities;
using lorledex.api.Helpers;
using lorledex.entities.Enums;
using lorledex.entities.Strings;
using lorledex.helper;
using lorledex.interfaces;
using lorledex.inout.Interfaces;
using lorledex.inout.NewtonsoftJson.Entities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace lorledex.inout.NewtonsoftJson
{
    /// <summary>
    /// Holds only static methods and no fields, so each call works purely on its arguments and the
    /// files they name.
    /// </summary>
    public class GDALWorker
    {
        /// <summary>
        /// The input is streamed to WorkingFile, and each feature keeps only export fields and
        /// system columns. Each element of an Array field's value also becomes its own feature in a
        /// side file next to the working file, whose name is the root name plus "_" plus the
        /// FieldName. For example, with rootFileName "data.geojson" and field "Tags", the side file
        /// is "data_Tags.geojson". Side writers are closed before returning, and the transformer is
        /// disposed as the method exits.
        /// </summary>
        public static ExportPreparationResult prepareForReplicate(string inFile, string outFolder, string rootFileName,
            Field[] exportFields)
        {
            // The check runs before the folder or any file is created, so a bad call leaves
            // nothing behind on disk.
            if (exportFields == null)
            {
                throw new ArgumentNullException(nameof(exportFields));
            }

            var result = new ExportPreparationResult();
            result.InFile = inFile;
            result.WorkingFolder = outFolder;
            result.WorkingFile = Path.Combine(outFolder, rootFileName);

            // CreateDirectory also creates missing parent folders, so a nested outFolder works on
            // first use.
            if (!Directory.Exists(outFolder))
            {
                Directory.CreateDirectory(outFolder);
            }

            //file by array property
            var arrayFields = exportFields.Where(f => f.DataType == FieldDataTypes.Array).ToList();
            // Keyed by property id. A key being present means that field's side file already
            // exists, so each array field opens exactly one writer however many features carry it.
            var jsonArraysWriterMap = new Dictionary<string, GeoJSONFeatureWriter>();
            // Has one entry per side file, in the order the array fields are first met in the
            // data. Count totals the elements written to that file.
            var listPropertyResults = new List<ArrayPropertyResult>();

            // Export fields and system columns are kept on the main features; every other property
            // is removed further down.
            var keptFields = new List<Field>(exportFields);
            // Only Id matters for the removal test below. That is why the other system columns are
            // given no DataType.
            keptFields.Add(new Field()
                { Id = "_id", FieldName = "_id", DataType = FieldDataTypes.Text }); //include id for MergeFeatures
            keptFields.Add(new Field() { Id = "_created", FieldName = "_created" });
            keptFields.Add(new Field() { Id = "_created_by", FieldName = "_created_by" });
            keptFields.Add(new Field() { Id = "_modified", FieldName = "_modified" });
            keptFields.Add(new Field() { Id = "_modified_by", FieldName = "_modified_by" });
            keptFields.Add(new Field() { Id = "_sync_date", FieldName = "_sync_date" });
            keptFields.Add(new Field() { Id = "_parent_id", FieldName = "_parent_id" });

            // The using declaration disposes the transformer when the method returns, which is
            // after the side writers are closed at the end.
            using var trans = new GeoJSONFeatureTransformer(inFile, result.WorkingFile);
            // Set before the first Next call so that it applies to every feature read.
            trans.WriteBBOXsIfMissing = true;
            // Changes are made to CurrentFeature in place. No explicit write call appears in this
            // loop.
            while (trans.Next())
            {
                var feature = trans.CurrentFeature;
                var propertiesNames = feature.PropertyNames;
                for (var j = 0; j < propertiesNames.Length; j++)
                {
                    var prop = propertiesNames[j];
                    // This is a linear search by Id for each property. A null result means the
                    // property is ordinary and only faces the removal test.
                    var associatedField = arrayFields.FirstOrDefault(item => item.Id == prop);
                    if (associatedField != null)
                    {
                        //this is an array field
                        if (!jsonArraysWriterMap.ContainsKey(prop))
                        {
                            //create file
                            var workFile =
                                Path.Combine(outFolder,
                                    Path.GetFileNameWithoutExtension(rootFileName) + "_" + associatedField.FieldName +
                                    Path.GetExtension(rootFileName));
                            // Registered with Count 0. PropertyName is the field Id, which equals
                            // prop because the field was found with Id == prop.
                            listPropertyResults.Add(new ArrayPropertyResult()
                            {
                                PropertyName = associatedField.Id, WorkingFile = workFile,
                                FieldInputType = associatedField.InputType
                            });
                            jsonArraysWriterMap.Add(prop,
                                new GeoJSONFeatureWriter(workFile));
                        }

                        var writer = jsonArraysWriterMap[prop];
                        // Found whenever the writer exists, because both were added in the same
                        // branch with PropertyName equal to prop.
                        var associatedListProperty = listPropertyResults.FirstOrDefault(f => f.PropertyName == prop);
                        //write out feature multiple times into other file
                        if (feature.GetProperty(prop) is object[] arr)
                        {
                            // Only object[] values are split. A scalar or null value writes
                            // nothing, yet the side file was still created above on first sight of
                            // the property.
                            for (var c = 0; c < arr.Length; c++)
                            {
                                // Each element gets its own feature built from a geometry copy,
                                // the parent's _id and the single element. For example, Tags
                                // ["a","b","c"] writes three features and adds 3 to Count.
                                var newFeature = feature.copyGeometry();
                                newFeature.AddProperty("_id", feature.GetProperty("_id"));
                                newFeature.AddProperty(prop, arr[c]);
                                writer.AddFeature(newFeature);
                                if (associatedListProperty != null)
                                {
                                    associatedListProperty.Count += 1;
                                }
                            }
                        }
                    }

                    //delete if unwanted
                    if (keptFields.All(f => !f.Id.Equals(prop)))
                    {
                        // Array properties belong to exportFields, so they stay on the main
                        // feature as well as being copied out. Only names matching no kept Id are
                        // removed.
                        feature.RemoveProperty(propertiesNames[j]);
                    }
                }
            }

            // Closes the side files only. The main working file belongs to trans, which is
            // disposed after the return below.
            jsonArraysWriterMap.Values.ToList().ForEach(w => w.close());
            result.ArrayPropertyResults = listPropertyResults.ToArray();

            return result;
        }

        /// <summary>
        /// Returns null when the name is empty or dataSet or its Fields is null. Otherwise it
        /// builds a FeatureType from the parsed field tuples, the initial view, the extent, one
        /// style sheet and default styles picked from the geometry type text.
        /// </summary>
        public static FeatureType CreateFeatureType(string featureTypeName,
            FeatureCollection dataSet)
        {
            FeatureType result = null;
            if (!string.IsNullOrEmpty(featureTypeName) && dataSet != null && dataSet.Fields != null)
            {
                result = new FeatureType()
                {
                    Id = Guid.NewGuid().ToString(),
                    Alias = featureTypeName,
                    Created = DateTime.Now,
                    Description = dataSet.Description,
                    Modified = null,
                    CreatedBy = AuthHelper.GetEditingUsername(),
                    ModifiedBy = null,
                    Fields = new List<Field>(),
                    Rules = new List<FieldRule>(),
                    SubForms = null
                };
                // The tuple is read in ParseOgrInfo's order. Item1, the cleaned id, serves as both
                // Id and FieldName, and Item2, the raw name, becomes the Label. Every field starts
                // editable, visible and optional, with its JSON type and input type mapped from
                // the OGR type text in Item3.
                dataSet.Fields.ForEach(sf =>
                {
                    var newField = new Field()
                    {
                        Id = sf.Item1,
                        FieldName = sf.Item1,
                        Label = sf.Item2,
                        DataType = OgrTypeMapper.OgrTypeToJSONType(sf.Item3),
                        DataTypeWidth = sf.Item4,
                        DataTypePrecision = sf.Item5,
                        Constraints = new FieldConstraint()
                        {
                            Editible = true,
                            Visible = true,
                            Required = false
                        },
                        InputType = OgrTypeMapper.OgrTypeToInputType(sf.Item3)
                    };
                    result.Fields.Add(newField);
                });

                // The centre and zoom come from InitX, InitY and InitZoomLevel, which
                // prepareForImport fills from the first feature.
                result.DefaultMapSettings = new MapSettings()
                {
                    CenterX = dataSet.InitX,
                    CenterY = dataSet.InitY,
                    ZoomLevel = dataSet.InitZoomLevel,
                    MinZoomLevel = MapDefaults.MinZoomLevel,
                    MaxZoomLevel = MapDefaults.MaxZoomLevel
                };
                // ParseOgrInfo and parseCoordinates already store the extent as min and max, so no
                // ordering is needed here.
                result.Bounds = new MapBounds()
                {
                    XMin = dataSet.XMin,
                    YMin = dataSet.YMin,
                    XMax = dataSet.XMax,
                    YMax = dataSet.YMax
                };
                // DefaultStyle starts empty and is filled only by the geometry checks below.
                result.StyleSheet = new StyleSheet()
                {
                    Id = Guid.NewGuid().ToString(),
                    Name = "Style sheet",
                    DefaultStyle = new FeatureStyle()
                };
                // The flavour list holds this same StyleSheet instance, and DefaultStyleId points
                // at it.
                result.StyleFlavours = new FeatureTypeStyleFlavours()
                {
                    Styles = new List<StyleSheet>(), DefaultStyleId = result.StyleSheet.Id
                };
                result.StyleFlavours.Styles.Add(result.StyleSheet);

                // The matching is case-insensitive substring matching, so "Multi Polygon" and "3D
                // Line String" match. Text containing "unknown" matches all three branches and
                // yields symbol, line and region styles with AllowedGeometryTypes
                // ["point","line","polygon"]. An empty GeometryType leaves AllowedGeometryTypes
                // unset.
                if (!string.IsNullOrEmpty(dataSet.GeometryType))
                {
                    var geomTypes = new List<string>();
                    //default styles
                    if (dataSet.GeometryType.ToLower().Contains("point") ||
                        dataSet.GeometryType.ToLower().Contains("unknown"))
                    {
                        result.StyleSheet.DefaultStyle.SymbolStyle = new SymbolStyle()
                        {
                            FillColour = "rgba(0,0,255,.5)",
                            OutlineColour = "rgba(0,0,255,1)",
                            OutlineWidth = 1,
                            ShapeType = "circle",
                            SymbolSize = new SymbolSize() { Width = 16, Hieght = 16 }
                        };
                        geomTypes.Add("point");
                    }

                    if (dataSet.GeometryType.ToLower().Contains("line") ||
                        dataSet.GeometryType.ToLower().Contains("unknown"))
                    {
                        result.StyleSheet.DefaultStyle.LineStyle = new LineStyle()
                        {
                            Colour = "rgba(0,0,255,1)", Width = 2
                        };
                        geomTypes.Add("line");
                    }

                    if (dataSet.GeometryType.ToLower().Contains("polygon") ||
                        dataSet.GeometryType.ToLower().Contains("unknown"))
                    {
                        result.StyleSheet.DefaultStyle.RegionStyle = new RegionStyle
                        {
                            FillColour = "rgba(0,0,255,.5)",
                            OutlineColour = "rgba(0,0,255,1)",
                            OutlineWidth = 1
                        };
                        geomTypes.Add("polygon");
                    }

                    // A type that matches none of the branches, such as "None", gives an empty
                    // list and no default symbol, line or region style.
                    result.AllowedGeometryTypes = geomTypes;
                }
            }

            return result;
        }

        /// <summary>
        /// Both public overloads pass false for useSingleQuotes, so identifiers are always
        /// double-quoted. This overload passes an empty where clause, which leaves the query
        /// without a trailing clause.
        /// </summary>
        public static string GetGDALSQL(Field[] orderedFields,
            FieldTransformationOptions[] transformOptions, string tableName)
        {
            return getGDALSQLParameters(orderedFields, "", false, transformOptions, tableName);
        }

        /// <summary>
        /// whereClause is appended as given after the quoted table name, so it must carry its own
        /// WHERE keyword.
        /// </summary>
        public static string GetGDALSQL(Field[] orderedFields, string whereClause,
            FieldTransformationOptions[] transformOptions, string tableName)
        {
            return getGDALSQLParameters(orderedFields, whereClause, false, transformOptions, tableName);
        }

        /// <summary>
        /// Tokens are split on spaces and line breaks. Tokens 0 and 1 form the first corner and
        /// tokens 3 and 4 the second, and token 2 is never read. For example, "10 20 0\n5 25 0"
        /// gives XMin 5, YMin 20, XMax 10, YMax 25. Fewer than five tokens throws, and so does a
        /// token that is not an invariant-culture number.
        /// </summary>
        public static void parseCoordinates(FeatureCollection featureCollection, string coords)
        {
            var parts = coords.Split(new[] { " ", "\n", "\r" }, StringSplitOptions.RemoveEmptyEntries);
            var x1 = double.Parse(parts[0], CultureInfo.InvariantCulture);
            var y1 = double.Parse(parts[1], CultureInfo.InvariantCulture);

            var x2 = double.Parse(parts[3], CultureInfo.InvariantCulture);
            var y2 = double.Parse(parts[4], CultureInfo.InvariantCulture);

            featureCollection.XMin = Math.Min(x1, x2);
            featureCollection.YMin = Math.Min(y1, y2);

            featureCollection.XMax = Math.Max(x1, x2);
            featureCollection.YMax = Math.Max(y1, y2);
        }

        /// <summary>
        /// Returns the first layer's name from the "1: " line, up to the end of that line, without
        /// its trailing parenthesised part. For example, "1: roads (Line String)" gives "roads".
        /// When there is no "1: " line, the fixed name below is returned.
        /// </summary>
        public static string ParseLayerName(string ogrInfo)
        {
            if (string.IsNullOrEmpty(ogrInfo))
            {
                throw new ArgumentNullException(nameof(ogrInfo));
            }

            var str = "1: ";
            var indexOf = ogrInfo.IndexOf(str);
            if (indexOf > -1)
            {
                var result = ogrInfo.Substring(indexOf + str.Length);
                if (result.IndexOf("\n") > -1)
                {
                    result = result.Substring(0, result.IndexOf("\n"));
                }

                // LastIndexOf cuts only the final " (" part, so "a (b) (Point)" keeps "a (b)".
                if (result.LastIndexOf(" (") > -1)
                {
                    result = result.Substring(0, result.LastIndexOf(" ("));
                }

                return result;
            }

            return "OGRGeoJSON";
        }
        
        /// <summary>
        /// Looks for "1: ", "2: " and so on, each searched from the start of the text, and stops at
        /// the first number not found. Unlike ParseLayerName, the geometry suffix is kept. For
        /// example, "1: roads (Line String)\n2: rivers\n" gives ["roads (Line String)", "rivers"].
        /// The list is empty when "1: " is absent.
        /// </summary>
        public static List<string> ParseLayerNames(string ogrInfo){
            if (string.IsNullOrEmpty(ogrInfo))
            {
                throw new ArgumentNullException(nameof(ogrInfo));
            }

            var layerNames = new List<string>();

            var layerNum = 1;
            var str = $"{layerNum}: ";
            var indexOf = ogrInfo.IndexOf(str);

            while (indexOf > -1)
            {
                // The name runs from just after the marker to the first "\n" found after the
                // marker, and is then trimmed.
                var layerName = ogrInfo.Substring(indexOf + str.Length, ogrInfo.IndexOf("\n", indexOf) - indexOf - str.Length).Trim();
                layerNames.Add(layerName);
                layerNum++;
                str = $"{layerNum}: ";
                indexOf = ogrInfo.IndexOf(str);
            }

            return layerNames;
        }

        /// <summary>
        /// Passes false, so a "Layer SRS WKT:" label without any closing "]" in the text throws.
        /// </summary>
        public static FeatureCollection ParseOgrInfo(string ogrInfo)
        {
            return ParseOgrInfo(ogrInfo, false);
        }

        /// <summary>
        /// Each header value is the text between its label and the next "\n", trimmed. A missing
        /// label leaves that property at its default. The extent, the coordinate system and the
        /// field list are then parsed in turn.
        /// </summary>
        public static FeatureCollection ParseOgrInfo(string ogrInfo, bool ignoreCoordinateSystem)
        {
            if (string.IsNullOrEmpty(ogrInfo))
            {
                throw new ArgumentNullException(nameof(ogrInfo));
            }

            var result = new FeatureCollection();

            var str = "Layer name:";
            var indexOf = ogrInfo.IndexOf(str);
            if (indexOf > -1)
            {
                result.Alias = ogrInfo.Substring(indexOf + str.Length, ogrInfo.IndexOf("\n", indexOf) - indexOf - str.Length).Trim();
            }

            str = "Geometry:";
            indexOf = ogrInfo.IndexOf(str);
            if (indexOf > -1)
            {
                result.GeometryType = ogrInfo.Substring(indexOf + str.Length, ogrInfo.IndexOf("\n", indexOf) - indexOf - str.Length).Trim();
            }

            str = "Feature Count:";
            indexOf = ogrInfo.IndexOf(str);
            if (indexOf > -1)
            {
                var featureCountText = ogrInfo.Substring(indexOf + str.Length, ogrInfo.IndexOf("\n", indexOf) - indexOf - str.Length)
                    .Trim();
                // int.Parse throws when the count text is not a plain integer.
                result.FeatureCount = int.Parse(featureCountText);
            }

            str = "Extent:";
            indexOf = ogrInfo.IndexOf(str);
            if (indexOf > -1)
            {
                // For example, "(1.5, 2.0) - (3.0, 4.5)" gives firstCorner "1.5, 2.0" and
                // secondCorner "3.0, 4.5". The corners are then split at the comma and parsed with
                // the invariant culture.
                var extent = ogrInfo.Substring(indexOf + str.Length, ogrInfo.IndexOf("\n", indexOf) - indexOf - str.Length)
                    .Trim();
                var firstCorner = extent.Substring(extent.IndexOf("(") + 1, extent.IndexOf(")") - extent.IndexOf("(") - 1);
                var secondCorner = extent.Substring(extent.LastIndexOf("(") + 1, extent.LastIndexOf(")") - extent.LastIndexOf("(") - 1);
                var x1 = double.Parse(firstCorner.Substring(0, firstCorner.IndexOf(",")).Trim(), CultureInfo.InvariantCulture);
                var y1 = double.Parse(firstCorner.Substring(firstCorner.IndexOf(",") + 1).Trim(), CultureInfo.InvariantCulture);
                var x2 = double.Parse(secondCorner.Substring(0, secondCorner.IndexOf(",")).Trim(), CultureInfo.InvariantCulture);
                var y2 = double.Parse(secondCorner.Substring(secondCorner.IndexOf(",") + 1).Trim(), CultureInfo.InvariantCulture);

                // Min and Max make the result independent of the order the two corners arrive in.
                result.XMin = Math.Min(x1, x2);
                result.YMin = Math.Min(y1, y2);
                result.XMax = Math.Max(x1, x2);
                result.YMax = Math.Max(y1, y2);
            }

            // The last "]" anywhere in the text marks both the end of the WKT block and the start
            // of the field list.
            var firstFieldIndx = ogrInfo.LastIndexOf("]");

            str = "Layer SRS WKT:";
            indexOf = ogrInfo.IndexOf(str);
            if (indexOf > -1)
            {
                if (firstFieldIndx > -1)
                {
                    // The +1 keeps that final "]" inside CoordSys.
                    result.CoordSys = ogrInfo.Substring(indexOf + str.Length, firstFieldIndx - indexOf - str.Length + 1)
                        .Trim();
                }
                else if (!ignoreCoordinateSystem)
                {
                    // If the SRS label is absent, nothing throws and CoordSys stays unset. The
                    // throw happens only when the label exists without a closing "]".
                    throw new ApplicationException("No coordinate system found");
                }
            }

            var infoToParse = firstFieldIndx + 1;
            if (firstFieldIndx == -1)
            {
                // Without any "]", the field list starts after the ")" that closes "(unknown)", so
                // such text must contain "(unknown)".
                infoToParse = ogrInfo.IndexOf(")", ogrInfo.IndexOf("(unknown)")) + 1;
            }

            result.Fields = new List<Tuple<string, string, string, int, int>>();
            // Each remaining line with a colon describes one field in the form "Name: Type
            // (width.precision)".
            var fields = ogrInfo.Substring(infoToParse).Trim()
                .Split(new[] { "\n" }, StringSplitOptions.RemoveEmptyEntries);
            for (var i = 0; i < fields.Length; i++)
            {
                indexOf = fields[i].IndexOf(":");
                if (indexOf > -1)
                {
                    var fieldName = fields[i].Substring(0, indexOf).Trim();
                    var fieldInfo = fields[i].Substring(indexOf + 1).Trim();
                    // This line carries a colon but is not a field, so it is skipped.
                    if (!fieldName.Equals("Data axis to CRS axis mapping"))
                    {
                        // Keeps only letters, digits and underscores, so "Road Name" gets the id
                        // "RoadName".
                        var fieldId = GetValidFieldId(fieldName);
                        var booleanColumnType = "Integer(Boolean)";
                        if (fieldInfo.Contains(booleanColumnType))
                        {
                            // Removes the inner parenthesis, so the LastIndexOf("(") below lands
                            // on the width part. For example, "Integer(Boolean) (0.0)" becomes
                            // "Boolean (0.0)".
                            fieldInfo = fieldInfo.Replace("Integer(Boolean)", "Boolean");
                        }

                        var indexA = fieldInfo.LastIndexOf("(");
                        var indexB = fieldInfo.LastIndexOf(")");
                        var indexC = fieldInfo.IndexOf(".");
                        // The type is everything before the last "(" minus the separating space.
                        // For example, "String (80.0)" gives "String", and "Real (24.15)" gives
                        // "Real". A line without "(" or "." throws here or at the parses below.
                        var targetType = fieldInfo.Substring(0, indexA - 1);
                        // For example, "String(JSON) (0.0)" first yields the type "String(JSON)",
                        // which becomes "String".
                        if (targetType.Contains("JSON"))
                        {
                            targetType = "String";
                        }

                        // The width lies between the last "(" and the first "." and the precision
                        // between that "." and the last ")". "Real (24.15)" gives 24 and 15.
                        var targetWidth = int.Parse(fieldInfo.Substring(indexA + 1, indexC - indexA - 1));
                        var targetPrecision = int.Parse(fieldInfo.Substring(indexC + 1, indexB - indexC - 1));
                        // Tuple order is id, raw name, type, width, precision, which
                        // CreateFeatureType and prepareForImport read as Item1 to Item5.
                        result.Fields.Add(new Tuple<string, string, string, int, int>(fieldId, fieldName, targetType,
                            targetWidth, targetPrecision));
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Streams the features array of inFile with JsonTextReader and writes a new
        /// FeatureCollection with a fixed CRS84 header to rootFileName in outFolder. Each feature's
        /// properties are rebuilt in exportFields order under export names, with dates formatted,
        /// booleans turned to 0 or 1, and lookup display values added according to exportLists.
        /// Array elements go to side files. The result carries the alias list, the renamed-id map
        /// and the side file counts.
        /// </summary>
        public static ExportPreparationResult prepareForExport(string inFile, string outFolder,
            string rootFileName, Field[] exportFields, IListLookUpWorker lookup, ExportListAliasEnum exportLists)
        {
            var DISPLAY_VALUE_SUFFIX = "_Display_Value";
            var result = new ExportPreparationResult();
            result.InFile = inFile;
            result.WorkingFolder = outFolder;
            result.WorkingFile = Path.Combine(outFolder, rootFileName);

            // Built from every export field that has a lookup, Array and Virtual ones included,
            // and keyed on FieldName.
            var listPropertiesAliases = exportFields.Where(f => lookup.HasLookUp(f.Id)).Select(f =>
                new ListPropertyAlias()
                    { PropertyName = f.FieldName, ListPropertyName = f.FieldName + DISPLAY_VALUE_SUFFIX }).ToList();
            result.ListPropertyAliases = listPropertiesAliases.ToArray();

            if (!Directory.Exists(outFolder))
            {
                Directory.CreateDirectory(outFolder);
            }

            //all fields
            var exportPropertiesIds = new List<string>();
            // Records only fields whose export name was "id" in any case and is written as "_id_".
            // For example, FieldName "ID" gives the map entry Id to "_id_".
            result.ExportPropertiesIdsMap = new Dictionary<string, string>();

            var exportPropertiesNames = new Dictionary<string, string>();
            var propertyTypes = new Dictionary<string, string>();
            // Only non-Array, non-Virtual fields become main properties. The order of
            // exportPropertiesIds fixes the property order in every output feature.
            exportFields.Where(f =>
                f.DataType != FieldDataTypes.Array && f.DataType != FieldDataTypes.Virtual).ToList().ForEach(f =>
            {
                exportPropertiesIds.Add(f.Id);

                // The export name is FieldName when it is set, otherwise Id. Both branches apply
                // the same "id" rename.
                if (f.FieldName != null)
                {
                    var propName = f.FieldName;
                    if (propName.ToLower().Equals("id"))
                    {
                        propName = "_id_";

                        if (!result.ExportPropertiesIdsMap.ContainsKey(f.Id))
                        {
                            result.ExportPropertiesIdsMap.Add(f.Id, propName);
                        }
                    }

                    // Dictionary.Add throws if exportFields holds two fields with the same Id, and
                    // so does propertyTypes below.
                    exportPropertiesNames.Add(f.Id, propName);
                }
                else
                {
                    var propName = f.Id;
                    if (propName.ToLower().Equals("id"))
                    {
                        propName = "_id_";

                        if (!result.ExportPropertiesIdsMap.ContainsKey(f.Id))
                        {
                            result.ExportPropertiesIdsMap.Add(f.Id, propName);
                        }
                    }

                    exportPropertiesNames.Add(f.Id, propName);
                }

                propertyTypes.Add(f.Id, f.DataType);
            });

            //array fields
            var arrayFields = exportFields.Where(f => f.DataType == FieldDataTypes.Array).ToArray();

            //open main writer
            var arrayFieldEndState = new Dictionary<string, StreamWriter>();
            // Filled together with arrayFieldEndState under the same field Id. The JsonTextWriter
            // writes into the StreamWriter stored there.
            var arrayFieldStreamWriters = new Dictionary<string, JsonTextWriter>();
            var listPropertyResults = new List<ArrayPropertyResult>();
            // FileMode.Create truncates an existing file. The using declaration closes the stream
            // when the method exits.
            using var output = new StreamWriter(
                new FileStream(Path.Combine(outFolder, rootFileName), FileMode.Create, FileAccess.Write));
            var writer = new JsonTextWriter(output);
            // Makes the writer emit DateTime values in local time.
            writer.DateTimeZoneHandling = DateTimeZoneHandling.Local;
            // Leaves the root object and the features array open.
            // writeFeatureCollectionAfterFeatures closes both after the loop.
            writeFeatureCollectionToFeatures(writer);
            //open input reader
            using var file = new StreamReader(new FileStream(inFile, FileMode.Open, FileAccess.Read));
            var reader = new JsonTextReader(file);
            //allow big depth of nesting
            reader.MaxDepth = 10000;
            // The loop below skips tokens until the reader's path is the top-level "features"
            // property name. The next two reads then step into the array and onto its first item.
            var pathName = "features";

            //move to array
            reader.Read();
            while (!reader.Path.Equals(pathName))
            {
                reader.Read();
            }

            //open array
            reader.Read();
            //move to first item
            reader.Read();
            //loop until array is done
            while (reader.TokenType == JsonToken.StartObject)
            {
                // JObject.Load consumes the whole feature and leaves the reader on its end. The
                // Read at the bottom of the loop moves on to the next feature or to EndArray,
                // which ends the loop. An empty features array never enters the loop.
                var feature = JObject.Load(reader);

                //clear feature type id
                if (feature.GetValue("feature_type_id") != null)
                {
                    feature.Remove("feature_type_id");
                }

                // Only the properties object is rebuilt. The feature's other members pass through
                // untouched except feature_type_id.
                var properties = feature.GetValue("properties") as JObject;
                //build new object
                var newProperties = new JObject();

                //process main fields
                for (var i = 0; i < exportPropertiesIds.Count; i++)
                {
                    // A missing property goes to the null branch below, which writes explicit
                    // nulls so every feature carries the same keys.
                    var fieldValue = properties.GetValue(exportPropertiesIds[i]);
                    if (fieldValue != null)
                    {
                        // The clone lets the value be changed without altering the loaded feature,
                        // whose properties also feed the array files below.
                        fieldValue = fieldValue.DeepClone();
                        //date special case
                        if (propertyTypes[exportPropertiesIds[i]].Equals(FieldDataTypes.Date) ||
                            propertyTypes[exportPropertiesIds[i]].Equals(FieldDataTypes.DateTime) ||
                            propertyTypes[exportPropertiesIds[i]].Equals(FieldDataTypes.Time))
                        {
                            // JsonTextReader parses ISO-looking strings into DateTime by default,
                            // so those values skip TryParse. Only other strings are parsed here.
                            var dtoken = fieldValue as JValue;
                            if (dtoken != null && dtoken.Value is string)
                            {
                                //check if we can parse date
                                var dt = DateTime.Now;
                                // Parses with the current culture. An unspecified kind is treated
                                // as local time, so the ToLocalTime call below leaves it
                                // unchanged.
                                if (DateTime.TryParse(dtoken.Value as string, out dt))
                                {
                                    if (dt.Kind == DateTimeKind.Unspecified)
                                    {
                                        dt = DateTime.SpecifyKind(dt, DateTimeKind.Local);
                                    }

                                    // Only the local dtoken is replaced on success, and fieldValue
                                    // is replaced at the formatting step. On failure the cloned
                                    // token itself is nulled, so fieldValue is written as null.
                                    dtoken = new JValue(dt);
                                }
                                else
                                {
                                    //make null
                                    dtoken.Value = null;
                                }
                            }

                            if (dtoken.Value != null)
                            {
                                //make sure is date time and convert to local time
                                var date = (DateTime)dtoken.Value;
                                // A UTC value is shifted to local time before being written as
                                // "yyyy/MM/dd HH:mm:ss" in the invariant culture.
                                date = date.ToLocalTime();
                                //convert to string
                                fieldValue = new JValue(date.ToString("yyyy/MM/dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
                            }
                        }
                        //boolean special case
                        if (propertyTypes[exportPropertiesIds[i]].Equals(FieldDataTypes.Boolean))
                        {
                            // A string boolean becomes null, true and false become 1 and 0, and
                            // numbers pass through unchanged.
                            var dtoken = fieldValue as JValue;
                            if (dtoken != null)
                            {
                                if (dtoken.Value is string)
                                {
                                    dtoken.Value = null;
                                }
                                if (dtoken.Value is bool)
                                {
                                    dtoken.Value = (bool)dtoken.Value ? 1 : 0;
                                }
                            }
                        }

                        // For a lookup field "Status", Unique writes only "Status" and Both writes
                        // "Status" and "Status_Display_Value". Any exportLists value without a
                        // case writes nothing for the field.
                        switch (exportLists)
                        {
                            case ExportListAliasEnum.Both:
                            case ExportListAliasEnum.Unique:
                                newProperties.Add(exportPropertiesNames[exportPropertiesIds[i]], fieldValue);
                                // Both keeps the raw value and adds the display value
                                // beside it. Display, below, writes only the display value
                                // when a lookup exists.
                                if (exportLists == ExportListAliasEnum.Both &&
                                    lookup.HasLookUp(exportPropertiesIds[i]))
                                {
                                    // The lookup receives the raw scalar of the value, after the
                                    // date or boolean rewriting above.
                                    newProperties.Add(
                                        exportPropertiesNames[exportPropertiesIds[i]] + DISPLAY_VALUE_SUFFIX,
                                        new JValue(lookup.LookUp(exportPropertiesIds[i],
                                            (fieldValue as JValue).Value)));
                                }

                                break;
                            case ExportListAliasEnum.Display:
                                if (lookup.HasLookUp(exportPropertiesIds[i]))
                                {
                                    newProperties.Add(
                                        exportPropertiesNames[exportPropertiesIds[i]] + DISPLAY_VALUE_SUFFIX,
                                        new JValue(lookup.LookUp(exportPropertiesIds[i],
                                            (fieldValue as JValue).Value)));
                                }
                                else
                                {
                                    newProperties.Add(exportPropertiesNames[exportPropertiesIds[i]], fieldValue);
                                }

                                break;
                        }
                    }
                    else
                    {
                        switch (exportLists)
                        {
                            case ExportListAliasEnum.Both:
                            case ExportListAliasEnum.Unique:
                                // Adding a null value writes a JSON null, which keeps the key set
                                // identical to that of features where the value exists.
                                newProperties.Add(exportPropertiesNames[exportPropertiesIds[i]], null);
                                if (exportLists == ExportListAliasEnum.Both &&
                                    lookup.HasLookUp(exportPropertiesIds[i]))
                                {
                                    newProperties.Add(
                                        exportPropertiesNames[exportPropertiesIds[i]] + DISPLAY_VALUE_SUFFIX,
                                        null);
                                }

                                break;
                            case ExportListAliasEnum.Display:
                                if (lookup.HasLookUp(exportPropertiesIds[i]))
                                {
                                    newProperties.Add(
                                        exportPropertiesNames[exportPropertiesIds[i]] + DISPLAY_VALUE_SUFFIX,
                                        null);
                                }
                                else
                                {
                                    newProperties.Add(exportPropertiesNames[exportPropertiesIds[i]], null);
                                }

                                break;
                        }
                    }
                }

                //process array fields
                for (var i = 0; i < arrayFields.Length; i++)
                {
                    // Every JValue element of an Array field is written as its own feature into
                    // that field's side file. Nested arrays or objects inside the array are
                    // skipped.
                    var field = arrayFields[i];
                    var arrayProperties = properties.GetValue(field.Id);

                    if (arrayProperties != null)
                    {
                        //it must be an array, of course..
                        if (arrayProperties is JArray array)
                        {
                            for (var j = 0; j < array.Count; j++)
                            {
                                var arrayItem = array[j];
                                //it must be a value, but just incase...
                                if (arrayItem is JValue)
                                {
                                    JsonTextWriter currentArrayWriter = null;
                                    //if file doesn't exist then write it out
                                    if (!arrayFieldStreamWriters.ContainsKey(field.Id))
                                    {
                                        // The side file is named as in prepareForReplicate. It is
                                        // created only at the first element met, so a field with
                                        // no elements in any feature gets no file and no result
                                        // entry.
                                        var workFile = Path.Combine(outFolder,
                                            Path.GetFileNameWithoutExtension(rootFileName) + "_" + field.FieldName +
                                            Path.GetExtension(rootFileName));
                                        listPropertyResults.Add(new ArrayPropertyResult()
                                        {
                                            PropertyName = field.Id, WorkingFile = workFile,
                                            FieldInputType = field.InputType
                                        });
                                        // The StreamWriter is kept in arrayFieldEndState so it can
                                        // be flushed and closed after the JSON writer has written
                                        // its closing brackets.
                                        var endStateOutput = new StreamWriter(new FileStream(workFile, FileMode.Create,
                                            FileAccess.Write));
                                        currentArrayWriter = new JsonTextWriter(endStateOutput);
                                        currentArrayWriter.DateTimeZoneHandling = DateTimeZoneHandling.Local;
                                        // Each side file starts with the same CRS84 header as the
                                        // main file.
                                        writeFeatureCollectionToFeatures(currentArrayWriter);
                                        arrayFieldEndState.Add(field.Id, endStateOutput);
                                        arrayFieldStreamWriters.Add(field.Id, currentArrayWriter);
                                    }
                                    else
                                    {
                                        currentArrayWriter = arrayFieldStreamWriters[field.Id];
                                    }

                                    //write it out to associated file
                                    var toWrite = new JObject(new JProperty("type", "Feature"));
                                    var toWriteProperties = new JObject();
                                    // Links the element back to its parent feature through the
                                    // source _id.
                                    var idToken = properties.GetValue("_id");
                                    toWriteProperties.Add("_id", idToken.DeepClone());
                                    toWriteProperties.Add(field.Id, arrayItem.DeepClone());
                                    toWrite.Add("properties", toWriteProperties);
                                    // A deep clone keeps the side feature's geometry independent
                                    // of the main feature, which is written after this loop.
                                    toWrite.Add("geometry", feature.GetValue("geometry").DeepClone());

                                    // Written to the side file immediately, so side features
                                    // appear in the same order as their parents.
                                    toWrite.WriteTo(currentArrayWriter);
                                    var associatedListPropertyResult = listPropertyResults.FirstOrDefault(f => f.PropertyName == field.Id);
                                    if (associatedListPropertyResult != null)
                                    {
                                        associatedListPropertyResult.Count += 1;
                                    }
                                }
                            }
                        }
                    }
                }

                // Removing and re-adding the properties member moves it after geometry in the
                // written object.
                feature.Remove("properties");
                //replace properties
                feature.Add("properties", newProperties);
                feature.WriteTo(writer);
                reader.Read();
            }

            // Closes the features array and root object of the main file. Flush pushes them to
            // disk before the side files are finished.
            writeFeatureCollectionAfterFeatures(writer);
            output.Flush();

            // Each side JSON writer closes its array and object first. Writing them after their
            // stream had been closed at the next step would fail.
            arrayFieldStreamWriters.Values.ToList().ForEach(json =>
            {
                writeFeatureCollectionAfterFeatures(json);
            });
            arrayFieldEndState.Values.ToList().ForEach(w =>
            {
                w.Flush();
                w.Close();
                w.Dispose();
            });
            result.ArrayPropertyResults = listPropertyResults.ToArray();

            return result;
        }

        /// <summary>
        /// Removes system and result columns from both each feature and featureCollection's field
        /// list. It keeps only properties that match a parsed field's raw name, coerces them to the
        /// field type, re-keys them to the cleaned id and numbers rows from 1. The first feature's
        /// geometry sets the collection's initial centre and zoom.
        /// </summary>
        public static void prepareForImport(string inFile, string outFile, FeatureCollection featureCollection)
        {
            if (featureCollection == null)
            {
                throw new ArgumentNullException(nameof(featureCollection));
            }

            var firstFeature = true;
            // Starts at 1 and is incremented after each use, so _row_id values run 1, 2, 3 in
            // feature order.
            var rowCounter = 1;
            using var trans = new GeoJSONFeatureTransformer(inFile, outFile);
            trans.WriteBBOXsIfMissing = true;
            while (trans.Next())
            {
                var feature = trans.CurrentFeature;

                //clear standard columns
                var propertiesNames = feature.PropertyNames;
                if (propertiesNames != null)
                {
                    // These go in groups: matching results, link results, change tracking and
                    // record system columns. Each is removed from both the feature and
                    // featureCollection's field list, so the field matching below never sees them.
                    RemoveField("_row_id", featureCollection, feature, propertiesNames);
                    RemoveField("_match_id", featureCollection, feature, propertiesNames);
                    RemoveField("_lorledex_id", featureCollection, feature, propertiesNames);
                    RemoveField("_result", featureCollection, feature, propertiesNames);
                    RemoveField("_message", featureCollection, feature, propertiesNames);

                    RemoveField("_match_link_id", featureCollection, feature, propertiesNames);
                    RemoveField("_link_result", featureCollection, feature, propertiesNames);
                    RemoveField("_link_message", featureCollection, feature, propertiesNames);

                    RemoveField("_trans_id", featureCollection, feature, propertiesNames);
                    RemoveField("_changed", featureCollection, feature, propertiesNames);
                    RemoveField("_changed_by", featureCollection, feature, propertiesNames);
                    RemoveField("_change_type", featureCollection, feature, propertiesNames);

                    RemoveField("_id", featureCollection, feature, propertiesNames);
                    RemoveField("_created", featureCollection, feature, propertiesNames);
                    RemoveField("_created_by", featureCollection, feature, propertiesNames);
                    RemoveField("_modified", featureCollection, feature, propertiesNames);
                    RemoveField("_modified_by", featureCollection, feature, propertiesNames);
                    RemoveField("_sync_date", featureCollection, feature, propertiesNames);
                    RemoveField("_parent_id", featureCollection, feature, propertiesNames);
                    RemoveField("_parent_table", featureCollection, feature, propertiesNames);
                }

                //need to fix the properties based on field names and types
                propertiesNames = feature.PropertyNames;
                // Removals and renames are collected and applied after the scan, so the names
                // array being scanned is not changed under the loop.
                var toRemove = new List<string>();
                var toKeep = new List<Tuple<string, object>>();
                for (var i = 0; i < propertiesNames.Length; i++)
                {
                    // Properties are matched on the raw name (Item2) and re-keyed to the cleaned
                    // id (Item1), for example "Road Name" becomes "RoadName". The type is fixed
                    // under the raw name, which the feature still carries.
                    if (featureCollection.Fields.All(f => !f.Item2.Equals(propertiesNames[i])))
                    {
                        //not found field, remove it
                        toRemove.Add(propertiesNames[i]);
                    }
                    else
                    {
                        var dataTypeField =
                            featureCollection.Fields.First(fi => fi.Item2.Equals(propertiesNames[i]));
                        var f = new Field
                        {
                            Id = dataTypeField.Item1,
                            FieldName = dataTypeField.Item2,
                            Label = dataTypeField.Item2,
                            DataType = OgrTypeMapper.OgrTypeToJSONType(dataTypeField.Item3),
                            DataTypeWidth = dataTypeField.Item4,
                            DataTypePrecision = dataTypeField.Item5
                        };
                        dealWithType(f, feature);
                        // Read after dealWithType so the value picked up is the converted one,
                        // stored under the raw name.
                        var existingValue = feature.GetProperty(f.Label);
                        feature.RemoveProperty(f.Label);
                        toKeep.Add(new Tuple<string, object>(f.Id, existingValue));
                    }
                }

                // Unmatched properties go before the re-keyed values are added back. The re-keyed
                // properties therefore come after any that were left alone.
                toRemove.ForEach(pn => feature.RemoveProperty(pn));
                toKeep.ForEach(t => feature.AddProperty(t.Item1, t.Item2));
                feature.AddProperty("_row_id", rowCounter++);
                // Only the first feature is used. The raw JSON is passed because
                // dealWithFirstFeature reads its geometry as a JObject.
                if (firstFeature)
                {
                    //get initial zoom level based on first feature extent
                    dealWithFirstFeature(trans.GetRawFeature() as JObject, featureCollection);
                    firstFeature = false;
                }
            }
        }

        /// <summary>
        /// Keeps only properties whose name equals a column's ExportName and re-keys them to the
        /// column Id after coercion. _id is kept or removed depending on the match mode, and system
        /// columns are stripped. A string _parent_id is restored, a "true" _deleted becomes boolean
        /// true, and _row_id is numbered from 1.
        /// </summary>
        public static void prepareForRefreshExistingDataset(string inFile, string outFile,
            FeatureCollection featureCollection, KField[] columnsToAppend, bool generateBbox, bool matchRecords, bool byExternalId, bool link, bool linkByExternalId)
        {
            if (featureCollection == null)
            {
                throw new ArgumentNullException(nameof(featureCollection));
            }

            // Copying into a List lets _id be added without changing the caller's array.
            var columns = new List<KField>(columnsToAppend);

            var rowCounter = 1;
            // _id is kept as a column only when records are matched by internal id. With external
            // ids, or with no matching, _id is removed below.
            if (matchRecords)
            {
                if (!byExternalId)
                {
                    columns.Add(new KField(new Field { Id = "_id", FieldName = "_id", DataType = FieldDataTypes.Text }));
                }
            }

            using var trans = new GeoJSONFeatureTransformer(inFile, outFile);
            if (generateBbox)
            {
                trans.WriteBBOXsIfMissing = true;
            }

            while (trans.Next())
            {
                var feature = trans.CurrentFeature;
                var propertiesNames = feature.PropertyNames;
                var toRemove = new List<string>();
                var toKeep = new List<Tuple<string, object>>();
                // Both are read before any removal, because RemoveField and the column matching
                // can drop them. Only string values survive the "as string", so a boolean _deleted
                // reads as null.
                var parentId = feature.GetProperty("_parent_id") as string;
                var deleted = feature.GetProperty("_deleted") as string;
                if (propertiesNames != null)
                {
                    RemoveField("_row_id", featureCollection, feature, propertiesNames);
                    RemoveField("_match_id", featureCollection, feature, propertiesNames);
                    RemoveField("_lorledex_id", featureCollection, feature, propertiesNames);
                    RemoveField("_result", featureCollection, feature, propertiesNames);
                    RemoveField("_message", featureCollection, feature, propertiesNames);

                    RemoveField("_match_link_id", featureCollection, feature, propertiesNames);
                    RemoveField("_link_result", featureCollection, feature, propertiesNames);
                    RemoveField("_link_message", featureCollection, feature, propertiesNames);

                    RemoveField("_trans_id", featureCollection, feature, propertiesNames);
                    RemoveField("_changed", featureCollection, feature, propertiesNames);
                    RemoveField("_changed_by", featureCollection, feature, propertiesNames);
                    RemoveField("_change_type", featureCollection, feature, propertiesNames);

                    //option to match by external id only, or use master feature id for everything
                    if (matchRecords)
                    {
                        // Matching by internal id keeps _id, matching by external id removes it,
                        // and no matching removes it as well.
                        if (byExternalId)
                        {
                            RemoveField("_id", featureCollection, feature, propertiesNames);
                        }
                    }
                    else
                    {
                        RemoveField("_id", featureCollection, feature, propertiesNames);
                    }
                    
                    RemoveField("_created", featureCollection, feature, propertiesNames);
                    RemoveField("_created_by", featureCollection, feature, propertiesNames);
                    RemoveField("_modified", featureCollection, feature, propertiesNames);
                    RemoveField("_modified_by", featureCollection, feature, propertiesNames);
                    RemoveField("_sync_date", featureCollection, feature, propertiesNames);
                    //unless linking we don't need this
                    if (!link || linkByExternalId)
                    {
                        // The parent columns are removed unless linking by internal id, that is
                        // link true and linkByExternalId false.
                        RemoveField("_parent_id", featureCollection, feature, propertiesNames);
                        RemoveField("_parent_table", featureCollection, feature, propertiesNames);
                    }
                }

                //need to fix the properties based on field names and types
                for (var i = 0; i < propertiesNames.Length; i++)
                {
                    // propertiesNames still holds the names from before the removals above, so
                    // names already stripped can be listed in toRemove again.
                    if (columns.All(f => !f.ExportName.Equals(propertiesNames[i])))
                    {
                        //not found field, remove it
                        toRemove.Add(propertiesNames[i]);
                    }
                    else
                    {
                        // When several columns share an export name, the first one in columns
                        // wins.
                        var kField = columns.First(fi =>
                            fi.ExportName.Equals(propertiesNames[i]));
                        if (kField != null)
                        {
                            // Coercion uses the Field behind the KField. The value is then read
                            // back under ExportName and re-added under the KField Id.
                            dealWithType(kField.GetAssociatedObject(), feature);
                            var existingValue = feature.GetProperty(kField.ExportName);
                            feature.RemoveProperty(kField.ExportName);
                            toKeep.Add(new Tuple<string, object>(kField.Id, existingValue));
                        }
                    }
                }

                // Unlike prepareForMerge, unmatched names go through RemoveField, so they are also
                // dropped from featureCollection's field list.
                toRemove.ForEach(pn => RemoveField(pn, featureCollection, feature, propertiesNames));
                toKeep.ForEach(t => feature.AddProperty(t.Item1, t.Item2));
                // _parent_id is re-added here even when the link flags removed it above, so a
                // string parent id always reaches the output.
                if (!string.IsNullOrEmpty(parentId))
                {
                    feature.AddProperty("_parent_id", parentId);
                }

                // Only the exact, case-sensitive string "true" marks a feature as deleted. Other
                // strings drop the property.
                if (!string.IsNullOrEmpty(deleted) && deleted.Equals("true"))
                {
                    feature.AddProperty("_deleted", true);
                }

                feature.AddProperty("_row_id", rowCounter++);
            }
        }

        /// <summary>
        /// Like prepareForRefreshExistingDataset, but with no system-column stripping and no field
        /// list to update. _id and _deleted are always kept as columns, and a string _parent_id is
        /// restored after the column filter removes it.
        /// </summary>
        public static void prepareForMerge(string inFile, string outFile,
            KField[] columnsToMerge, bool generateBbox)
        {
            if (columnsToMerge == null)
            {
                throw new ArgumentNullException(nameof(columnsToMerge));
            }

            var columns = new List<KField>(columnsToMerge);

            var rowCounter = 1;
            columns.Add(new KField(new Field { Id = "_id", FieldName = "_id", DataType = FieldDataTypes.Text }));
            // The Boolean type makes dealWithType turn a "true" or "1" string into a boolean.
            columns.Add(new KField(new Field { Id = "_deleted", FieldName = "_deleted", DataType = FieldDataTypes.Boolean }));

            using var trans = new GeoJSONFeatureTransformer(inFile, outFile);
            if (generateBbox)
            {
                trans.WriteBBOXsIfMissing = true;
            }

            while (trans.Next())
            {
                var feature = trans.CurrentFeature;
                var propertiesNames = feature.PropertyNames;
                var toRemove = new List<string>();
                var toKeep = new List<Tuple<string, object>>();
                // _parent_id is not a column, so the loop removes it. It is read here so it can be
                // added back afterwards.
                var parentId = feature.GetProperty("_parent_id") as string;

                //need to fix the properties based on field names and types
                propertiesNames = feature.PropertyNames;
                for (var i = 0; i < propertiesNames.Length; i++)
                {
                    if (columns.All(f => !f.ExportName.Equals(propertiesNames[i])))
                    {
                        //not found field, remove it
                        toRemove.Add(propertiesNames[i]);
                    }
                    else
                    {
                        var kField = columns.First(fi =>
                            fi.ExportName.Equals(propertiesNames[i]));
                        if (kField != null)
                        {
                            dealWithType(kField.GetAssociatedObject(), feature);
                            var existingValue = feature.GetProperty(kField.ExportName);
                            feature.RemoveProperty(kField.ExportName);
                            toKeep.Add(new Tuple<string, object>(kField.Id, existingValue));
                        }
                    }
                }

                toRemove.ForEach(pn => feature.RemoveProperty(pn));
                toKeep.ForEach(t => feature.AddProperty(t.Item1, t.Item2));
                // Numbered from 1 in feature order, added after the kept columns.
                feature.AddProperty("_row_id", rowCounter++);
                if (!string.IsNullOrEmpty(parentId))
                {
                    feature.AddProperty("_parent_id", parentId);
                }
            }
        }

        /// <summary>
        /// Flattens nested coordinate arrays depth-first into x, y, x, y order. For example,
        /// [[1,2,3],[4,5,6]] adds 1, 2, 4, 5. A null array adds nothing.
        /// </summary>
        private static void extractCoords(JArray coords, List<double> list)
        {
            if (coords == null) return;
            for (var i = 0; i < coords.Count; i++)
            {
                if (coords[i] is JArray)
                {
                    extractCoords(coords[i] as JArray, list);
                }
                else if (i < 2)
                {
                    // Only x and y of each position are kept, so a z value doesn't shift the pairs.
                    list.Add(Convert.ToDouble((coords[i] as JValue).Value));
                }
            }
        }

        /// <summary>
        /// Uses the first feature's coordinates to find a bounding box. From it, the method sets
        /// the collection's initial centre and a zoom level at which the box spans about 256
        /// pixels.
        /// </summary>
        private static void dealWithFirstFeature(JObject feature, FeatureCollection featureCollection)
        {
            var xmin = double.MaxValue;
            var ymin = double.MaxValue;
            var xmax = double.MinValue;
            var ymax = double.MinValue;
            // Without a geometry object the method returns early and the collection's InitX, InitY
            // and InitZoomLevel keep their earlier values.
            var geometry = feature.GetValue("geometry") as JObject;
            if (geometry == null)
            {
                return;
            }

            var points = new List<double>();
            var coordinates = geometry.GetValue("coordinates") as JArray;
            if (coordinates == null)
            {
                //look for geometries array
                var geometriesArray = geometry.GetValue("geometries") as JArray;
                if (geometriesArray != null)
                {
                    // For a geometry collection, only the first member's coordinates are used.
                    coordinates = ((geometriesArray[0] as JObject).GetValue("coordinates") as JArray);
                }
            }

            extractCoords(coordinates, points);
            // An empty coordinate set also returns early, leaving the initial view as it was.
            if (points.Count == 0)
            {
                return;
            }

            // Coordinates arrive flattened as x, y pairs; a third value per position, such as a z,
            // is left out by extractCoords.
            for (var i = 0; i < points.Count / 2; i++)
            {
                xmin = Math.Min(xmin, points[i * 2]);
                ymin = Math.Min(ymin, points[i * 2 + 1]);
                xmax = Math.Max(xmax, points[i * 2]);
                ymax = Math.Max(ymax, points[i * 2 + 1]);
            }

            // A single point, or a box flat in either axis, cannot size a zoom and takes the fixed
            // street level below.
            if (xmin != xmax && ymin != ymax)
            {
                //try and work out a good zoom level
                long startx = 0, starty = 0, endx = 0, endy = 0;
                // Both corners are projected to pixels at zoom 24, and each halving of the larger
                // span drops one zoom level. For example, a span of 1,000,000 pixels halves 12
                // times to 244 pixels, giving InitZoomLevel 12.
                GeomUtils.GeoToPixelAtZoom(xmin, ymin, out startx, out starty, 24);
                GeomUtils.GeoToPixelAtZoom(xmax, ymax, out endx, out endy, 24);
                var width = Math.Abs(endx - startx);
                var height = Math.Abs(endy - starty);
                var biggestLen = (int)Math.Max(width, height);
                var count = 0;
                while (biggestLen > 256)
                {
                    biggestLen = (int)(biggestLen / 2.0);
                    count++;
                }

                featureCollection.InitZoomLevel = 24 - count;
            }
            else
            {
                //zoom to street level
                featureCollection.InitZoomLevel = 16;
            }

            // The centre is the midpoint of the box and is set in both branches.
            featureCollection.InitX = xmin + ((xmax - xmin) / 2.0);
            featureCollection.InitY = ymin + ((ymax - ymin) / 2.0);
        }

        /// <summary>
        /// Presence is tested by substring, so a name such as "_created_by" also satisfies the test
        /// for "_created". The removal itself uses the exact name and applies to both the feature
        /// and the collection's field list.
        /// </summary>
        private static void RemoveField(string propertyName, FeatureCollection featureCollection, GeoJSONFeature feature,
            string[] propertiesNames)
        {
            if (propertiesNames.Any(o => o.Contains(propertyName)))
            {
                feature.RemoveProperty(propertyName);
                featureCollection.RemoveField(propertyName);
            }
            else
            {
                //OGR will trim field names to 10 chars when creating shapefiles etc..
                var tenCharPropertyName = propertyName.Length > 10 ? propertyName.Substring(0, 10) : propertyName;
                // For example, "_match_link_id" is tried as "_match_lin".
                if (propertiesNames.Any(o => o.Contains(tenCharPropertyName)))
                {
                    feature.RemoveProperty(tenCharPropertyName);
                    featureCollection.RemoveField(tenCharPropertyName);
                }
            }
        }

        /// <summary>
        /// Reformats date-like values to the stored string forms. The value is taken from
        /// "&lt;FieldName&gt;_original" when present, otherwise from FieldName, and the result is
        /// always written under FieldName. Strings that fail to parse and values that are not
        /// strings are left unchanged.
        /// </summary>
        private static void dealWithDates(Field f, GeoJSONFeature feature)
        {
            if (f.DataType == FieldDataTypes.Date || f.DataType == FieldDataTypes.Time ||
                f.DataType == FieldDataTypes.DateTime)
            {
                var val = feature.GetProperty(f.FieldName + "_original");
                if (val == null)
                {
                    //try getting value with original name - it could have been truncated
                    val = feature.GetProperty(f.FieldName);
                }

                if (val != null && val is string)
                {
                    //check value is a parseable date, if not make null
                    var dt = DateTime.Now;
                    // Parsing uses the current culture.
                    if (DateTime.TryParse(val as string, out dt))
                    {
                        if (dt.Kind == DateTimeKind.Unspecified)
                        {
                            dt = DateTime.SpecifyKind(dt, DateTimeKind.Local);
                        }

                        // Time keeps only "HH:mm:ss" and Date keeps only "yyyy-MM-dd", both in the
                        // parsed or local time. DateTime is converted to UTC.
                        if (f.DataType == FieldDataTypes.Time)
                        {
                            val = dt.ToString("HH':'mm':'ss");
                        }
                        else if (f.DataType == FieldDataTypes.Date)
                        {
                            val = dt.ToString("yyyy'-'MM'-'dd");
                        }
                        else
                        {
                            // With a UTC kind the K specifier emits "Z", giving a form such as
                            // "yyyy-MM-ddTHH:mm:ss.fffZ".
                            val = dt.ToUniversalTime().ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fffK"); //UTC
                        }

                        feature.SetProperty(f.FieldName, val);
                    }
                }
            }
        }

        /// <summary>
        /// Coerces the property named FieldName to the field's type. DataType is matched against
        /// FieldDataTypes for dates and against the literal strings "int", "text", "number" and
        /// "boolean" otherwise. A null value is left alone.
        /// </summary>
        private static void dealWithType(Field f, GeoJSONFeature feature)
        {
            var val = feature.GetProperty(f.FieldName);
            var origVal = feature.GetProperty(f.FieldName + "_original");
            // Both raw and "_original" values are read before any change, so the text case can
            // prefer the original form.
            if (val != null)
            {
                if (f.DataType == FieldDataTypes.Date || f.DataType == FieldDataTypes.Time ||
                    f.DataType == FieldDataTypes.DateTime)
                {
                    //deal with dates and continue - these are the same internally as strings
                    dealWithDates(f, feature);
                    return;
                }

                //something is wrong with data, it's not what we're expecting
                object converted = null;

                switch (f.DataType)
                {
                    // For example, "42" becomes the int 42, "5000000000" becomes a long, and "4.5"
                    // stays the string "4.5".
                    case "int":
                        int intVal;
                        long lngVal;
                        // The value is tried as an int first, then as a long, and anything else
                        // falls back to a string.
                        if (int.TryParse(Convert.ToString(val), out intVal))
                        {
                            converted = intVal;
                        }
                        else
                        {
                            if (long.TryParse(Convert.ToString(val), out lngVal))
                            {
                                converted = lngVal;
                            }
                            else
                            {
                                converted = Convert.ToString(val);
                            }
                        }

                        break;
                    // A non-empty original string wins. Otherwise an array is joined as text, so
                    // object[]{1,2} gives "[1,2]".
                    case "text":
                        //special case for strings - must use original value to make sure we don't convert to unquoted string
                        if (!string.IsNullOrEmpty(origVal as string))
                        {
                            converted = origVal;
                            break;
                        }
                        else if (val is object[])
                        {
                            converted = "[" + string.Join(",", val as object[]) + "]";
                            break;
                        }

                        converted = Convert.ToString(val);
                        break;
                    case "number":
                        converted = Convert.ToDouble(val);
                        break;
                    // A numeric string is true when it is non-zero, so "0" gives false and "2"
                    // gives true. "True" and "false" are then tried as words.
                    case "boolean":
                        bool boolVal;
                        if (val is string)
                        {
                            double d = 0.0;
                            if (double.TryParse(val as string, out d))
                            {
                                converted = Convert.ToBoolean(d);
                                break;
                            }

                            if (bool.TryParse(val as string, out boolVal))
                            {
                                converted = boolVal;
                                break;
                            }
                        }

                        // For any other value that Convert.ToBoolean rejects, such as "yes", the
                        // exception is swallowed and converted stays null, so the property is
                        // written as null.
                        try
                        {
                            converted = Convert.ToBoolean(val);
                        }
                        catch (Exception)
                        {
                        }

                        break;
                    default:
                        break;
                }

                //replace whole property with new type
                if (converted != val)
                {
                    feature.SetProperty(f.FieldName, converted);
                }
            }
        }

        private static bool CharIsValid(char c)
        {
            return char.IsLetterOrDigit(c) || c == '_';
        }

        /// <summary>
        /// Keeps Unicode letters, digits and underscores. For example, "Road Name-2" gives
        /// "RoadName2", and a name with none of these gives an empty id.
        /// </summary>
        private static string GetValidFieldId(string propName)
        {
            return new string(propName.Where(CharIsValid).ToArray());
        }

        /// <summary>
        /// Returns an empty string when there are no fields. Otherwise each non-Virtual, non-Array
        /// field becomes one select expression, joined with ", ", and the table name is quoted. For
        /// example, a Text field A and an Integer field B on table t give SELECT "A" AS "A", CAST
        /// ("B" AS integer) AS "B" FROM "t". transformOptions must be non-null but may be empty.
        /// </summary>
        private static string getGDALSQLParameters(Field[] orderedFields, string whereClause, bool useSingleQuotes, FieldTransformationOptions[] transformOptions,
            string tableName)
        {
            var result = "";
            if (orderedFields != null && orderedFields.Length > 0)
            {
                result = "";
                var textColumns = "";
                
                for (var i = 0; i < orderedFields.Length; i++)
                {
                    if (orderedFields[i].DataType != FieldDataTypes.Virtual &&
                        orderedFields[i].DataType != FieldDataTypes.Array)
                    {
                        if (!string.IsNullOrEmpty(textColumns))
                        {
                            textColumns += ", ";
                        }

                        
                        FieldTransformationOptions currentOptions = null;
                        // Options are matched by field Id and the first match is used.
                        for (int j = 0; j < transformOptions.Length; j++)
                        {
                            if (transformOptions[j].Field.Id.Equals(orderedFields[i].Id))
                            {
                                currentOptions = transformOptions[j];
                                break;
                            }
                        }

                        if (currentOptions == null)
                        {
                            // A field without options gets a plain default: no override type,
                            // casting on and no prepared name.
                            currentOptions = new FieldTransformationOptions {Field = orderedFields[i], OverrideCastType = "", SkipCast = false, PreparedFieldName = null};
                        }

                        textColumns += getSelectStringForField(orderedFields[i], useSingleQuotes, currentOptions);
                    }
                }

                if (!string.IsNullOrEmpty(whereClause))
                {
                    result = string.Format("SELECT {0} FROM \"{1}\" {2}", textColumns, tableName, whereClause);
                }
                else
                {
                    result = string.Format("SELECT {0} FROM \"{1}\"", textColumns, tableName);
                }
            }

            return result;
        }

        /// <summary>
        /// Format argument {2} is the source column, PreparedFieldName when set, and {1} is the
        /// alias, always FieldName. For example, PreparedFieldName "tmp_b" on an Integer field "b"
        /// gives CAST ("tmp_b" AS integer) AS "b". The first matching cast in the order below wins,
        /// so a Date field with an Integer override still casts as date.
        /// </summary>
        private static string getSelectStringForField(Field f, bool useSingleQuotes, FieldTransformationOptions options)
        {
            var delim = useSingleQuotes ? "'" : @"""";
            var colName = f.FieldName;
            var outputName = options.PreparedFieldName;
            if (string.IsNullOrEmpty(outputName))
            {
                outputName = colName;
            }

            if (!options.SkipCast)
            {
                if (f.DataType == FieldDataTypes.Date || options.OverrideCastType == FieldDataTypes.Date)
                {
                    return string.Format("CAST ({0}{2}{0} AS date) AS {0}{1}{0}", delim, colName, outputName);
                }

                if (f.DataType == FieldDataTypes.Boolean || options.OverrideCastType == FieldDataTypes.Boolean)
                {
                    return string.Format("CAST ({0}{2}{0} AS boolean) AS {0}{1}{0}", delim, colName, outputName);
                }

                if (f.DataType == FieldDataTypes.DateTime || options.OverrideCastType == FieldDataTypes.DateTime)
                {
                    return string.Format("CAST ({0}{2}{0} AS timestamp) AS {0}{1}{0}", delim, colName, outputName);
                }

                if (f.DataType == FieldDataTypes.Time || options.OverrideCastType == FieldDataTypes.Time)
                {
                    return string.Format("CAST ({0}{2}{0} AS time) AS {0}{1}{0}", delim, colName, outputName);
                }

                if (f.DataType == FieldDataTypes.Integer || options.OverrideCastType == FieldDataTypes.Integer)
                {
                    return string.Format("CAST ({0}{2}{0} AS integer) AS {0}{1}{0}", delim, colName, outputName);
                }

                //override cast width and precision
                if (options.OverrideCastType == FieldDataTypes.Number)
                {
                    // An override Number with width 10 and precision 2 gives numeric(10,2). A
                    // width of 0 gives plain numeric even when the field has its own width.
                    if (options.OverrideCastWidth > 0)
                    {
                        return string.Format("CAST ({0}{4}{0} AS numeric({2},{3})) AS {0}{1}{0}", delim, colName,
                            options.OverrideCastWidth, options.OverrideCastPrecision, outputName);
                    }
                    return string.Format("CAST ({0}{2}{0} AS numeric) AS {0}{1}{0}", delim, colName, outputName);
                }
                
                //number with field width and precision
                if (f.DataType == FieldDataTypes.Number || options.OverrideCastType == FieldDataTypes.Number)
                {
                    // The width and precision come from the parsed field, so "Real (24.15)" gives
                    // numeric(24,15).
                    if (f.DataTypeWidth > 0)
                    {
                        return string.Format("CAST ({0}{4}{0} AS numeric({2},{3})) AS {0}{1}{0}", delim, colName,
                            f.DataTypeWidth, f.DataTypePrecision, outputName);
                    }

                    return string.Format("CAST ({0}{2}{0} AS numeric) AS {0}{1}{0}", delim, colName, outputName);
                }
            }
            
            // Reached when SkipCast is set or no cast type applies, and only renames the column.
            return string.Format("{0}{2}{0} AS {0}{1}{0}", delim, colName, outputName);
        }

        /// <summary>
        /// Opens the root object, writes the type and a named CRS84 crs, and opens the features
        /// array. Both stay open until writeFeatureCollectionAfterFeatures is called once after the
        /// last feature.
        /// </summary>
        private static void writeFeatureCollectionToFeatures(JsonTextWriter jsonWriter)
        {
            jsonWriter.WriteStartObject();
            jsonWriter.WritePropertyName("type");
            jsonWriter.WriteValue("FeatureCollection");
            //output file should always use this crs
            jsonWriter.WritePropertyName("crs");
            jsonWriter.WriteStartObject();
            jsonWriter.WritePropertyName("type");
            jsonWriter.WriteValue("name");
            jsonWriter.WritePropertyName("properties");
            jsonWriter.WriteStartObject();
            jsonWriter.WritePropertyName("name");
            jsonWriter.WriteValue("urn:ogc:def:crs:OGC:1.3:CRS84");
            jsonWriter.WriteEndObject(); // properties
            jsonWriter.WriteEndObject(); //crs

            jsonWriter.WritePropertyName("features");
            jsonWriter.WriteStartArray();
        }

        /// <summary>
        /// Closes the features array and then the root object, matching the order in which
        /// writeFeatureCollectionToFeatures opened them.
        /// </summary>
        private static void writeFeatureCollectionAfterFeatures(JsonTextWriter jsonWriter)
        {
            jsonWriter.WriteEndArray();
            jsonWriter.WriteEndObject();
        }
    }
}
