using lorledex.entities.Base;
using lorledex.entities.Extensions;
using lorledex.api.Entities;

namespace lorledex.api;

/// <summary>
/// Top-level client contract for the platform.
/// </summary>
public interface ILorledexApi
{
    /// <summary>
    /// Throws when the environment is not found.
    /// </summary>
    public Task<LorledexEnvironment?> ValidateEnvironment(string envId);
}
