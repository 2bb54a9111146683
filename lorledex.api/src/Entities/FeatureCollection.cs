/*
 * Describes a feature collection: its geometry type, feature count, extent, initial view,
 * coordinate system and fields. Each field is a tuple of id, name, type, width and precision.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace lorledex.api.Entities
{
    public class FeatureCollection : lorledex.entities.Base.ModelBase
    {
        /// <summary>
        /// Returns true for every instance.
        /// </summary>
        public bool IsValid()
        {
            return true;
        }
        public string GeometryType { get; set; }
        public int FeatureCount { get; set; }
        public double XMin { get; set; }
        public double XMax { get; set; }
        public double YMin { get; set; }
        public double YMax { get; set; }
        public double InitX { get; set; }
        public double InitY { get; set; }
        public int InitZoomLevel { get; set; }
        public string CoordSys { get; set; }
        public List<Tuple<string, string, string, int, int>> Fields { get; set; } //(id, Name, Type, Width, Precision)

        /// <summary>
        /// True when some field has the id _id, and false when Fields is null.
        /// </summary>
        public bool HasLorledexFields => this.Fields == null ? false : this.Fields.FirstOrDefault(item => item.Item1 == "_id") != null;
        /// <summary>
        /// Removes only the first field whose id matches. A null list or an unknown id leaves
        /// Fields unchanged.
        /// </summary>
        public  void RemoveField(string fieldId)
        {
            if(this.Fields == null)
            {
                return;
            }

            Tuple<string, string, string, int, int> currentField = this.Fields.FirstOrDefault(f => f.Item1 == fieldId);
            if (currentField != null)
            {
                this.Fields.Remove(currentField);
            }
        }
    }
}
