/*
 * Launches an installer executable from the running program's own directory and maps its answer to
 * a HelperInstallStatus. Install and InstallDefault differ only in the mode string they hand to
 * Run. Run passes that mode and the plist name as arguments, then captures trimmed standard output
 * and error. The exit code and the output text decide the status. Run returns InstallerUnavailable
 * without launching anything when IsSupported is false or no binary is found. It logs a summary
 * only when the process actually ran.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace DiskDigger
{
    // Outcome of one request made through the installer binary.
    public sealed class HelperInstallerResult
    {
        /// <summary>
        /// Run assigns Status on every path it returns from, so callers should test Status rather
        /// than ExitCode.
        /// </summary>
        public HelperInstallStatus Status;
        /// <summary>
        /// Stays 0 when the process never started, which is why a zero here alone does not mean
        /// success.
        /// </summary>
        public int ExitCode;
        public string StdOut = Framework.Messages.aC();
        public string StdErr = Framework.Messages.aC();
    }

    // Runs the helper installer binary that is bundled next to the app. A build
    // with no installer binary beside it reports the installer as unavailable.
    public static class HelperInstaller
    {
        public static bool IsSupported => global::Imaging.EndianConverter.cw;

        // File name of the bundled installer binary on this platform.
        public static string InstallerExecutableName = Framework.Messages.ag();

        // Property list file name passed to the installer.
        public static string PlistName = Framework.Messages.aG();

        public static HelperInstallerResult Install()
        {
            return Run(Framework.Messages.CT());
        }

        public static HelperInstallerResult InstallDefault()
        {
            return Run(Framework.Messages.Ct());
        }

        // Path of the bundled installer binary beside the main executable, or null
        // when this build does not carry one.
        public static string FindInstallerPath()
        {
            // Prefers the main module's file name and falls back to the entry assembly's location
            // when no main module is available.
            string exePath = Process.GetCurrentProcess().MainModule?.FileName
                              ?? Assembly.GetEntryAssembly()?.Location;
            if (string.IsNullOrEmpty(exePath))
            {
                return null;
            }

            string dir = Path.GetDirectoryName(exePath);
            if (string.IsNullOrEmpty(dir))
            {
                return null;
            }

            string candidate = Path.Combine(dir, InstallerExecutableName);
            // A missing file yields null instead of an exception, and Run turns that into
            // InstallerUnavailable with the file name in StdErr.
            return File.Exists(candidate) ? candidate : null;
        }

        private static HelperInstallerResult Run(string mode)
        {
            HelperInstallerResult result = new HelperInstallerResult();

            if (!IsSupported)
            {
                result.Status = HelperInstallStatus.InstallerUnavailable;
                result.StdErr = Framework.Messages.Cu();
                return result;
            }

            string exe = FindInstallerPath();
            if (exe == null)
            {
                result.Status = HelperInstallStatus.InstallerUnavailable;
                result.StdErr = Framework.Messages.CV() + InstallerExecutableName + Framework.Messages.Cv();
                return result;
            }

            var psi = new ProcessStartInfo
            {
                FileName = exe,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            // ArgumentList passes each value as a separate argument, so spaces inside them are not
            // split; mode comes first, the plist name second.
            psi.ArgumentList.Add(mode);
            psi.ArgumentList.Add(PlistName);

            try
            {
                using Process proc = Process.Start(psi);
                if (proc == null)
                {
                    result.Status = HelperInstallStatus.InstallerUnavailable;
                    result.StdErr = Framework.Messages.CW() + exe;
                    return result;
                }

                // Output is trimmed so the exact comparisons further down are not thrown off by a
                // trailing newline.
                result.StdOut = proc.StandardOutput.ReadToEnd().Trim();
                result.StdErr = proc.StandardError.ReadToEnd().Trim();
                // Waiting after both streams have been drained makes ExitCode valid to read on the
                // next line.
                proc.WaitForExit();
                result.ExitCode = proc.ExitCode;
            }
            catch (Exception e)
            {
                // Any failure while starting the process or reading its output is reported as
                // InstallerUnavailable, with the exception text in StdErr.
                result.Status = HelperInstallStatus.InstallerUnavailable;
                result.StdErr = Framework.Messages.Cw() + e.Message;
                return result;
            }

            // the installer answers on stdout and uses the exit code for failure
            if (result.ExitCode == 0)
            {
                string answer = result.StdOut;
                // Exit code 0 with output that matches none of the four expected answers counts as
                // Error.
                if (answer == Framework.Messages.CX()) result.Status = HelperInstallStatus.Enabled;
                else if (answer == Framework.Messages.Cx()) result.Status = HelperInstallStatus.RequiresApproval;
                else if (answer == Framework.Messages.CY()) result.Status = HelperInstallStatus.NotRegistered;
                else if (answer == Framework.Messages.Cy()) result.Status = HelperInstallStatus.NotFound;
                else result.Status = HelperInstallStatus.Error;
            }
            else if (result.ExitCode == 3)
            {
                // Exit code 3 is grouped with launch failures; every other non-zero code becomes
                // Error.
                result.Status = HelperInstallStatus.InstallerUnavailable;
            }
            else
            {
                result.Status = HelperInstallStatus.Error;
            }

            // The stderr part of the line is appended only when StdErr is non-empty.
            global::Imaging.EndianConverter.Log(Framework.Messages.CZ() + mode + Framework.Messages.Cz() + result.Status.ToString() + Framework.Messages.cA() + result.ExitCode.ToString()
                  + (string.IsNullOrEmpty(result.StdErr) ? Framework.Messages.R() : Framework.Messages.ca() + result.StdErr + Framework.Messages.R()));

            return result;
        }
    }
}
