/*
 * Writes log lines to standard output, each stamped with local time, level, the type's full name
 * and the method. Log looks up a format string in a named resource set of the type's assembly and
 * fills in its placeholders, while Trace prefixes the text with the trace type's name.
 */
using System;
using System.Resources;

namespace IBM.TUAM.Logging
{
    enum Level
    {
        FATAL,
        ERROR,
        INFO
    }

    enum TraceType
    {
        APPLICATION_ERROR
    }

    class TUAMLogger
    {
        /* writes the message that messageKey names in the resources of resourceName, with its parameters, to the console */
        public void Log(bool isMessage, Level level, Type type, string method, string resourceName, string messageKey,
            object[] parameters)
        {
            // A key that is not found makes GetString return null, and string.Format then throws
            // ArgumentNullException.
            ResourceManager resources = new ResourceManager(resourceName, type.Assembly);
            WriteLine(level, type, method, string.Format(resources.GetString(messageKey), parameters));
        }

        public void Trace(TraceType traceType, Level level, Type type, string method, string message)
        {
            WriteLine(level, type, method, traceType + ": " + message);
        }

        private void WriteLine(Level level, Type type, string method, string text)
        {
            Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss} {1} {2}.{3} {4}", DateTime.Now, level, type.FullName, method, text);
        }
    }
}
