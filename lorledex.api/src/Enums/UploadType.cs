/*
 * Upload actions; Skip is zero, so an unset value means skip.
 */
namespace lorledex.api.Enums
{
    public enum UploadType
    {
        Skip,
        Insert,
        Update
    }
}
