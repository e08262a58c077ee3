/*
 * Tests Authorizer's licence check and settings against a loopback licence server, plus a Crypto
 * round trip. Each test first calls Setup.Reset, which saves a server address and clears the
 * static callbacks and tokens, so it must come before anything else. Tests assign callbacks to
 * capture or forbid dialogs and message boxes.
 */
using System;
using System.IO;
using Xunit;

namespace Dorvara.Plugins.Authorizer.Tests
{
    /// <summary>
    /// The licence check against the licence-server stand-in, and the settings it reads.
    /// </summary>
    public class LicenseServerTests
    {
        [Fact]
        public void DecodeGivesBackWhatEncodeHid()
        {
            string encoded = Crypto.Encode("user 13/12/2026 17:00", "PASS_PHRASE_PLACEHOLDER", "SALT_PLACEHOLDER", "KEY_PLACEHOLDER", 1, "VECTOR_PLACEHOLDER", 128);

            // Only the absence of the plaintext is checked, not the exact ciphertext.
            Assert.DoesNotContain("user", encoded);
            Assert.Equal("user 13/12/2026 17:00", Crypto.Decode(encoded, "PASS_PHRASE_PLACEHOLDER", "SALT_PLACEHOLDER", "KEY_PLACEHOLDER", 1, "VECTOR_PLACEHOLDER", 128));
        }

        [Fact]
        public void TheServersRefusalIsShownUnderLicenseError()
        {
            Setup.Reset(Setup.SilentAddress);
            string shown = null;
            // The callback joins title and message with ": ", which the two Contains checks below
            // rely on.
            Authorizer.ShowMessageBoxCallback = (message, title) => shown = title + ": " + message;

            Assert.False(Authorizer.ShowLicenseDialog(Setup.StandInAddress, true));
            Assert.Contains("License error: ", shown);
            Assert.Contains("No license is available on this license server.", shown);
            // Reset saved the silent address, so getting the dialog's address back instead of
            // "none" shows the dialog stored the address it was given.
            Assert.Equal(Setup.StandInAddress, Authorizer.GetLicenseServerIP("none"));
        }

        [Fact]
        public void WithNoServerTheQuietCheckFailsWithoutDialogOrMessage()
        {
            Setup.Reset(Setup.SilentAddress);
            // Both callbacks throw, so any dialog or message during the quiet check fails the
            // test.
            Authorizer.ShowDialogCallback = (ref Licensing.ClientDialog.Parameters parameters) => throw new InvalidOperationException("dialog shown");
            Authorizer.ShowMessageBoxCallback = (message, title) => throw new InvalidOperationException("message shown");

            Assert.False(Authorizer.CheckLicense(false));
        }

        [Fact]
        public void MainAnswersARefusedCheckThroughItsExitCode()
        {
            Setup.Reset(Setup.StandInAddress);
            Authorizer.IsDisplayingLicenseServerMessages = false;

            Assert.Equal(Setup.RefusedExitCode("42"), Authorizer.Main(new[] { "42" }));
            // With no arguments, the test expects Main to answer as if the challenge were "z".
            Assert.Equal(Setup.RefusedExitCode("z"), Authorizer.Main(new string[0]));
        }

        [Fact]
        public void TheAddressSettingFallsBackToTheDefault()
        {
            Setup.Reset(Setup.StandInAddress);
            // Once this file is gone, GetLicenseServerIP is expected to return the default it is
            // passed.
            File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorvaraSoftLicenseServerIP"));

            Assert.Equal("fallback", Authorizer.GetLicenseServerIP("fallback"));
        }

        [Fact]
        public void TheAccessTokenComesFromTheCallerTheTokenFileOrTheDefault()
        {
            Setup.Reset(Setup.StandInAddress);
            string tokenFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Dorvara/PluginLicenseCodes.3.2.xml");
            Directory.CreateDirectory(Path.GetDirectoryName(tokenFile));
            File.WriteAllText(tokenFile, "<Codes><AccessToken>7-123456789</AccessToken></Codes>");
            try
            {
                Assert.Equal("7-123456789", Authorizer.GetUserRoleToken());
                // A token set by the caller is expected to take precedence over the one in the
                // file.
                Authorizer.ExternalUserRoleToken = "from-caller";
                Assert.Equal("from-caller", Authorizer.GetUserRoleToken());
            }
            finally
            {
                // This runs even when an assertion fails, because the file and the static token
                // would otherwise carry over into later tests.
                File.Delete(tokenFile);
                Authorizer.ExternalUserRoleToken = null;
            }

            // With neither the file nor a caller token, the built-in default is expected.
            Assert.Equal("1-111111111", Authorizer.GetUserRoleToken());
        }
    }
}
