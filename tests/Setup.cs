using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using StandIns;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dorvara.Plugins.Authorizer.Tests
{
    /// <summary>
    /// Starts the stand-ins and points Authorizer's static state at them, as the README's start does.
    /// </summary>
    internal static class Setup
    {
        /// <summary>
        /// The loopback address where the licence-server stand-in listens.
        /// </summary>
        public const string StandInAddress = "127.0.0.1";

        /// <summary>
        /// A loopback address where no licence server listens.
        /// </summary>
        public const string SilentAddress = "127.0.0.2";

        /// <summary>
        /// Starts the stand-ins once, with http_proxy pointing at the web service's stand-in.
        /// </summary>
        private static readonly Lazy<bool> Started = new Lazy<bool>(() =>
            {
                StandInServers.Start();
                Environment.SetEnvironmentVariable("http_proxy", "http://127.0.0.1:" + StandInServers.WebServicePort);
                return true;
            });

        /// <summary>
        /// Saves the licence server's address and resets the callers' settings.
        /// </summary>
        /// <param name="address">The licence server's address to save.</param>
        public static void Reset(string address)
        {
            Assert.True(Started.Value);
            Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create));
            Authorizer.SetLicenseServerIP(address);
            Authorizer.ShowDialogCallback = null;
            Authorizer.ShowMessageBoxCallback = null;
            Authorizer.IsDisplayingLicenseServerMessages = true;
            Authorizer.LicensesToAssignCount = 1;
            Authorizer.ExternalUserRoleToken = null;
        }

        /// <summary>
        /// Gets the exit code that Main returns for a refused check: the XOR of the SHA-1 bytes of the challenge followed by n.
        /// </summary>
        /// <param name="challenge">The challenge.</param>
        /// <returns>The exit code.</returns>
        public static int RefusedExitCode(string challenge)
        {
            using (SHA1 sha1 = SHA1.Create())
            {
                return sha1.ComputeHash(Encoding.ASCII.GetBytes(challenge + "n")).Aggregate(0, (result, b) => result ^ b);
            }
        }
    }
}
