namespace lorledex.entities.Enums
{
    /// <summary>
    /// Member names are sent as they are (ToString) as the replicate mode; refresh, sync and
    /// keep_local are lowercase, Create is not.
    /// </summary>
    public enum ReplicationMode
    {
        refresh,        
        sync,        
        keep_local,
        Create
    }
}
