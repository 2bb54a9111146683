/*
 * Server regions with explicit values, so reordering members keeps their numbers.
 */
namespace lorledex.api.Enums;

public enum ServerRegionType
{
    AU = 0,
    UK = 44
}
