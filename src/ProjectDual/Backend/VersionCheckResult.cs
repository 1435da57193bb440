/*
 * Outcomes of an app version check, including forced update and maintenance.
 */
namespace ProjectDual.Backend
{
    public enum VersionCheckResult
    {
        UpToDate,
        UpdateAvailable,
        ForceUpdate,
        Maintenance,
        CheckFailed,
    }
}
