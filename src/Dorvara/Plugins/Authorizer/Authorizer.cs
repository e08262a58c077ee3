using System;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Dorvara.Licensing.ClientDialog;

namespace Dorvara.Plugins.Authorizer
{
    using System.Net;
    using System.Runtime.InteropServices;

    using Environment = System.Environment;

    /// <summary>
    /// Provides static methods for verifying that Lucid Rigging R2 is correctly licensed.
    /// </summary>
    public static class Authorizer
    {
        /// <summary>
        /// Occurs when an error message is to be displayed.
        /// </summary>
        private static ShowMessageBox showMessageBoxCallback;

        /// <summary>
        /// Occurs when a dialog is to be displayed to assign or release a license.
        /// </summary>
        private static ShowDialog showDialogCallback;

        /// <summary>
        /// Regex to extract access token.
        /// </summary>
        private static readonly Regex AccessRegex = new Regex(@"<AccessToken>(.*?)<\/AccessToken>", RegexOptions.Compiled);

        /// <summary>
        /// The external user role token. If it is not null, will use this token without verifying access token.
        /// </summary>
        public static string ExternalUserRoleToken;

        /// <summary>
        /// Gets or sets a value indicating whether the licensing server should display error messages, or just return false.
        /// </summary>
        public static bool IsDisplayingLicenseServerMessages = true;

        /// <summary>
        /// The number of licenses to assign.
        /// </summary>
        public static int LicensesToAssignCount = 1;

        /// <summary>
        /// Gets or sets the callback for showing a message to the user.
        /// </summary>
        /// <value>The show message box callback.</value>
        public static ShowMessageBox ShowMessageBoxCallback
            {
                get
                    {
                        return showMessageBoxCallback;
                    }

                set
                    {
                        showMessageBoxCallback = value;
                    }
            }

        /// <summary>
        /// Gets or sets the callback for showing a dialog to the user.
        /// </summary>
        /// <value>The show dialog callback.</value>
        public static ShowDialog ShowDialogCallback
            {
                get
                    {
                        return showDialogCallback;
                    }

                set
                    {
                        showDialogCallback = value;
                    }
            }

        /// <summary>
        /// Gets the file path of the license server installed on this computer.
        /// </summary>
        /// <returns>The file path of the installed license server</returns>
        private static string GetInstalledLicenseServerFilePath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), 
                                Path.Combine("Dorvara", "PluginLicenseCodes.xml"));
        }

        /// <summary>
        /// Gets the licensing server data folder.
        /// </summary>
        /// <returns>The directory of the license server</returns>
        private static string GetLicensingServerDataFolder()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dorvara", "License Server");
        }

        /// <summary>
        /// Gets the license server IP file path.
        /// </summary>
        /// <returns>The file path where the license server IP is stored</returns>
        private static string GetLicenseServerIPFilePath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorvaraSoftLicenseServerIP");
        }

        /// <summary>
        /// Gets the user role token.
        /// </summary>
        /// <returns>User role token.</returns>
        public static string GetUserRoleToken()
        {
            if (ExternalUserRoleToken != null)
                {
                    return ExternalUserRoleToken;
                }

            // This reads from CommonApplicationData, while the installed server path uses
            // LocalApplicationData. The lazy group keeps only the first AccessToken element.
            var fileToken = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Dorvara/PluginLicenseCodes.3.2.xml");
            if (File.Exists(fileToken))
                {
                    var match =
                        AccessRegex.Match(
                            File.ReadAllText(fileToken));
                    if (match.Success)
                        {
                            return match.Groups[1].Value;
                        }
                }
            // This fixed token comes back when no external token is set and the file gives no
            // match. Callers cannot tell it from a read token.
            return "1-111111111";
        }

        /// <summary>
        /// Gets the license server ip.
        /// </summary>
        /// <param name="defaultValue">The default value.</param>
        /// <returns>License Server IP</returns>
        public static string GetLicenseServerIP(string defaultValue)
        {
            // The whole file text is returned as-is. SetLicenseServerIP writes the address with no
            // newline, so a round trip keeps it exact.
            if (File.Exists(GetLicenseServerIPFilePath()))
                {
                    return File.ReadAllText(GetLicenseServerIPFilePath());
                }

            return defaultValue;
        }

        /// <summary>
        /// Sets the license server ip.
        /// </summary>
        /// <param name="value">The value.</param>
        public static void SetLicenseServerIP(string value)
        {
            File.WriteAllText(GetLicenseServerIPFilePath(), value);
        }

        /// <summary>
        /// Checks the license for the logged in user, showing dialogs when needed.
        /// </summary>
        /// <returns>True, if the check succeeds for the logged in user.</returns>
        public static bool Confront()
        {
            return CheckLicense(true);
        }

        /// <summary>
        /// Gets the tcp client.
        /// </summary>
        /// <param name="ipAddress">
        /// The ip address.
        /// </param>
        /// <param name="showDialog">
        /// The show dialog.
        /// </param>
        /// <returns>
        /// A tcp client pointing to the license server.
        /// </returns>
        private static TcpClient GetTcpClient(string ipAddress, bool showDialog)
        {
            TcpClient client = null;

            Parameters parameters = new Parameters();
            // An explicit address wins, then the saved address, then the fixed default.
            parameters.licenseServerAddress = ipAddress ?? GetLicenseServerIP(@"192.168.0.2");
            parameters.licenseServerAddressOut = IntPtr.Zero;

            // firstAttempt allows one launch of the local server per call. Later failures go to
            // the dialog or return null.
            bool firstAttempt = true;
            // The loop ends only on a connection, on a cancelled dialog, or by returning null when
            // no dialog can be shown. While the dialog keeps returning true, connecting is
            // retried.
            while (true)
            {
                try
                {
                    // The port is fixed; the server must listen on 39373.
                    client = new TcpClient(parameters.licenseServerAddress, 39373);
                    break;
                }
                catch (SocketException)
                {
                    // After launching the local file, the loop retries the same address.
                    if (firstAttempt && File.Exists(GetInstalledLicenseServerFilePath()))
                        {
                            firstAttempt = false;
                            FileHelper.Execute(GetInstalledLicenseServerFilePath(), @"TCP", true, true);
                        }
                    else if (showDialog && showDialogCallback != null)
                        {
                            // These fields are filled on every failed pass, so each dialog sees
                            // current values.
                            parameters.userRoleToken = GetUserRoleToken();
                            parameters.hardwareId = FileHelper.GetHardwareId();
                            parameters.workstationName = Environment.MachineName;
                            parameters.workstationPlatform = Environment.OSVersion.ToString();
                            // Each pass builds new delegate instances. The parameters struct keeps
                            // them referenced until showDialogCallback returns.
                            parameters.getUnassignedLicenseCount = GetUnassignedLicenseCount;
                            parameters.getAssignedLicenseToThisComputerCount = GetAssignedLicenseToThisComputerCount;
                            parameters.licenseThisComputer = LicenseThisComputer;
                            // This must stay equal to AssignAndDownloadLicenseServerUrl and to the
                            // template in LicenseThisComputer.
                            parameters.assignAndDownloadLicenseServerUrl = "https://licensing-vendor.example/licenseServer.{0}.{1}.{2}`{3}.{4}.zip";
                            parameters.licenseCount = LicensesToAssignCount;
                            // False means cancel. The loop breaks with client still null, so
                            // callers get false.
                            if (!showDialogCallback(ref parameters))
                                break;

                            // A non-zero pointer carries the address the dialog chose, and the
                            // next attempt uses it.
                            if (parameters.licenseServerAddressOut != IntPtr.Zero)
                                {
                                    parameters.licenseServerAddress = Marshal.PtrToStringAnsi(parameters.licenseServerAddressOut);
                                }
                        }
                    else
                        {
                            return null;
                        }
                }
            }

            // Later calls read the remembered address as their default.
            SetLicenseServerIP(parameters.licenseServerAddress);

            return client;
        }

        /// <summary>
        /// Decodes the license.
        /// </summary>
        /// <param name="license">The license.</param>
        /// <returns>Decoded license string</returns>
        private static string DecodeLicense(string license)
        {
            UTF8Encoding encoder = new UTF8Encoding();
            Decoder utf8Decode = encoder.GetDecoder();

            // Text that is not valid Base64 raises FormatException, which VerifyInternal does not
            // catch.
            byte[] bytes = Convert.FromBase64String(license);

            // GetCharCount sizes the array exactly before decoding. Invalid UTF-8 sequences become
            // replacement characters.
            int charCount = utf8Decode.GetCharCount(bytes, 0, bytes.Length);
            char[] decodedChars = new char[charCount];
            utf8Decode.GetChars(bytes, 0, bytes.Length, decodedChars, 0);
            string result = new String(decodedChars);

            return result;
        }

        /// <summary>
        /// Verifies that the user has a license and displays a dialog online if the user doesn't have a license.
        /// </summary>
        /// <param name="ipAddress">The License Server IP address.</param>
        /// <param name="showMessages">
        /// The show messages.
        /// </param>
        /// <returns>
        /// True, if the check passes for the logged in user.
        /// </returns>
        public static bool ShowLicenseDialog(string ipAddress = null, bool showMessages = true)
        {
            // A null client is allowed here: using skips disposal and VerifyInternal returns
            // false.
            using (TcpClient client = GetTcpClient(ipAddress, true))
            {
                return VerifyInternal(client, showMessages);
            }
        }

        /// <summary>
        /// Internals the tcp client.
        /// </summary>
        /// <param name="client">
        /// The client.
        /// </param>
        /// <param name="showMessages">
        /// The show messages.
        /// </param>
        /// <returns>
        /// A value indicating whether or not the client can connect.
        /// </returns>
        private static bool VerifyInternal(TcpClient client, bool showMessages)
        {
            StreamWriter wtr = null;

            // Null means no connection was made, either because the dialog was cancelled or
            // because none could be shown.
            if (client == null)
                return false;

            using (NetworkStream theStream = client.GetStream())
            {
                wtr = new StreamWriter(theStream);
                // The request carries this time formatted by the current culture.
                DateTime lastDateTime = DateTime.Now;
                Byte[] data = new Byte[500];
                string buffer;

                try
                {
                    // These arguments must match the ones Decode uses below and the ones the
                    // server expects.
                    wtr.Write(Crypto.Encode("user" + lastDateTime.ToString(), "PASS_PHRASE_PLACEHOLDER", "SALT_PLACEHOLDER", "KEY_PLACEHOLDER", 1, "VECTOR_PLACEHOLDER", 128));
                    wtr.Flush();

                    // this reads the tcp stream
                    buffer = "";
                    int bytes;
                    try
                    {
                        // The reply has no length prefix. The read ends only when the server
                        // closes the connection.
                        while ((bytes = theStream.Read(data, 0, data.Length)) != 0)
                        {
                            buffer = buffer + Encoding.UTF8.GetString(data, 0, bytes);
                        }
                    }
                    catch (IOException ex)
                    {
                        if (showMessages && ShowMessageBoxCallback != null)
                            ShowMessageBoxCallback("The server sent the message \"" + ex.Message + "\". The server may be running an older version of Dorvara License Server. Please contact Dorvara support with this information.", "License error");
                        return false;
                    }

                    string decodedBuffer = Crypto.Decode(DecodeLicense(buffer), "PASS_PHRASE_PLACEHOLDER", "SALT_PLACEHOLDER", "KEY_PLACEHOLDER", 1, "VECTOR_PLACEHOLDER", 128);
                    // Any reply starting with "true" passes. Otherwise the third colon-separated
                    // field is shown as the server's message.
                    if (!decodedBuffer.StartsWith("true"))
                    {
                        if (showMessages && ShowMessageBoxCallback != null)
                            ShowMessageBoxCallback("The server did not send the status \"true\" but instead sent the message \"" + decodedBuffer.Split(':')[2], "License error");
                        return false;
                    }
                }
                finally
                {
                    // Disposing the writer also closes theStream.
                    wtr.Dispose();
                }
            }

            return true;
        }

        /// <summary>
        /// Checks that the user has a valid access token for the edu edition of Lucid Rigging, and displays a dialog  online if the user doesn't have a license.
        /// </summary>
        /// <param name="showDialogs">Display a dialog for users who don't have an access token to get a new access token, or display error messages.</param>
        /// <returns>True, if the check passes for the logged in user.</returns>
        public static bool CheckLicense(bool showDialogs = true)
        {
            // showDialogs controls both the dialog shown on connection failure and the message
            // boxes.
            using (TcpClient client = GetTcpClient(null, showDialogs))
            {
                return VerifyInternal(client, showDialogs);
            }
        }

        private static string ReadWebResponse(WebResponse webResponse)
        {
            string content;
            using (StreamReader responseReader = new StreamReader(webResponse.GetResponseStream()))
            {
                content = responseReader.ReadToEnd();
            }

            return content;
        }

        private static string ToLocalizedString(string stringId)
        {
            return stringId;
        }

        private static ClientStatus GetUnassignedLicenseCount(string userRoleToken, LogMessage logger, out int result)
        {
            // result stays -1 when the status check fails before parsing. A failed TryParse sets
            // it to 0 and the method ends with Unknown.
            result = -1;
            try
            {
                WebRequest request = WebRequest.Create(string.Format(ToLocalizedString("https://licensing-vendor.example/rpc.aspx?func=GetUnassignedLicenseCount&t={0}"), userRoleToken));
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    if (response == null)
                    {
                        logger(MessageType.Error, "No response from server");
                        return ClientStatus.Offline;
                    }

                    // A non-OK status, or a body that is not a whole integer, falls through to
                    // logging.
                    if (response.StatusCode == HttpStatusCode.OK && int.TryParse(ReadWebResponse(response), out result))
                        return ClientStatus.OK;

                    logger(MessageType.Error, string.Format("{0} - {1}", response.StatusCode, ReadWebResponse(response)));
                }
            }
            catch (WebException exception)
            {
                // GetResponse throws WebException for error statuses, so a 400 arrives here.
                // Response is null when there is no HTTP reply, which is reported as Offline.
                HttpWebResponse errorResponse = (HttpWebResponse)exception.Response;
                if (errorResponse != null && errorResponse.StatusCode == HttpStatusCode.BadRequest)
                {
                    logger(MessageType.Error, "Your access token has expired. Dorvara Angle builds a new one each time you connect to the internet. Please connect your computer to the internet or restart Dorvara Angle.");
                    return ClientStatus.InvalidAccessToken;
                }

                logger(MessageType.Information, "No response from server");
                return ClientStatus.Offline;
            }
            catch (Exception exception)
            {
                logger(MessageType.Information, exception.Message);
            }

            // This is reached after an unparsed or non-OK reply, or after an unexpected exception.
            return ClientStatus.Unknown;
        }

        private static int GetAssignedLicenseToThisComputerCount(string userRoleToken, string hardwareId, LogMessage logger)
        {
            // -1 is returned when the request fails. A body that fails to parse leaves 0.
            int result = -1;
            string url = string.Format(ToLocalizedString("https://licensing-vendor.example/rpc.aspx?func=GetAssignedLicenseCount&t={0}&h={1}"), userRoleToken, hardwareId);

            try
            {
                WebRequest request = WebRequest.Create(url);
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    if (response == null)
                    {
                        logger(MessageType.Error, "No response from server");
                    }
                    else
                    {
                        if (response.StatusCode == HttpStatusCode.OK && int.TryParse(ReadWebResponse(response), out result))
                        {
                            return result;
                        }

                        logger(MessageType.Error, string.Format("{0} - {1}", response.StatusCode, ReadWebResponse(response)));
                    }
                }
            }
            catch (WebException exception)
            {
                HttpWebResponse errorResponse = (HttpWebResponse)exception.Response;
                if (errorResponse != null && errorResponse.StatusCode == HttpStatusCode.BadRequest)
                {
                    logger(MessageType.Error, "Your access token has expired. Please reinstall.");
                    logger(MessageType.Error, "Your access token has expired. Dorvara Angle builds a new one each time you connect to the internet. Please connect your computer to the internet or restart Dorvara Angle.");
                }
                else
                {
                    logger(MessageType.Information, "No response from server");
                }
            }
            catch (Exception exception)
            {
                logger(MessageType.Information, exception.Message);
            }

            return result;
        }

        private static bool LicenseThisComputer(LogMessage logger, string userRoleToken, string hardwareId, int licenseCount)
        {
            logger(MessageType.Information, "Downloading and installing Dorvara License Server...");
            string tempFolder = GetLicensingServerDataFolder();
            Directory.CreateDirectory(tempFolder);

            try
            {
                // The download is saved under an .msi name but is then extracted as an archive.
                string downloadTempFileName = Path.Combine(tempFolder, "win32.msi");
                using (WebClient wc = new WebClient())
                    {
                        string installerUrl = ToLocalizedString("https://licensing-vendor.example/licenseServer.{0}.{1}.{2}`{3}.{4}.zip");

                        // Argument order must match {0} to {4} in the template. A licenseCount of
                        // -1 becomes "all".
                        string url = string.Format(installerUrl, hardwareId, userRoleToken, Environment.MachineName, Environment.OSVersion.ToString(), licenseCount != -1 ? licenseCount.ToString() : "all");

                        try
                        {
                            wc.DownloadFile(new Uri(url), downloadTempFileName);
                        }
                        catch (WebException ex)
                        {
                            logger(MessageType.Error, string.Format("Could not communicate with Dorvara to download the license server: {0}", ex.Message));
                            return false;
                        }
                    }

                if (File.Exists(downloadTempFileName))
                {
                    try
                    {
                        // extract the zip
                        var extractor = new ZipExtractor();
                        extractor.Extract(downloadTempFileName, tempFolder, null);
                    }
                    catch (ArchiveException)
                    {
                        logger(MessageType.Error, "Could not extract the license server.");
                        return false;
                    }


                    logger(MessageType.Information, "Installing and starting license server...");

                    // Execute returns null on success and an error text otherwise.
                    string extractedFileName = Path.Combine(tempFolder, "PluginLicenseCodes.xml");
                    string error = FileHelper.Execute(extractedFileName, "install", true, true);
                    if (error != null)
                    {
                        logger(MessageType.Error, error);
                        return false;
                    }

                    // This pause gives the started server a second before the method returns.
                    System.Threading.Thread.Sleep(1000);
                }
            }
            catch (Exception exception)
            {
                logger(MessageType.Error, "There was an error trying to install the license server.");
                logger(MessageType.Error, exception.Message);
                return false;
            }
            finally
            {
                // The whole data folder, download and extracted files included, is deleted on
                // every path, success too.
                Directory.Delete(tempFolder, true);
            }

            return true;
        }

        /// <summary>
        /// Main program.
        /// </summary>
        /// <param name="arguments">The arguments.</param>
        /// <returns>Returns an integer representing the result of the operation.</returns>
        public static int Main(string[] arguments)
        {
            // Exactly one argument is hashed. Any other count uses "z" instead.
            string arg = arguments.Length == 1 ? arguments[0] : "z";
            return Confront(arg);
        }

        /// <summary>
        /// Confronts the specified arguments.
        /// </summary>
        /// <param name="argument">The arguments.</param>
        /// <returns>Returns an integer representing the result of the operation.</returns>
        private static int Confront(string argument)
        {
            // These are static, so every later license check in the process also uses these
            // callbacks.
            ShowDialogCallback = DialogWrapper.Show;
            if (IsDisplayingLicenseServerMessages)
                {
                    ShowMessageBoxCallback = DialogWrapper.ShowMessageBox;
                }

            // The check result is appended as 'd' or 'n', e.g. "abc" becomes "abcd" on success.
            string input = argument + (CheckLicense() ? 'd' : 'n');

            // calculates a hash of the result
            byte[] inputBytes = new byte[input.Length];
            for (int i = 0; i < input.Length; i++)
                {
                    // Each char is cut to its low byte, so characters above 255 collide with lower
                    // ones.
                    inputBytes[i] = (byte)input[i];
                }

            byte result;
            SHA1Managed sha1 = new SHA1Managed();
            byte[] bytes = sha1.ComputeHash(inputBytes);
            result = 0;
            // The 20-byte SHA-1 is folded by XOR into one byte, so the return is 0 to 255. A
            // caller must repeat the same fold to read it.
            for (int i = 0; i < bytes.Length; i++)
                result ^= bytes[i];

            return result;
        }
    }
}
