/*
 * Deployment targets; Beta is zero, so it is the default value.
 */
namespace lorledex.api.Enums;

public enum LorledexDeployment
{
    Beta,
    Production,
    Custom
}
