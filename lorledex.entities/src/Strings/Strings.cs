/*
 * String codes for field data types and field input types, held as public static fields. Six codes
 * appear in both classes: text, number, date, time, datetime and boolean.
 */
using System;
using System.Collections.Generic;


namespace lorledex.entities.Strings
{
    /// <summary>
    /// Codes for how a field's value is typed; Integer is coded "int", not "integer".
    /// </summary>
    public static class FieldDataTypes
    {
        public static string Text = "text";
        public static string Number = "number";
        public static string Integer = "int";
        public static string Date = "date";
        public static string Time = "time";
        public static string DateTime = "datetime";
        public static string Boolean = "boolean";
        public static string Virtual = "virtual";
        public static string Array = "array";
    }

    /// <summary>
    /// Codes for how a field is entered or shown; after the codes shared with data types, the rest
    /// exist only as input types.
    /// </summary>
    public static class FieldInputTypes
    {
        public static string Text = "text";
        public static string Number = "number";
        public static string Date = "date";
        public static string Time = "time";
        public static string DateTime = "datetime";
        public static string Boolean = "boolean";
        public static string Multiline = "multiline";
        public static string InlineLabel = "inline_label";
        public static string List = "list";
        public static string CheckBox = "checkbox";
        public static string Photo = "photo";
        public static string Document = "document";
        public static string Signature = "signature";
        public static string Link = "link";
        public static string Calculated = "calculated";
        public static string Autovalue = "autovalue";
    }
}
