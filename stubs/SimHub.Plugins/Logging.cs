// Stand-in for the SimHub host's log: every line goes to standard error.
using System;

namespace SimHub.Logging
{
    public static class Current
    {
        public static void Info(string message) => Console.Error.WriteLine("INFO " + message);

        public static void Warn(string message) => Console.Error.WriteLine("WARN " + message);

        public static void Error(string message, Exception exception) => Console.Error.WriteLine("ERROR " + message + ": " + exception);
    }
}
