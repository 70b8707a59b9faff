/*
 * Checks three CRLAccess methods directly, without a server: the day count CheckDate gives for a
 * pair of dates, ReadFully returning a stream's bytes whole, and the logging of a missing file to
 * logs/Exceptions.txt under the test binary folder.
 */
using System;
using System.IO;
using CRLData;
using Xunit;

namespace CRLMonitor.Tests
{
    public class CRLAccessTests
    {
        /// <summary>
        /// xUnit builds a new class instance for each test, so each test gets its own CRLAccess.
        /// </summary>
        private readonly CRLAccess access = new CRLAccess();

        // WarningTime is 10 in the test project's App.config.
        [Fact]
        public void CheckDateFollowsTheMonthRule()
        {
            // June 5 to June 12 is 7 days, within the warning time of 10, so the day count comes
            // back as is.
            Assert.Equal(7, access.CheckDate(new DateTime(2026, 6, 5), new DateTime(2026, 6, 12)));
            // 15 days is beyond the warning time, so 1000 is expected.
            Assert.Equal(1000, access.CheckDate(new DateTime(2026, 6, 5), new DateTime(2026, 6, 20)));
            // June 28 at noon to July 3 is 4.5 days, and 4 is expected, so the partial day is
            // dropped.
            Assert.Equal(4, access.CheckDate(new DateTime(2026, 6, 28, 12, 0, 0), new DateTime(2026, 7, 3)));
            Assert.Equal(1000, access.CheckDate(new DateTime(2026, 6, 15), new DateTime(2026, 7, 10)));
            // A date 26 days in the past comes back negative.
            Assert.Equal(-26, access.CheckDate(new DateTime(2026, 6, 15), new DateTime(2026, 5, 20)));
            Assert.Equal(1000, access.CheckDate(new DateTime(2026, 6, 15), new DateTime(2026, 8, 1)));
        }

        [Fact]
        public void ReadFullyReadsTheWholeStream()
        {
            byte[] longer = new byte[25];
            for (int i = 0; i < longer.Length; i++)
            {
                longer[i] = (byte)(i + 1);
            }
            byte[] exact = new byte[10];
            Array.Copy(longer, exact, exact.Length);

            // With the second argument 10 in each case, 25 bytes, exactly 10 bytes and 0 bytes all
            // come back whole.
            Assert.Equal(longer, CRLAccess.ReadFully(new MemoryStream(longer), 10));
            Assert.Equal(exact, CRLAccess.ReadFully(new MemoryStream(exact), 10));
            Assert.Empty(CRLAccess.ReadFully(new MemoryStream(), 10));
        }

        [Fact]
        public void GetBytesFromFileAndGetNextUpdateLogAMissingFile()
        {
            string logs = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs");
            Directory.CreateDirectory(logs);
            string log = Path.Combine(logs, "Exceptions.txt");
            // The log may already hold lines from earlier runs, so the count before the call is
            // the baseline.
            int before = File.Exists(log) ? File.ReadAllLines(log).Length : 0;

            Assert.Null(access.GetBytesFromFile("missing.crl", AppDomain.CurrentDomain.BaseDirectory));

            string[] lines = File.ReadAllLines(log);
            Assert.True(lines.Length > before);
            Assert.Contains("missing.crl: ", lines[lines.Length - 1]);

            // The failed query leaves no CRL to read: the fallback, default(DateTime), is returned.
            Assert.Equal(new DateTime(), access.GetNextUpdate(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "missing.crl")));
            // GetNextUpdate adds at least one more line of its own to the same log.
            Assert.True(File.ReadAllLines(log).Length > lines.Length);
        }
    }
}
