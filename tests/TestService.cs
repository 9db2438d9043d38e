using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using solverio;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace tests
{
    // The service, started once through OnStart on a free port, with the stand-in serving Data.
    public class TestService : Service1
    {
        /// <summary>
        /// Company 9999 holds accounts, customer, supplier and employee rows, a product and five
        /// transactions with voucher dates around month ends. Company 1234 holds one account for
        /// the tests that switch company.
        /// </summary>
        public const string Data =
            "<companies><company no='9999'>" +
            "<table no='65'><row><column no='1480'>1920</column><column no='1482'>Bank</column></row>" +
            "<row><column no='1480'>0</column><column no='1482'>Zero</column></row></table>" +
            "<table no='152'><row><column no='4045'>10001</column><column no='4029'>Cust</column><column no='4053'>911</column></row>" +
            "<row><column no='4046'>50001</column><column no='4029'>Supp</column><column no='4053'>922</column></row>" +
            "<row><column no='4047'>101</column><column no='4029'>Emp</column><column no='6415'>E1</column></row></table>" +
            "<table no='114'><row><column no='2578'>1001</column><column no='2579'>Paper</column><column no='6172'>45</column></row></table>" +
            "<table no='68'><row><column no='1534'>1</column><column no='1538'>20240201</column></row>" +
            "<row><column no='1534'>2</column><column no='1538'>20240131</column></row>" +
            "<row><column no='1534'>3</column><column no='1538'>20240201</column><column no='1565'>10001</column></row>" +
            "<row><column no='1534'>4</column><column no='1538'>20240331</column></row>" +
            "<row><column no='1534'>5</column><column no='1538'>20240401</column></row></table>" +
            "</company><company no='1234'><table no='65'><row><column no='1480'>3000</column><column no='1482'>Other</column></row></table></company></companies>";

        public static readonly string Url;
        private static readonly TestService service = new TestService();

        static TestService()
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, Data);
            Environment.SetEnvironmentVariable("BUSINESS_SERVICES_DATA", file);
            // Binding to port 0 lets the system pick a free port, which is released again and kept
            // in portno from Service1 for the service to use.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            portno = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            Url = "http://127.0.0.1:" + portno + "/";
            service.OnStart(new string[0]);
        }

        // Stops the service through OnStop, tells whether its port is free then, and starts it again.
        public static bool StopFreesPort()
        {
            service.OnStop();
            try
            {
                // This throws SocketException while a listener still holds the port. The finally
                // block restarts the service either way, so later tests find it running.
                TcpListener port = new TcpListener(IPAddress.Any, portno);
                port.Start();
                port.Stop();
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
            finally
            {
                service.OnStart(new string[0]);
            }
        }

        public static string Get(string path)
        {
            // WebException is retried up to 50 times, 200 ms apart, while the service is still
            // starting; on the 51st failure the filter is false and the exception reaches the
            // test.
            for (int tries = 0; ; tries++)
            {
                try
                {
                    return new WebClient().DownloadString(Url + path);
                }
                catch (WebException) when (tries < 50)
                {
                    System.Threading.Thread.Sleep(200);
                }
            }
        }

        public static string Field(string json, string name)
        {
            // Expects the "name": "value" layout with one space after the colon; a missing field
            // gives an empty string.
            return Regex.Match(json, "\"" + name + "\": \"([^\"]*)\"").Groups[1].Value;
        }

        // Opens a session, asks for path with its uniquekey and decrypts the answer's Data.
        public static string GetDecrypted(string path, string query)
        {
            string session = Get("initiateconnection");
            string answer = Get(path + "?uniquekey=" + Field(session, "uniquekey") + "&" + query);
            using (Aes aes = Aes.Create())
            {
                aes.Key = Convert.FromBase64String(Field(session, "aeskey"));
                aes.IV = Convert.FromBase64String(Field(session, "aesiv"));
                byte[] data = Convert.FromBase64String(Field(answer, "Data"));
                return Encoding.UTF8.GetString(aes.CreateDecryptor().TransformFinalBlock(data, 0, data.Length));
            }
        }
    }
}
