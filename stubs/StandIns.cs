// Stand-ins for the two servers that can't be had here, both of which always refuse:
// - the licence server, on 127.0.0.1 port 39373: it decodes the client's request with the
//   project's own Crypto and answers "false:<code>:<message>";
// - the vendor's licensing web service, reached as the HTTPS proxy that http_proxy names
//   (127.0.0.1 port 39374): the two count functions answer 0, everything else 403.
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Dorvara.Plugins.Authorizer;
using Dorvara.Web.Applications.Dorvara;

namespace StandIns
{
    /// <summary>
    /// Runs the licence-server and web-service stand-ins.
    /// </summary>
    public static class StandInServers
    {
        /// <summary>
        /// The licence server's port.
        /// </summary>
        public const int LicenseServerPort = 39373;

        /// <summary>
        /// The port of the proxy through which the web service is reached.
        /// </summary>
        public const int WebServicePort = 39374;

        /// <summary>
        /// Starts the stand-ins and serves until the process is ended.
        /// </summary>
        public static void Main()
        {
            Start();
            Console.WriteLine("Stand-ins listening on 127.0.0.1: licence server on port {0}, web service (http_proxy) on port {1}.", LicenseServerPort, WebServicePort);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Makes and trusts the web service's certificate, then starts both stand-ins in the background.
        /// </summary>
        public static void Start()
        {
            X509Certificate2 certificate = MakeCertificate();
            Listen(LicenseServerPort, AnswerLicenseRequest);
            Listen(WebServicePort, client => AnswerWebRequest(client, certificate));
        }

        /// <summary>
        /// Accepts connections on a loopback port, each answered on its own thread.
        /// </summary>
        private static void Listen(int port, Action<TcpClient> answer)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Thread thread = new Thread(() =>
                {
                    while (true)
                    {
                        TcpClient client = listener.AcceptTcpClient();
                        ThreadPool.QueueUserWorkItem(state =>
                            {
                                using (client)
                                {
                                    try
                                    {
                                        answer(client);
                                    }
                                    catch (IOException)
                                    {
                                        // the client went away
                                    }
                                    catch (Exception exception)
                                    {
                                        Console.Error.WriteLine(exception.Message);
                                    }
                                }
                            });
                    }
                });
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// Reads the client's one request and refuses it, encoded as the client decodes it.
        /// </summary>
        private static void AnswerLicenseRequest(TcpClient client)
        {
            NetworkStream stream = client.GetStream();
            byte[] data = new byte[4096];
            int count = stream.Read(data, 0, data.Length);
            string answer;
            try
            {
                string request = Crypto.Decode(Encoding.UTF8.GetString(data, 0, count), "PASS_PHRASE_PLACEHOLDER", "SALT_PLACEHOLDER", "KEY_PLACEHOLDER", 1, "VECTOR_PLACEHOLDER", 128);
                answer = request.StartsWith("user") ? "false:1:No license is available on this license server." : "false:3:The request names no user.";
            }
            catch (Exception)
            {
                answer = "false:2:The request could not be read.";
            }

            string encoded = Crypto.Encode(answer, "PASS_PHRASE_PLACEHOLDER", "SALT_PLACEHOLDER", "KEY_PLACEHOLDER", 1, "VECTOR_PLACEHOLDER", 128);
            byte[] bytes = Encoding.ASCII.GetBytes(Convert.ToBase64String(Encoding.UTF8.GetBytes(encoded)));
            stream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Opens the proxy's tunnel, then answers the HTTPS requests inside it until the client closes it.
        /// </summary>
        private static void AnswerWebRequest(TcpClient client, X509Certificate2 certificate)
        {
            NetworkStream network = client.GetStream();
            if (!ReadHead(network).StartsWith("CONNECT "))
            {
                Write(network, "HTTP/1.1 403 Forbidden\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                return;
            }

            Write(network, "HTTP/1.1 200 Connection established\r\n\r\n");
            using (SslStream secure = new SslStream(network))
            {
                secure.AuthenticateAsServer(certificate);
                string functions = new Uri(Definitions.DorvaraRpcUrl).PathAndQuery;
                string head;
                while ((head = ReadHead(secure)).Length > 0)
                {
                    string target = head.Split(' ')[1];
                    bool isCount = target.StartsWith(functions + Definitions.GetUnassignedLicenseCountFunctionName + "&")
                        || target.StartsWith(functions + Definitions.GetAssignedLicenseCountFunctionName + "&");
                    string body = isCount ? "0" : "No license can be assigned.";
                    Write(secure, string.Format("HTTP/1.1 {0}\r\nContent-Type: text/plain\r\nContent-Length: {1}\r\n\r\n{2}", isCount ? "200 OK" : "403 Forbidden", body.Length, body));
                }
            }
        }

        /// <summary>
        /// Reads an HTTP request's head, up to the empty line.
        /// </summary>
        private static string ReadHead(Stream stream)
        {
            StringBuilder head = new StringBuilder();
            int next;
            while (!head.ToString().EndsWith("\r\n\r\n") && (next = stream.ReadByte()) != -1)
            {
                head.Append((char)next);
            }

            return head.ToString();
        }

        /// <summary>
        /// Writes a text to a stream.
        /// </summary>
        private static void Write(Stream stream, string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush();
        }

        /// <summary>
        /// Makes the web service's certificate for licensing-vendor.example, once, and trusts it for Mono.
        /// cert-sync replaces the trusted set with the one certificate, so every start shares it.
        /// </summary>
        private static X509Certificate2 MakeCertificate()
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "StandIns");
            string pem = Path.Combine(folder, "licensing-vendor.pem");
            string key = Path.Combine(folder, "licensing-vendor.key");
            string pfx = Path.Combine(folder, "licensing-vendor.pfx");
            Directory.CreateDirectory(folder);
            if (!File.Exists(pfx))
            {
                Run("openssl", string.Format("req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=licensing-vendor.example -addext subjectAltName=DNS:licensing-vendor.example -keyout \"{0}\" -out \"{1}\"", key, pem));
                Run("openssl", string.Format("pkcs12 -export -legacy -in \"{0}\" -inkey \"{1}\" -out \"{2}\" -passout pass:stand-in", pem, key, pfx));
            }

            Run("cert-sync", string.Format("--user \"{0}\"", pem));

            return new X509Certificate2(pfx, "stand-in");
        }

        /// <summary>
        /// Runs a command to its end.
        /// </summary>
        private static void Run(string fileName, string arguments)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo(fileName, arguments);
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;
            using (Process process = Process.Start(startInfo))
            {
                process.StandardOutput.ReadToEnd();
                string error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    throw new InvalidOperationException(fileName + " failed: " + error);
                }
            }
        }
    }
}
