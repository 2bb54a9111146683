namespace lorledex.inout.NewtonsoftJson
{
    /// <summary>
    /// EXIF field types, as written to PropertyItem.Type.
    /// </summary>
    public enum PropertyTagType
    {
        Byte = 1,
        ASCII = 2,
        Short = 3,
        Long = 4,
        Rational = 5,
        Undefined = 7
    }
}
