/*
 * Holds one settable process-wide logger, null until something assigns it.
 */
namespace caltevia.Common.Core.Logging
{
    public static class LogProvider
    {
        public static ILogger Current { get; set; }
    }
}
