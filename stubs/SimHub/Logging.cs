// Stand-in for SimHub's log: one line a message, with its level, on standard output.
using System;

namespace SimHub.Logging
{
    public static class Current
    {
        public static void Info(string message) => Console.WriteLine("INFO  " + message);

        public static void Warn(string message) => Console.WriteLine("WARN  " + message);
    }
}
