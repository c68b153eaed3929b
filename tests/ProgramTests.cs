using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using NbpApi;
using Xunit;

namespace NBP.Tests
{
    // One class only: the working directory and the environment belong to the whole process.
    public class ProgramTests : IDisposable
    {
        readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        readonly string api = String.Format("http://localhost:{0}/", FreePort());
        readonly Server standIn;

        public ProgramTests()
        {
            Directory.CreateDirectory(dir);
            standIn = new Server(api, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "rates.txt"));
            standIn.Start();
        }

        public void Dispose()
        {
            standIn.Stop();
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Port 0 lets the system pick a free loopback port, which is released again, so nothing
        /// listens there until it is bound anew.
        /// </summary>
        static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        // Runs Main in the test's directory with NBP_API set and the invariant culture.
        void Run(string nbpApi, params string[] args)
        {
            string cwd = Directory.GetCurrentDirectory();
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            Environment.SetEnvironmentVariable("NBP_API", nbpApi);
            Directory.SetCurrentDirectory(dir);
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            try
            {
                // Main must return 0 even for bad arguments and failed lookups, since the tests
                // below route such calls through here.
                Assert.Equal(0, Program.Main(args));
            }
            finally
            {
                // Restoring in finally keeps a failed assertion from leaving the next test with
                // another culture, directory or NBP_API.
                Thread.CurrentThread.CurrentCulture = culture;
                Directory.SetCurrentDirectory(cwd);
                Environment.SetEnvironmentVariable("NBP_API", null);
            }
        }

        string[] Rates(string nbpApi, string day)
        {
            Run(nbpApi, day);
            // For day 240115 this reads ks240115.txt.
            return File.ReadAllLines(Path.Combine(dir, "ks" + day + ".txt"));
        }

        [Fact]
        public void ArgumentsOtherThanOneValidDateWriteNoFile()
        {
            // The calls pass no argument, seven digits, a letter, month 13 with day 32, and two
            // dates.
            Run(api + "api/");
            Run(api + "api/", "2401151");
            Run(api + "api/", "24011a");
            Run(api + "api/", "241332");
            Run(api + "api/", "240115", "240116");
            Assert.Empty(Directory.GetFiles(dir));
        }

        [Fact]
        public void WritesTableAOfTheDayThenTableBFoundDaysBack()
        {
            Assert.Equal(new[] { "3", "USD 4.0123", "EUR 4.3820", "CHF 4.6801", "GBP 5.1055", "AFN 0.0561", "MDL 0.2247" }, Rates(api + "api/", "240115"));
        }

        [Fact]
        public void StepsBackOverDaysWithNoTableA()
        {
            Assert.Equal(new[] { "3", "USD 3.9909", "EUR 4.3727", "CHF 4.6665", "AFN 0.0561", "MDL 0.2247" }, Rates(api + "api/", "240114"));
        }

        [Fact]
        public void WritesZeroWhenTurnedAwayUnreachableOrNoTableIsFound()
        {
            Assert.Equal(new[] { "0" }, Rates(api + "api/", "991231"));
            // The port was just released by FreePort, so no server answers there.
            Assert.Equal(new[] { "0" }, Rates(String.Format("http://localhost:{0}/api/", FreePort()), "240115"));
            // No table A within seven days, then no table B within fourteen.
            Assert.Equal(new[] { "0" }, Rates(api + "api/", "240111"));
            Assert.Equal(new[] { "0" }, Rates(api + "api/", "240201"));
            // A service that fails one table's requests with 503 and hands the other's on to the stand-in.
            string failing = "a";
            string flaky = String.Format("http://localhost:{0}/", FreePort());
            using (HttpListener listener = new HttpListener())
            {
                listener.Prefixes.Add(flaky);
                listener.Start();
                new Thread(() =>
                {
                    try
                    {
                        while (true)
                        {
                            HttpListenerContext context = listener.GetContext();
                            string path = context.Request.Url.AbsolutePath;
                            // The match is case-sensitive, so only paths that hold the table
                            // letter exactly as failing spells it get an empty body and hence 503.
                            byte[] body = path.Contains("/tables/" + failing + "/") ? new byte[0] : new WebClient().DownloadData(api + path.Substring(1));
                            context.Response.StatusCode = body.Length > 0 ? 200 : 503;
                            context.Response.OutputStream.Write(body, 0, body.Length);
                            context.Response.Close();
                        }
                    }
                    catch
                    {
                    }
                }) { IsBackground = true }.Start();
                Assert.Equal(new[] { "0" }, Rates(flaky + "api/", "240110"));
                // The thread reads the captured local on each request, so this switches the
                // failing table without restarting the listener.
                failing = "b";
                Assert.Equal(new[] { "0" }, Rates(flaky + "api/", "240115"));
            }
        }
    }
}
