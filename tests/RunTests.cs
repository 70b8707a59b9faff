/*
 * Runs CRLMonitor.exe end to end against a local web server holding generated CRLs and a local
 * SMTP server that records the mails. The Site fixture starts both servers once per test class,
 * and each Monitor call builds a fresh run folder with a rewritten config. The tests then read the
 * run's console output, the folders it filled and the recorded mails. Two tests call CRLAccess
 * directly against the same site.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Linq;
using CRLData;
using Xunit;

namespace CRLMonitor.Tests
{
    // The CA's site (python3's http.server) with CRLs from stubs/makecrls.sh, and an SMTP server
    // (Debian's aiosmtpd, which prints each mail), shared by the runs of CRLMonitor.exe below.
    // Runs and CRLs see the clock at Now through faketime, so CheckDate's month rule gives the
    // same answers on any day.
    public class Site : IDisposable
    {
        public const string Now = "2026-06-15 12:00:00";
        public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// A random temp folder holds the CRLs, the mail log and every run folder; Dispose deletes
        /// it.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        public readonly string Url;
        private readonly int smtpPort = FreePort();
        private readonly Process web;
        private readonly Process smtp;
        /// <summary>
        /// Counts Monitor calls so each run gets a folder of its own: run1, run2 and so on.
        /// </summary>
        private int runs;

        public Site()
        {
            Directory.CreateDirectory(Dir);
            // Each name:time pair sets a CRL's next update in UTC. From Now, soon.crl is 5 days
            // ahead, later.crl 25 days ahead and expired.crl 3 days past.
            Run("faketime", String.Format("\"{0}\" bash {1}/makecrls.sh {2}/site soon.crl:20260620120000Z later.crl:20260710120000Z expired.crl:20260612120000Z", Now, Bin, Dir), Dir);
            int webPort = FreePort();
            Url = String.Format("http://localhost:{0}/", webPort);
            // The server serves Dir/site, where makecrls.sh wrote the CRLs; its request log is
            // discarded.
            web = Start(String.Format("/usr/bin/python3 -m http.server {0} --bind 127.0.0.1 --directory {1}/site 2>/dev/null", webPort, Dir));
            // -u keeps Python's output unbuffered, so each mail reaches mail.txt while the server
            // is still running.
            smtp = Start(String.Format("/usr/bin/python3 -u -m aiosmtpd -n -l 127.0.0.1:{0} > {1}/mail.txt", smtpPort, Dir));
            // The constructor waits until both servers accept connections, so no test connects
            // before they listen.
            WaitFor(webPort);
            WaitFor(smtpPort);
        }

        // The mails the SMTP server has received, with quoted-printable soft line breaks joined.
        public string[] Mails()
        {
            string text = File.ReadAllText(Path.Combine(Dir, "mail.txt")).Replace("=\r\n", "").Replace("=\n", "");
            // Skip(1) drops the text before the first marker, so an empty mail log gives no mails.
            return text.Split(new[] { "---------- MESSAGE FOLLOWS ----------" }, StringSplitOptions.None).Skip(1).ToArray();
        }

        // Runs CRLMonitor.exe in a folder of its own, with the built App.config pointed at this site.
        public string Monitor(string list, string sendMail, out string dir)
        {
            dir = Path.Combine(Dir, "run" + ++runs);
            // The run folder gets the crlfiles, logs and publish folders; the tests check that
            // crlfiles and publish are filled.
            foreach (string folder in new[] { "crlfiles", "logs", "publish" })
            {
                Directory.CreateDirectory(Path.Combine(dir, folder));
            }
            foreach (string file in new[] { "CRLMonitor.exe", "CRLData.dll" })
            {
                File.Copy(Path.Combine(Bin, file), Path.Combine(dir, file));
            }
            XDocument config = XDocument.Load(Path.Combine(Bin, "CRLMonitor.exe.config"));
            // Four keys take this run's values; every other add element keeps the value it had in
            // the built config.
            foreach (XElement setting in config.Descendants("add"))
            {
                string key = (string)setting.Attribute("key");
                string value = key == "ListOfCRLFiles" ? list : key == "SendMail" ? sendMail : key == "SourceURL" ? Url
                    : key == "DownloadDirectory" ? dir + "/publish/" : (string)setting.Attribute("value");
                setting.SetAttributeValue("value", value);
            }
            // Single throws unless the config has exactly one network element; that element gets
            // the SMTP port.
            config.Descendants("network").Single().SetAttributeValue("port", smtpPort);
            config.Save(Path.Combine(dir, "CRLMonitor.exe.config"));
            return Run("faketime", String.Format("\"{0}\" mono CRLMonitor.exe", Now), dir);
        }

        private static string Run(string file, string arguments, string dir)
        {
            ProcessStartInfo info = new ProcessStartInfo(file, arguments) { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true };
            // MONO_IOMAP=all lets Mono map Windows-style paths, and TZ=UTC makes the children's
            // local time equal UTC.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            info.EnvironmentVariables["TZ"] = "UTC";
            using (Process process = Process.Start(info))
            {
                // The output is read to its end before WaitForExit, so a full pipe cannot block
                // the child while the test waits.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // A nonzero exit fails the test and shows the output.
                Assert.True(process.ExitCode == 0, file + " " + arguments + " failed: " + output);
                return output;
            }
        }

        private static Process Start(string command)
        {
            // exec replaces bash with the server, so Kill in Dispose stops the server itself and
            // not only the shell.
            return Process.Start(new ProcessStartInfo("bash", "-c \"exec " + command + "\"") { UseShellExecute = false });
        }

        private static int FreePort()
        {
            // Port 0 lets the system pick a free loopback port; the listener is stopped so a
            // server can bind that port.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static void WaitFor(int port)
        {
            // Up to 100 failures are retried 100 ms apart. After that the exception filter no
            // longer matches, so the next SocketException escapes and fails the fixture.
            for (int i = 0; ; i++)
            {
                try
                {
                    new TcpClient("127.0.0.1", port).Close();
                    return;
                }
                catch (SocketException) when (i < 100)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public void Dispose()
        {
            web.Kill();
            smtp.Kill();
            Directory.Delete(Dir, true);
        }
    }

    /// <summary>
    /// IClassFixture gives every test in this class the same Site, which is disposed after the last
    /// test.
    /// </summary>
    public class RunTests : IClassFixture<Site>
    {
        private readonly Site site;

        public RunTests(Site site)
        {
            this.site = site;
        }

        [Fact]
        public void GetNextUpdateReadsTheNextUpdateOfADerCrl()
        {
            // makecrls.sh gave soon.crl a next update of 2026-06-20 12:00 UTC, and the test
            // expects it in local time.
            DateTime expected = new DateTime(2026, 6, 20, 12, 0, 0, DateTimeKind.Utc).ToLocalTime();
            Assert.Equal(expected, new CRLAccess().GetNextUpdate(Path.Combine(site.Dir, "site", "soon.crl")));
        }

        [Fact]
        public void DownloadFileReturnsFalseForANameTheSiteLacks()
        {
            // The site has no missing.crl, so the download is expected to return false.
            Assert.False(new CRLAccess().DownloadFile("missing.crl", site.Url, site.Dir + "/"));
        }

        [Fact]
        public void RunPublishesTheListsAndMailsTheManagerAndTheAdmin()
        {
            string dir;
            string output = site.Monitor("soon.crl,later.crl,expired.crl", "true", out dir);

            foreach (string name in new[] { "soon.crl", "later.crl", "expired.crl" })
            {
                Assert.True(File.Exists(Path.Combine(dir, "crlfiles", name)), name);
                Assert.True(File.Exists(Path.Combine(dir, "publish", name)), name);
                Assert.Contains("Success download of " + name, output);
            }
            string[] mails = site.Mails();
            // Four mails are expected: one to the manager and one to the admin for soon.crl, and
            // the same pair for expired.crl. later.crl gets none.
            Assert.Equal(4, mails.Length);
            Assert.Contains(mails, m => m.Contains("To: crlmanager@localhost") && m.Contains("The CRL soon.crl will expire in 5 days. Please publish a new one at " + site.Url));
            Assert.Contains(mails, m => m.Contains("To: crladmin@localhost") && m.Contains("The CRL soon.crl of Test Ministry will expire in 5 days."));
            Assert.Contains(mails, m => m.Contains("To: crlmanager@localhost") && m.Contains("The CRL expired.crl already expired."));
            Assert.Contains(mails, m => m.Contains("To: crladmin@localhost") && m.Contains("The CRL expired.crl of Test Ministry already expired."));
            // Lists are due, so the run closes with no summary line.
            Assert.DoesNotContain("The CRL Download was successful", output);
            Assert.DoesNotContain("CRL Files are Current", output);
        }

        [Fact]
        public void SummaryNeedsEveryListCurrentAndSendMailSendsNone()
        {
            string dir;
            // The fixture is shared and test order is not fixed, so mails from other runs are
            // counted first.
            int mails = site.Mails().Length;
            Assert.DoesNotContain("CRL Files are Current", site.Monitor("expired.crl", "false", out dir));
            // With SendMail set to false, the expired list adds no mail.
            Assert.Equal(mails, site.Mails().Length);

            // later.crl alone, 25 days out, lets both summary lines appear.
            string output = site.Monitor("later.crl", "false", out dir);
            Assert.Contains("The CRL Download was successful", output);
            Assert.Contains("CRL Files are Current", output);
        }
    }
}
