/*
 * Exposes a domain's name and base address as both Uri and string.
 */
using System;
using lorledex.api.Enums;

namespace lorledex.api.Entities
{
    public interface ILorledexDomain
    {
        string Name { get; }
        Uri BaseUri { get; }
        string BaseUrl { get; }
    }
}
