using System;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;

namespace Dorvara.Plugins.Authorizer
{
    /// <summary>
    /// Starts programs and identifies this computer.
    /// </summary>
    internal static class FileHelper
    {
        /// <summary>
        /// Starts a program.
        /// </summary>
        /// <param name="fileName">The program's file.</param>
        /// <param name="arguments">The arguments passed to the program.</param>
        /// <param name="hidden">Whether the program runs without a window.</param>
        /// <param name="waitForExit">Whether to wait until the program ends.</param>
        /// <returns>Null when the program ran and ended with 0; else what went wrong.</returns>
        public static string Execute(string fileName, string arguments, bool hidden, bool waitForExit)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo(fileName, arguments);
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = hidden;
            startInfo.RedirectStandardError = waitForExit;

            try
            {
                using (Process process = Process.Start(startInfo))
                {
                    if (!waitForExit)
                    {
                        return null;
                    }

                    string errorOutput = process.StandardError.ReadToEnd();
                    process.WaitForExit();
                    if (process.ExitCode == 0)
                    {
                        return null;
                    }

                    return string.Format("{0} ended with the code {1}: {2}", fileName, process.ExitCode, errorOutput.Trim());
                }
            }
            catch (Exception exception)
            {
                return string.Format("{0} could not be started: {1}", fileName, exception.Message);
            }
        }

        /// <summary>
        /// Gets this computer's id: a hex digest of the first network interface's physical address, or of the machine name where there is none.
        /// </summary>
        /// <returns>The hardware id, the same in every run.</returns>
        public static string GetHardwareId()
        {
            byte[] address = NetworkInterface.GetAllNetworkInterfaces()
                .Select(networkInterface => networkInterface.GetPhysicalAddress().GetAddressBytes())
                .FirstOrDefault(bytes => bytes.Length > 0)
                ?? Encoding.UTF8.GetBytes(Environment.MachineName);

            using (SHA1 sha1 = SHA1.Create())
            {
                return string.Concat(sha1.ComputeHash(address).Select(b => b.ToString("x2")));
            }
        }
    }
}
