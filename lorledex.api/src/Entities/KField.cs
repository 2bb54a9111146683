/*
 * Exposes one feature type Field to the API with its id, export name and data type, and passes the
 * list id and input type through from the wrapped Field.
 */
using lorledex.entities;
using System;
using System.Text.Json.Serialization;

namespace lorledex.api.Entities
{
    public class KField
    {
        Field _associatedObject;


        [System.ComponentModel.Description("The field id will be the property index into the properties object of a geojson feature")]
        [JsonPropertyName("id")]
        public string Id { get; set; }
        [System.ComponentModel.Description("The field name used in data exports")]
        [JsonPropertyName("field_name")]
        public string ExportName { get; set; }
        [System.ComponentModel.Description("The field data type. The data type can be one of text, number, int (integer), date, time, datetime, boolean, or array. A field with data type of array will be a photo field. A photo field in a feature will contain an array of attachment ids, which can be used in attachment api calls")]
        [JsonPropertyName("data_type")]
        public string DataType { get; set; }

        /// <summary>
        /// Only the exact data type "array" marks an attachment field; any other value, including
        /// null, gives false.
        /// </summary>
        public bool IsAttachmentField { get { return DataType == "array"; } }
        /// <summary>
        /// This and InputType read the wrapped Field on each call, so later changes to it show
        /// here. The null check is only a guard, since the constructor rejects null.
        /// </summary>
        public string ListId { get { return _associatedObject == null ? null : _associatedObject.ListId;  } }
        public string InputType { get { return _associatedObject == null ? null : _associatedObject.InputType; } }

        public KField(Field field)
        {
            if (field == null) { throw new ArgumentNullException("field"); }

            _associatedObject = field;

            Id = field.Id;
            ExportName = field.FieldName;
            DataType = field.DataType;
        }

        public Field GetAssociatedObject()
        {
            return _associatedObject;
        }
    }
}
