using lorledex.api.Entities;

namespace lorledex.api
{
    /// <summary>
    /// Every setting but ExcludeLogFile is nullable and has no default, so consumers must handle
    /// unset values.
    /// </summary>
    public class LorledexSettings
    {
        public string? ApiKey { get; set; }
        public string? Environment { get; set; }
        public string? File { get; set; }
        public ProxyDetails? Proxy { get; set; }

        public bool ExcludeLogFile { get; set; }
        public string? LogFolder { get; set; }
    }


    /// <summary>
    /// Datasets and Projects may be null; IncludeData is false unless set.
    /// </summary>
    public class KpkSettings
    {
        public IEnumerable<string>? Datasets { get; set; }
        public IEnumerable<string>? Projects { get; set; }
        public bool IncludeData { get; set; }
    }
}
