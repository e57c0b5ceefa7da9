/*
 * Categories passed with each telemetry post; the posts shown use BACKEND.
 */
namespace RemediationCommon.Misc
{
    public enum TelemetryStability
    {
        HandledException,
        UnhandledException,
        MediumRisk,
        MediumRisk1,
        MediumRisk2,
        BACKEND
    }
}
