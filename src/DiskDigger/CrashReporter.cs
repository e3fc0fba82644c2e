using System;
using Imaging;

namespace DiskDigger
{
    /// <summary>
    /// Reports a failure that ended the program: the log gathered so far goes to standard error.
    /// </summary>
    public static class CrashReporter
    {
        public static void Report()
        {
            try
            {
                Console.Error.WriteLine(EndianConverter.LogText());
            }
            catch
            {
            }
        }
    }
}
