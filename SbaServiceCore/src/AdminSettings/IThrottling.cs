/*
 * Counts failed attempts and reports whether more attempts are currently throttled.
 */
namespace SbaServiceCore.AdminSettings
{
    public interface IThrottling
    {
        void IncrementInvalidCount();

        void ResetAttemptCount();

        bool CurrentlyThrottled { get; }
    }
}
