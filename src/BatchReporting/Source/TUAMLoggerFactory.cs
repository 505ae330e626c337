/*
 * Hands out one shared TUAMLogger, created when the class is first used.
 */
namespace IBM.TUAM.Logging
{
    class TUAMLoggerFactory
    {
        private static TUAMLogger logger = new TUAMLogger();

        public static TUAMLogger Logger
        {
            get { return logger; }
        }
    }
}
