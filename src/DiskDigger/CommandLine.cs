using System;

namespace DiskDigger
{
    /// <summary>
    /// The command-line mode. Not done yet: it says so and fails.
    /// </summary>
    public static class CommandLine
    {
        public static int Run(string[] args)
        {
            Console.Error.WriteLine("The command-line mode is not done yet.");
            return 1;
        }
    }
}
