namespace lorledex.entities.Enums
{
    /// <summary>
    /// Lowercase member names, so their names read the same as the codes.
    /// </summary>
    public enum ReplicationMode
    {
        refresh,        
        sync,        
        keep_local,
        Create
    }
}
