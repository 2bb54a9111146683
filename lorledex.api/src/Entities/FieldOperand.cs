/*
 * Refers to a field by id inside an expression, together with its data type, and renders either
 * the id or the matching field name.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace lorledex.api.Entities
{
    public class FieldOperand : Operand
    {
        public FieldOperand()
        {
            this.Type = "field";
        }

        [JsonPropertyName("field")]
        public string Field { get; set; }

        [JsonPropertyName("data_type")]
        public string DataType { get; set; }

        public override Operand copy()
        {
            return new FieldOperand()
            {
                Type = this.Type,
                DataType = this.DataType,
                Field = this.Field
            };
        }

        /// <summary>
        /// Looks in fields for an entry whose Id equals the stored id and returns that entry's
        /// FieldName, taking the first match. A null list or no match falls back to the raw id.
        /// </summary>
        public override string ToParsableString(List<Field> fields)
        {
            if(fields != null)
            {
                for(int i=0;i<fields.Count;i++)
                {
                    if(fields[i].Id == this.Field)
                    {
                        return fields[i].FieldName;
                    }
                }
            }
            return this.Field;
        }

        /// <summary>
        /// Unlike ToParsableString, this returns the raw id with no lookup.
        /// </summary>
        public override string ToString()
        {
            return this.Field;
        }
    }
}
