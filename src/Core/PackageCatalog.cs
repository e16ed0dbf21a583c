/*
 * Declares the detection-state and package-source enumerations shared across the core namespace.
 */
namespace GameFix.Core
{
    public enum DetectState
    {
        Unknown,
        Installed,
        Missing,
        Outdated,
        NotApplicable,
        Manual,
        OnDemand,
    }

    public enum PackageSource
    {
        Auto, Official, Offline
    }
}
