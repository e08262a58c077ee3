/*
 * Drives Authorizer's path for the case where no licence server answers, after Setup.Reset points
 * it at a silent address. The first test plays the user from a second thread against the real
 * dialog. The other two replace the dialog through ShowDialogCallback and call its delegates
 * directly, checking what the web service answers and what the count reports when the service
 * can't be reached.
 */
using System;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using Dorvara.Licensing.ClientDialog;
using Xunit;

namespace Dorvara.Plugins.Authorizer.Tests
{
    /// <summary>
    /// The licensing dialog, opened when no licence server answers, and the web service behind its callbacks.
    /// </summary>
    public class DialogTests
    {
        [Fact]
        public void TheDialogOfMainConnectsToTheTypedAddressAndTheRefusalIsShown()
        {
            Setup.Reset(Setup.SilentAddress);
            bool connected = false;
            bool refusalShown = false;
            Thread user = new Thread(() =>
                {
                    // Polls every 100 ms and gives up after 300 tries, about 30 seconds, or as
                    // soon as the refusal box has been seen.
                    for (int tries = 0; tries < 300 && !refusalShown; tries++)
                    {
                        Thread.Sleep(100);
                        if (Application.OpenForms.Count > 0)
                        {
                            Form form = Application.OpenForms[0];
                            // The controls belong to the thread running the modal dialog, which is
                            // the one inside Authorizer.Main, so they are touched only through
                            // Invoke.
                            form.Invoke((Action)(() =>
                                {
                                    // The refusal box is checked first because it is the open form
                                    // once the dialog has closed; connected keeps Connect from
                                    // being clicked a second time.
                                    if (form.Text == "License error")
                                    {
                                        refusalShown = true;
                                        form.Close();
                                    }
                                    else if (!connected)
                                    {
                                        // Searching child controls is needed because the box sits
                                        // inside the table layout.
                                        form.Controls.Find("addressBox", true)[0].Text = Setup.StandInAddress;
                                        ((Button)form.Controls.Find("connectButton", true)[0]).PerformClick();
                                        connected = true;
                                    }
                                }));
                        }
                    }
                });
            user.Start();

            Assert.Equal(Setup.RefusedExitCode("42"), Authorizer.Main(new[] { "42" }));
            // Joining first ensures the thread has finished setting both flags before the asserts
            // below read them.
            user.Join();
            Assert.True(connected);
            Assert.True(refusalShown);
            // The typed address is kept, so the next lookup returns it.
            Assert.Equal(Setup.StandInAddress, Authorizer.GetLicenseServerIP("none"));
        }

        [Fact]
        public void TheDialogsCallbacksAskTheWebService()
        {
            Setup.Reset(Setup.SilentAddress);
            // Set so the test can see the value arrive as the dialog's licenseCount.
            Authorizer.LicensesToAssignCount = 3;
            string log = string.Empty;
            LogMessage logger = (messageType, message) => log += messageType + ": " + message + "\n";
            int unassigned = -1;
            ClientStatus status = ClientStatus.Unknown;
            int assigned = -1;
            bool licensed = true;
            Parameters shown = default(Parameters);
            // Returning false acts as Cancel, so CheckLicense gives false and no form is shown.
            Authorizer.ShowDialogCallback = (ref Parameters parameters) =>
                {
                    shown = parameters;
                    status = parameters.getUnassignedLicenseCount(parameters.userRoleToken, logger, out unassigned);
                    assigned = parameters.getAssignedLicenseToThisComputerCount(parameters.userRoleToken, parameters.hardwareId, logger);
                    licensed = parameters.licenseThisComputer(logger, parameters.userRoleToken, parameters.hardwareId, parameters.licenseCount);
                    return false;
                };

            Assert.False(Authorizer.CheckLicense(true));
            Assert.Equal(Authorizer.GetUserRoleToken(), shown.userRoleToken);
            Assert.Equal(FileHelper.GetHardwareId(), shown.hardwareId);
            Assert.Equal(3, shown.licenseCount);
            // The web service answers 0 to both count functions and refuses assignment with 403,
            // which reaches the log through the logger.
            Assert.Equal(ClientStatus.OK, status);
            Assert.Equal(0, unassigned);
            Assert.Equal(0, assigned);
            Assert.False(licensed);
            Assert.Contains("Error: Could not communicate with Dorvara to download the license server", log);
            Assert.Contains("403", log);
        }

        [Fact]
        public void WithNoWebServiceTheCountIsOffline()
        {
            Setup.Reset(Setup.SilentAddress);
            ClientStatus status = ClientStatus.Unknown;
            Authorizer.ShowDialogCallback = (ref Parameters parameters) =>
                {
                    int count;
                    status = parameters.getUnassignedLicenseCount(parameters.userRoleToken, (messageType, message) => { }, out count);
                    return false;
                };
            // The proxy at loopback port 9 is expected to be unreachable, which the count reports
            // as Offline; the old proxy is restored in finally so the other tests keep it.
            IWebProxy proxy = WebRequest.DefaultWebProxy;
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:9");
            try
            {
                Authorizer.CheckLicense(true);
            }
            finally
            {
                WebRequest.DefaultWebProxy = proxy;
            }

            Assert.Equal(ClientStatus.Offline, status);
        }
    }
}
