/*
 * Writes image metadata into a System.Drawing Bitmap as EXIF property items, taking values from
 * the typed fields of an ImageMetadata object and from its Raw JSON tree. AddImageMetaData is the
 * only public entry point. It stamps the Software tag, writes decimal GPS coordinates through
 * SetLocation and plain strings through SetString, then walks Raw's exif, gps, {tiff} and
 * top-level entries. It looks each name up in the two name-to-tag tables and passes matches to
 * AddMetaData, which turns a JToken into the byte layout for that tag's EXIF type. Every writer
 * gets its item from CreatePropertyItem and calls SetPropertyItem on the bitmap, so a later write
 * of the same tag id replaces an earlier one.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Reflection;
using System.Text;

namespace lorledex.inout.NewtonsoftJson
{
    /// <summary>
    /// The two tables map JSON names to an EXIF tag id and type, matched ignoring case. Every GPS
    /// key starts with "GPS", and the GPS ids (0x00 to 0x1e) overlap nothing in the Exif table,
    /// which the 0x02 and 0x04 check in AddMetaData relies on.
    /// </summary>
    public static class ExifWorker
    {
        /// <summary>
        /// Exif tags supporting parsing with ExifTools (JSON).
        /// </summary>
        private static readonly Dictionary<string, Tuple<int, PropertyTagType>> ExifTags =
            new Dictionary<string, Tuple<int, PropertyTagType>>(StringComparer.InvariantCultureIgnoreCase)
            {
                {"Software", Tuple.Create(0x00131, PropertyTagType.ASCII)},

                {"Make", Tuple.Create(0x10f, PropertyTagType.ASCII)},
                {"Model", Tuple.Create(0x110, PropertyTagType.ASCII)},
                {"CameraOwnerName", Tuple.Create(0xa430, PropertyTagType.ASCII)},
                {"LensSpecification", Tuple.Create(0xA432, PropertyTagType.Rational)},
                {"LensMake", Tuple.Create(0xA433, PropertyTagType.ASCII)},
                {"LensModel", Tuple.Create(0xA434, PropertyTagType.ASCII)},
                {"MakerNote", Tuple.Create(0x927C, PropertyTagType.Undefined)},
                {"UserComment", Tuple.Create(0x9286, PropertyTagType.Undefined)},

                {"DateTimeOriginal", Tuple.Create(0x9003, PropertyTagType.ASCII)},
                {"DateTimeDigitized", Tuple.Create(0x9004, PropertyTagType.ASCII)},
                {"SubsecTime", Tuple.Create(0x9290, PropertyTagType.ASCII)},
                {"SubsecTimeOriginal", Tuple.Create(0x9291, PropertyTagType.ASCII)},
                {"SubsecTimeDigitized", Tuple.Create(0x9292, PropertyTagType.ASCII)},
            };

        /// <summary>
        /// GPS tags supporting parsing with ExifTools (JSON).
        /// </summary>
        private static readonly Dictionary<string, Tuple<int, PropertyTagType>> GPSTags =
            new Dictionary<string, Tuple<int, PropertyTagType>>(StringComparer.InvariantCultureIgnoreCase)
            {
                {"GPSVersionID", Tuple.Create(0x0000, PropertyTagType.Byte)},
                {"GPSLatitudeRef", Tuple.Create(0x0001, PropertyTagType.ASCII)},
                {"GPSLatitude", Tuple.Create(0x0002, PropertyTagType.Rational)},
                {"GPSLongitudeRef", Tuple.Create(0x0003, PropertyTagType.ASCII)},
                {"GPSLongitude", Tuple.Create(0x0004, PropertyTagType.Rational)},
                {"GPSAltitudeRef", Tuple.Create(0x0005, PropertyTagType.Byte)},
                {"GPSAltitude", Tuple.Create(0x0006, PropertyTagType.Rational)},
                {"GPSTimeStamp", Tuple.Create(0x0007, PropertyTagType.Rational)},
                {"GPSSatellites", Tuple.Create(0x0008, PropertyTagType.ASCII)},
                {"GPSStatus", Tuple.Create(0x0009, PropertyTagType.ASCII)},
                {"GPSMeasureMode", Tuple.Create(0x000a, PropertyTagType.ASCII)},
                {"GPSDOP", Tuple.Create(0x000b, PropertyTagType.Rational)},
                {"GPSSpeedRef", Tuple.Create(0x000c, PropertyTagType.ASCII)},
                {"GPSSpeed", Tuple.Create(0x000d, PropertyTagType.Rational)},
                {"GPSTrackRef", Tuple.Create(0x000e, PropertyTagType.ASCII)},
                {"GPSTrack", Tuple.Create(0x000f, PropertyTagType.Rational)},
                {"GPSImgDirectionRef", Tuple.Create(0x0010, PropertyTagType.ASCII)},
                {"GPSImgDirection", Tuple.Create(0x0011, PropertyTagType.Rational)},
                {"GPSMapDatum", Tuple.Create(0x0012, PropertyTagType.ASCII)},
                {"GPSDestLatitudeRef", Tuple.Create(0x0013, PropertyTagType.ASCII)},
                {"GPSDestLatitude", Tuple.Create(0x0014, PropertyTagType.Rational)},
                {"GPSDestLongitudeRef", Tuple.Create(0x0015, PropertyTagType.ASCII)},
                {"GPSDestLongitude", Tuple.Create(0x0016, PropertyTagType.Rational)},
                {"GPSDestBearingRef", Tuple.Create(0x0017, PropertyTagType.ASCII)},
                {"GPSDestBearing", Tuple.Create(0x0018, PropertyTagType.Rational)},
                {"GPSDestDistanceRef", Tuple.Create(0x0019, PropertyTagType.ASCII)},
                {"GPSDestDistance", Tuple.Create(0x001a, PropertyTagType.Rational)},
                {"GPSProcessingMethod", Tuple.Create(0x001b, PropertyTagType.Undefined)},
                {"GPSAreaInformation", Tuple.Create(0x001c, PropertyTagType.Undefined)},
                {"GPSDateStamp", Tuple.Create(0x001d, PropertyTagType.ASCII)},
                {"GPSDifferential", Tuple.Create(0x001e, PropertyTagType.Short)}
            };

        public static void AddImageMetaData(NewtonsoftJson.Entities.ImageMetadata imageMetaData, System.Drawing.Bitmap sourceImage)
        {
            // Stamped before the null check, so even a call without metadata leaves the Software
            // tag set.
            SetString(sourceImage, ExifTags["Software"], "LorledexCLI");

            if (imageMetaData == null)
                return;

            // Coordinates are written before the Raw walk, so a Raw gps Latitude or Longitude
            // float, which has the same tag id, replaces them later. SetLocation skips zero and
            // null, so a point exactly on the equator or prime meridian gets no tag from here.
            SetLocation(sourceImage, GPSTags["GPSLongitude"], imageMetaData.GpsLongitudeDecimal);
            SetLocation(sourceImage, GPSTags["GPSLatitude"], imageMetaData.GpsLatitudeDecimal);

            // The hemisphere letters carry the sign that SetLocation drops. SetString skips null
            // or empty values, so a missing ref leaves its tag unset.
            SetString(sourceImage, GPSTags["GPSLongitudeRef"], imageMetaData.GpsLongitudeRef);
            SetString(sourceImage, GPSTags["GPSLatitudeRef"], imageMetaData.GpsLatitudeRef);
            SetString(sourceImage, ExifTags["Make"], imageMetaData.Make);
            SetString(sourceImage, ExifTags["Model"], imageMetaData.Model);

            // The typed fields above are enough on their own; Raw only adds further tags.
            if (imageMetaData.Raw == null) return;

            // Each top-level property of Raw is checked in a fixed order: the exif, gps and {tiff}
            // groups first, then direct matches in ExifTags, then in GPSTags.
            foreach (PropertyDescriptor entry in TypeDescriptor.GetProperties(imageMetaData.Raw))
            {
                // The try wraps each entry separately, so a failing entry drops only itself and
                // the loop goes on. Failures include a missing member, a value that is not a
                // JToken, or a non-numeric array element.
                try
                {
                    // Exif data
                    if (entry.Name == "exif")
                    {
                        // The group is read from Raw by member name, and its children are walked
                        // one level deep.
                        var value = imageMetaData.Raw.exif;
                        foreach (PropertyDescriptor child in TypeDescriptor.GetProperties(value))
                        {
                            // Children are matched against ExifTags ignoring case, so "make" and
                            // "Make" hit the same tag; unknown names are skipped.
                            if (ExifTags.ContainsKey(child.Name))
                            {
                                AddMetaData(
                                    sourceImage,
                                    ExifTags[child.Name],
                                        (child.GetValue(value)));
                            }
                        }
                        continue;
                    }

                    // GPS data
                    if (entry.Name == "gps")
                    {
                        var value = imageMetaData.Raw.gps;
                        foreach (PropertyDescriptor child in TypeDescriptor.GetProperties(value))
                        {
                            // Children of the gps group have no prefix, so "Latitude" becomes
                            // "GPSLatitude" before lookup. A child already named "GPSLatitude"
                            // would become "GPSGPSLatitude" and be skipped.
                            var name = "GPS" + child.Name;
                            if (GPSTags.ContainsKey(name))
                            {
                                AddMetaData(
                                    sourceImage,
                                    GPSTags[name],
                                    child.GetValue(value));
                            }
                        }
                        continue;
                    }

                    //Tiff data
                    if (entry.Name == "{tiff}")
                    {
                        // The braces make "{tiff}" unusable as a member name, so it is read
                        // through the indexer; its children are looked up in ExifTags, as in the
                        // exif group.
                        var tiffValue = imageMetaData.Raw["{tiff}"];
                        foreach (PropertyDescriptor child in TypeDescriptor.GetProperties(tiffValue))
                        {
                            if (ExifTags.ContainsKey(child.Name))
                            {
                                AddMetaData(
                                    sourceImage,
                                    ExifTags[child.Name],
                                        child.GetValue(tiffValue));
                            }


                        }
                        continue;
                    }


                    // All other top level items.
                    if (ExifTags.ContainsKey(entry.Name))
                    {
                        AddMetaData(
                            sourceImage,
                            ExifTags[entry.Name],
                            entry.GetValue(imageMetaData.Raw));
                        continue;
                    }
                    // All other top level items.
                    if (GPSTags.ContainsKey(entry.Name))
                    {
                        // Top-level GPS names must already carry the GPS prefix, unlike children
                        // of the gps group.
                        AddMetaData(
                            sourceImage,
                            GPSTags[entry.Name],
                            entry.GetValue(imageMetaData.Raw));
                    }

                }
                catch (Exception)
                {
                    // some entries might be missing - no worries, we'll just skip it.
                }
            }

            // Stamped again last: SetPropertyItem replaces an item with the same id, so any
            // Software value taken from Raw is overwritten by the fixed name.
            SetString(sourceImage, ExifTags["Software"], "LorledexCLI");
        }

        /// <summary>
        /// Writes a null-terminated ASCII tag. Encoding.ASCII emits one byte per char (non-ASCII
        /// chars become '?'), so a Len of length + 1 matches the array; "Pixel" gives 6 bytes
        /// ending in 0.
        /// </summary>
        private static void SetString(System.Drawing.Bitmap sourceImage, Tuple<int, PropertyTagType> tagIdAndType, string value)
        {
            if (string.IsNullOrEmpty(value))
                return;

            var id = tagIdAndType.Item1;
            var propertyType = tagIdAndType.Item2;

            // Tags of any other type are left unwritten, so passing a Rational tag here does
            // nothing.
            if (propertyType != PropertyTagType.ASCII)
                return;

            PropertyItem propertyItem = CreatePropertyItem();
            propertyItem.Id = id;
            propertyItem.Type = (short)propertyType;
            var bytes = Encoding.ASCII.GetBytes(value + '\0');
            propertyItem.Value = bytes;
            propertyItem.Len = value.Length + 1;

            sourceImage.SetPropertyItem(propertyItem);
        }

        /// <summary>
        /// Encodes a decimal-degree coordinate as three rationals (degrees, minutes, seconds), each
        /// a 4-byte numerator followed by a 4-byte denominator. Returns false and writes nothing
        /// for null or zero.
        /// </summary>
        private static bool SetLocation(System.Drawing.Bitmap sourceImage, Tuple<int, PropertyTagType> tagIdAndType, decimal? value)
        {
            if (value == 0 || value == null) return false;
            var id = tagIdAndType.Item1;
            var propertyType = tagIdAndType.Item2;

            PropertyItem propertyItem = CreatePropertyItem();
            propertyItem.Id = id;
            propertyItem.Type = (short)propertyType;
            // The new array is all zeros, so the minutes and seconds numerators stay 0, and only
            // their denominators are filled in below, giving 0/1.
            propertyItem.Value = new byte[24];
            // Degrees keep six decimals: -122.4194157 → abs 122.4194157 → rounded 122.419416 →
            // numerator 122419416 over 1000000. The sign is dropped. Convert.ToInt32 throws
            // OverflowException above about 2147.48, far outside the coordinate range.
            Array.Copy(BitConverter.GetBytes(Convert.ToInt32(Math.Round(Math.Abs((decimal)value), 6) * 1000000)), propertyItem.Value, 4);
            Array.Copy(BitConverter.GetBytes(1000000), 0, propertyItem.Value, 4, 4);
            // Offsets 12 and 20 are the denominators of the minutes and seconds rationals.
            Array.Copy(BitConverter.GetBytes(1), 0, propertyItem.Value, 12, 4);
            Array.Copy(BitConverter.GetBytes(1), 0, propertyItem.Value, 20, 4);
            propertyItem.Len = propertyItem.Value.Length + 1;

            sourceImage.SetPropertyItem(propertyItem);
            return true;
        }


        /// <summary>
        /// Chooses a byte layout from the JToken kind and the tag's declared type; any pair not
        /// handled leaves Value null, and the item is then not written. If value is not a JToken,
        /// the as-cast gives null and reading Type throws, which the caller's catch absorbs.
        /// </summary>
        private static void AddMetaData(Bitmap image, Tuple<int, PropertyTagType> tagIdAndType, dynamic value)
        {
            byte tempByte;
            short tempShort;

            var id = tagIdAndType.Item1;
            var propertyType = tagIdAndType.Item2;

            System.Drawing.Imaging.PropertyItem propItem = CreatePropertyItem();
            propItem.Id = id;
            propItem.Type = (short)propertyType;

            // Integer tokens have no case, so an integer JSON value writes nothing whatever the
            // tag type.
            switch ((value as JToken).Type)
            {
                // Strings
                case JTokenType.String:
                    // Unlike SetString, an empty string still gets written here, as a lone
                    // terminator byte with Len 1.
                    if (propertyType == PropertyTagType.ASCII)
                    {
                        var temp = (value as JToken).ToString();
                        var bytes = Encoding.ASCII.GetBytes(temp + '\0');
                        propItem.Value = bytes;
                        propItem.Len = (value as JToken).ToString().Length + 1;
                    }
                    else if (propertyType == PropertyTagType.Byte)
                    {
                        propItem.Value = new byte[1];
                        // TryParse leaves 0 on failure, so "abc" writes a zero byte. On a
                        // little-endian machine the one byte copied from the short is the value
                        // itself.
                        byte.TryParse((value as JToken).Value<string>(), out tempByte);
                        Array.Copy(BitConverter.GetBytes((short)tempByte), propItem.Value, 1);
                        propItem.Len = propItem.Value.Length + 1;
                    }
                    else if (propertyType == PropertyTagType.Short)
                    {
                        propItem.Value = new byte[2];
                        // "3" gives bytes 03 00 on a little-endian machine; out-of-range or
                        // non-numeric text gives 0.
                        short.TryParse((value as JToken).Value<string>(), out tempShort);
                        Array.Copy(BitConverter.GetBytes(tempShort), propItem.Value, 2);
                        propItem.Len = propItem.Value.Length + 1;
                    }
                    else if (propertyType == PropertyTagType.Rational)
                    {
                        // Text is split on '/' first, and on ':' only if there is no slash. Each
                        // piece becomes its own rational with three decimals over 1000, so
                        // "10:30:15.5" gives 10000/1000, 30000/1000 and 15500/1000 in 24 bytes. A
                        // piece that does not parse becomes 0/1000.
                        var temp = (value as JToken).Value<string>().Split('/');
                        if (temp.Length == 1)
                        {
                            temp = (value as JToken).Value<string>().Split(':');
                        }
                        propItem.Value = new byte[temp.Length * 8];
                        int j = 0;
                        foreach (string t in temp)
                        {
                            double result;
                            double.TryParse(t, out result);
                            Array.Copy(BitConverter.GetBytes(Convert.ToInt32(Math.Round(result, 3) * 1000)), 0, propItem.Value, j, 4);
                            Array.Copy(BitConverter.GetBytes(1000), 0, propItem.Value, j + 4, 4);
                            j += 8;
                        }
                        propItem.Len = propItem.Value.Length + 1;
                    }
                    break;
                // Numbers
                case JTokenType.Float:
                    // Floats are written only for Rational tags; for any other type Value stays
                    // null.
                    if (propertyType == PropertyTagType.Rational)
                    {
                        // Ids 0x02 and 0x04 are GPSLatitude and GPSLongitude. They use the same
                        // 24-byte degree/minute/second layout as SetLocation, and likewise store
                        // only the absolute value.
                        if (id == 0x04 || id == 0x02)
                        {
                            propItem.Value = new byte[24];
                            // Same 24-byte layout as SetLocation but from a double: 48.8583701 →
                            // 48858370/1000000, with minutes and seconds 0/1.
                            var val = Convert.ToInt32(Math.Round(Math.Abs((double)(value as JToken)), 6) * 1000000);
                            Array.Copy(BitConverter.GetBytes(val), propItem.Value, 4);
                            Array.Copy(BitConverter.GetBytes(1000000), 0, propItem.Value, 4, 4);
                            Array.Copy(BitConverter.GetBytes(1), 0, propItem.Value, 12, 4);
                            Array.Copy(BitConverter.GetBytes(1), 0, propItem.Value, 20, 4);
                            propItem.Len = propItem.Value.Length + 1;
                        }
                        else
                        {
                            propItem.Value = new byte[8];
                            // Other rationals keep two decimals over 100: 2.8 → 280/100, a single
                            // rational in 8 bytes.
                            var val = Convert.ToInt32(Math.Round((double)(value as JToken), 2) * 100);
                            Array.Copy(BitConverter.GetBytes(val), propItem.Value, 4);
                            Array.Copy(BitConverter.GetBytes(100), 0, propItem.Value, 4, 4);
                            propItem.Len = propItem.Value.Length + 1;
                        }
                    }
                    break;
                // Array
                case JTokenType.Array:
                    // Every element is cast to int, so a non-numeric element throws and the
                    // caller's catch drops the whole entry. Rational, Byte and ASCII tags have no
                    // array branch and write nothing.
                    int[] results = ((JArray)value).Select(jv => (int)jv).ToArray();
                    if (propertyType == PropertyTagType.Short)
                    {
                        var bytes = new byte[results.Length * 2];
                        int k = 0;
                        foreach (int result in results)
                        {
                            // Only the low two bytes of each int are kept, so values above 65535
                            // lose their upper bits.
                            System.Buffer.BlockCopy(BitConverter.GetBytes(result), 0, bytes, k, 2);
                            k += 2;
                        }
                        propItem.Value = bytes;
                        propItem.Len = propItem.Value.Length + 1;
                    }
                    else if (propertyType == PropertyTagType.Long)
                    {
                        var bytes = new byte[results.Length * 4];
                        int k = 0;
                        foreach (int result in results)
                        {
                            // Each int fills a full four-byte slot, so [1, 2] becomes 8 bytes.
                            System.Buffer.BlockCopy(BitConverter.GetBytes(result), 0, bytes, k, 4);
                            k += 4;
                        }
                        propItem.Value = bytes;
                    }
                    // MetaData Specific
                    else if (propertyType == PropertyTagType.Undefined)
                    {
                        // Undefined arrays store the low byte of each int, one byte per element,
                        // with Len equal to the buffer size.
                        int arrayLength = results.Length;
                        int temp = 0;
                        // Tag 0x9000 always gets a 4-byte buffer, and a 3-element array is shifted
                        // right by one: [2,3,1] becomes 00 02 03 01. More than four elements
                        // overrun the buffer and throw.
                        if (propItem.Id == 0x9000)
                        {
                            if (arrayLength == 3)
                            {
                                temp = 1;
                            }
                            arrayLength = 4;
                        }
                        var bytes = new byte[arrayLength];
                        foreach (int result in results)
                        {
                            Buffer.BlockCopy(BitConverter.GetBytes(result), 0, bytes, temp, 1);
                            temp += 1;
                        }
                        propItem.Value = bytes;
                        propItem.Len = arrayLength;
                    }
                    break;
                // Boolean
                case JTokenType.Boolean:
                    // value.Value is the boxed bool of the JValue; true becomes 1 and false
                    // becomes 0 in every layout below.
                    if (value.Value != null)
                    {
                        if (propertyType == PropertyTagType.Short)
                        {
                            propItem.Value = new byte[2];
                            Array.Copy(BitConverter.GetBytes(Convert.ToInt16(value.Value)), propItem.Value, 2);
                            propItem.Len = propItem.Value.Length + 1;
                        }
                        else if (propertyType == PropertyTagType.Long)
                        {
                            propItem.Value = new byte[4];
                            Array.Copy(BitConverter.GetBytes(Convert.ToInt32(value.Value)), propItem.Value, 4);
                            propItem.Len = propItem.Value.Length + 1;
                        }
                        else if (propertyType == PropertyTagType.Undefined)
                        {
                            // BitConverter.GetBytes(bool) already returns a single byte, 1 or 0.
                            propItem.Value = new byte[1];
                            Array.Copy(BitConverter.GetBytes(value.Value), propItem.Value, 1);
                            propItem.Len = propItem.Value.Length + 1;
                        }
                        else if (propertyType == PropertyTagType.Rational)
                        {
                            // Booleans become 1/1 or 0/1.
                            propItem.Value = new byte[8];
                            Array.Copy(BitConverter.GetBytes(Convert.ToInt32(value.Value)), propItem.Value, 4);
                            Array.Copy(BitConverter.GetBytes(1), 0, propItem.Value, 4, 4);
                            propItem.Len = propItem.Value.Length + 1;
                        }
                    }
                    break;
                // Null
                case JTokenType.Null:
                    // A JSON null writes nothing.
                    break;
            }
            // Only a branch that filled Value leads to a write, so unsupported token and type
            // pairs are skipped silently rather than written as empty tags.
            if (propItem.Value != null) { image.SetPropertyItem(propItem); }
        }

        // For some reason we need to take a detour through a private constructor to create PropertyItem instances.
        private static PropertyItem CreatePropertyItem()
        {
            // Reflection finds the parameterless instance constructor of any visibility and
            // invokes it. Each call returns a new PropertyItem, which the callers then fill in
            // before SetPropertyItem.
            return (PropertyItem)typeof(PropertyItem)
                .GetConstructor(BindingFlags.Instance | BindingFlags.NonPublic
                    | BindingFlags.Public, null, new Type[0], null)
                    .Invoke(null);
        }
    }
}
