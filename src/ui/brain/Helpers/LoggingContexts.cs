/*
 * Holds bracketed tag strings as const fields; because they are const, their values are copied
 * into each assembly that references them at build time.
 */
namespace ui.brain.Helpers
{
    public static class LoggingContexts
    {
        public const string ANGULAR_LOG_ENTRY = "[AngularLogEntry]";
        public const string HYBRID_APP_COMMUNICATION = "[HybridAppCommunication]";
        public const string HYBRID_APP_REALLY_BROKEN = "[HybridAppBroken]";
        public const string HYBRID_APP_STARTUP = "[HybridAppStartup]";
        public const string HYBRID_APP_TIMINGS = "[HybridAppTimings]";
    }
}
