/*
 * Scans a delimited text file with CsvHelper's parser and finds the columns whose non-empty values
 * all parse as dates, telling apart dates with and without a time of day. Reading stops early once
 * no candidate column is left. IsHeaderRow compares a row with known header rows without regard to
 * case.
 */
using CsvHelper;
using CsvHelper.Configuration;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace lorledex.inout.FileWorkers
{
    public class CsvWorker
    {

        /// <summary>
        /// Returns each column name with "Date" or "DateTime". A column is DateTime when any value
        /// has a nonzero time of day. Columns that are empty in every row are left out. Cells are
        /// split at the given separator.
        /// </summary>
        public static List<Tuple<string, string>> FindDateFields(string filePath, string seperator)
        {
            // result (names) and dateFields (column indexes) are parallel lists of candidate
            // columns and are trimmed together. allEmptyFields and hasTime track columns by name.
            List<string> allEmptyFields = new List<string>();
            List<string> result = new List<string>();
            List<int> dateFields = new List<int>();
            List<string> hasTime = new List<string>();
            try
            {
                bool isHeader = true;
                DateTime dValue = DateTime.Now;
                using (var sr = new StreamReader(new FileStream(filePath, FileMode.Open, FileAccess.Read)))
                {
                    // InvariantCulture only shapes how cells are split here; DateTime.TryParse
                    // below uses the current culture.
                    using (var csv = new CsvParser(sr, new CsvConfiguration(CultureInfo.InvariantCulture) { Delimiter = seperator }, false))
                    {
                        csv.Read();
                        var items = csv.Record;
                        // The loop ends once the parser yields no record. The first record is
                        // taken as the header, which makes every column a candidate.
                        while (items != null)
                        {
                            if (isHeader)
                            {
                                for (int i = 0; i < items.Length; i++)
                                {
                                    result.Add(items[i]);
                                    dateFields.Add(i);
                                    allEmptyFields.Add(items[i]);
                                }
                                isHeader = false;
                            }
                            else
                            {
                                // When every column has been ruled out, the rest of the file is
                                // not read. Candidates are walked from last to first, so
                                // RemoveAt(i) shifts only entries that were already visited.
                                if (dateFields.Count == 0)
                                {
                                    //no more date fields to check
                                    break;
                                }
                                //iterate date fields
                                for (int i = dateFields.Count - 1; i >= 0; i--)
                                {
                                    // A cell missing from a row shorter than the header counts as
                                    // empty.
                                    var currentString = dateFields[i] < items.Length ? items[dateFields[i]] : null;
                                    // Any non-empty cell, whether a date or not, means the column
                                    // is not all-empty.
                                    if (!string.IsNullOrEmpty(currentString))
                                    {
                                        allEmptyFields.Remove(result[i]);
                                    }
                                    // An empty or missing cell never rules a column out; only a
                                    // non-empty value that fails to parse removes it.
                                    if (!DateTime.TryParse(currentString, out dValue))
                                    {
                                        if (!string.IsNullOrEmpty(currentString))
                                        {
                                            allEmptyFields.Remove(result[i]);
                                            //remove it
                                            dateFields.RemoveAt(i);
                                            result.RemoveAt(i);
                                        }
                                    }
                                    else
                                    {
                                        // Example: '2021-03-04' parses to midnight and leaves the
                                        // column a Date, while '2021-03-04 14:30' in any row marks
                                        // it DateTime.
                                        if (dValue.TimeOfDay != TimeSpan.Zero)
                                        {
                                            if (!hasTime.Contains(result[i]))
                                            {
                                                hasTime.Add(result[i]);
                                            }
                                        }
                                    }
                                }
                            }
                            csv.Read();
                            items = csv.Record;
                        }
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
            // Example: a header 'a,b,c' with rows '2021-03-04,x,' and '2021-03-05 08:15,y,' keeps
            // a as a candidate with a time and drops b for 'x'. Column c survives the loop but is
            // removed here as all-empty, giving [('a','DateTime')]. Because flags are kept by
            // name, two columns with the same header share them.
            return result.Where((f) => !allEmptyFields.Contains(f)).Select((f) => !hasTime.Contains(f) ? new Tuple<string, string>(f, "Date") : new Tuple<string, string>(f, "DateTime")).ToList();
        }

        /// <summary>
        /// Returns true when firstRow has as many cells as some header row and every cell matches
        /// the cell at the same position, ignoring case. For example, ['LAT','lon'] matches
        /// ['lat','LON'] but not ['lon','lat'].
        /// </summary>
        private static bool IsHeaderRow(string[] firstRow, List<List<string>> headerRows)
        {
            foreach (var headerRow in headerRows)
            {
                if (firstRow.Count() == headerRow.Count())
                {
                    bool match = true;
                    for (int i = 0; i < headerRow.Count(); i++)
                    {
                        if (!headerRow[i].ToUpper().Equals(firstRow[i].ToUpper()))
                        {
                            match = false;
                            break;
                        }
                    }
                    if (match)
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
