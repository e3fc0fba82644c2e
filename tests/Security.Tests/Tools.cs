using System.Diagnostics;
using Xunit;

namespace Security.Tests
{
    /// <summary>What the tests share: running the Debian tools that make their disk images.</summary>
    internal static class Tools
    {
        /// <summary>Runs a tool to its end; a non-zero exit fails the test with its error text.</summary>
        public static void Run(string tool, string arguments, string input = null)
        {
            ProcessStartInfo start = new ProcessStartInfo(tool, arguments)
            {
                RedirectStandardInput = input != null,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            start.Environment["MTOOLS_SKIP_CHECK"] = "1";
            using Process process = Process.Start(start);
            if (input != null)
            {
                process.StandardInput.Write(input);
                process.StandardInput.Close();
            }
            string error = process.StandardError.ReadToEnd();
            process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            Assert.True(process.ExitCode == 0, tool + " " + arguments + ": " + error);
        }
    }
}
