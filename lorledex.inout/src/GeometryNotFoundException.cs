/*
 * Exception carrying the FeatureCollection involved when a geometry is not found.
 */
using System;
using lorledex.api.Entities;

namespace lorledex.inout;

public class GeometryNotFoundException : Exception
{
    /// <summary>
    /// Set only by the payload constructor; the other constructors leave it null.
    /// </summary>
    public FeatureCollection Payload { get; private set; }

    /// <summary>
    /// No message reaches the base, so Message shows the default Exception text.
    /// </summary>
    public GeometryNotFoundException(FeatureCollection payload)
    {
        Payload = payload;
    }

    public GeometryNotFoundException()
    {
    }

    public GeometryNotFoundException(string message) : base(message)
    {
    }

    public GeometryNotFoundException(string message, Exception inner) : base(message, inner)
    {
    }
}
