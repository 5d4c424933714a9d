namespace Selbevio.Net
{
    /// <summary>
    /// None must stay zero, because MaintenanceMode.Empty relies on the default value.
    /// </summary>
    public enum MaintenanceModeType
    {
        // MaintenanceMode.Empty (the service is up) has the default value
        None = 0,

        // HTTP 503/502 without a usable Retry-After
        Unscheduled,

        // HTTP 503/502 with a Retry-After in the future (MaintenanceMode.ExpectedCompletion)
        Scheduled
    }
}
