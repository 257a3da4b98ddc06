/*
 * Runs whole sales the way a caller does: each test builds a LanSale, whose Client reaches its
 * Terminal on sale.Port over loopback, then calls WaitForPos, Swipe, SendAmount and End in that
 * order and checks the card, result or error that the client's events reported. Other tests cover
 * the serial client's port check, PosClientBase driven through Init with a second Init part-way,
 * the language of response descriptions, and the three LogHelper logs landing in files beside the
 * entry assembly.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Infrastructure;
using Telbebex.Pc2Pos;
using Telbebex.Pc2Pos.Infrastructure;
using Xunit;

namespace Tests.Pc2Pos
{
    /// <summary>
    /// Sales and their logs as a caller runs them, against the terminal stand-in over loopback. The test
    /// command runs in a private network namespace, where the machine's own address is 127.0.0.1.
    /// </summary>
    public class PosClientLanTests
    {
        /// <summary>
        /// An empty print-item list, for sales that send no print items with the amount.
        /// </summary>
        internal static List<PrintItemResult> NoLines()
        {
            return new List<PrintItemResult>();
        }

        /// <summary>
        /// Builds count print items. Item i repeats the (i mod 7)th of the seven letters itemLength
        /// times, and its value is valueLength nines. With count 9, items 7 and 8 reuse the first
        /// two letters.
        /// </summary>
        internal static List<PrintItemResult> Lines(int count, int itemLength, int valueLength)
        {
            return Enumerable.Range(0, count).Select(i => new PrintItemResult { Item = new string("ابپتثجچ"[i % 7], itemLength), Value = new string('9', valueLength) }).ToList();
        }

        [Fact]
        public void SaleOverLan()
        {
            using (var sale = new LanSale())
            {
                // The last argument of WaitForPos is the wait limit. TimeoutIsReportedAs68 shows
                // that 1 ends the wait with code 68. With 0, the test goes on to swipe with no
                // error.
                Assert.True(sale.Client.WaitForPos(0));
                // After Swipe, sale.Card holds what the client reported for the swiped card.
                sale.Swipe();
                Assert.Equal("6037991234567890", sale.Card.CardNumber);
                Assert.Equal("12345678", sale.Card.TerminalId);
                Assert.Equal("000001", sale.Card.AuthorizationId);

                // True only means the amount went out; the result arrives through the handlers,
                // and End waits for it.
                Assert.True(sale.Client.SendAmount("15000", "1", NoLines(), 0));
                sale.End();

                // A successful sale must raise no error alongside its result.
                Assert.Null(sale.Error);
                Assert.True(sale.Result.IsSuccessful);
                Assert.Equal("00", sale.Result.ResponseCode);
                Assert.Equal("15000", sale.Result.PaidAmount);
                Assert.Equal("6037991234567890", sale.Result.ReturnPAN);
                Assert.Equal("12345678", sale.Result.TerminalID);
                Assert.Equal("SN12345678", sale.Result.SerialId);
                // The trace number differs from sale to sale, so only its form is pinned: exactly
                // six digits.
                Assert.Matches("^[0-9]{6}$", sale.Result.TraceNumber);
                // The terminal records the byte the client sent back after the result.
                Assert.Equal(0x06, sale.Terminal.ResultReply);
            }
        }

        [Fact]
        public void SaleOverLanByToken()
        {
            using (var sale = new LanSale())
            {
                // The token overloads tie the wait, the amount and the Dispose to the one till
                // "till-1".
                Assert.True(sale.Client.WaitForPos("till-1", 0));
                sale.Swipe();

                // With a list, the paid amount is the last entry, 1000. The terminal's
                // SplitAmounts begin with the first two entries, 600 and 400, which sum to it.
                Assert.True(sale.Client.SendAmount("till-1", new List<string> { "600", "400", "1000" }, "1", NoLines(), 0));
                sale.End();
                sale.Client.Dispose("till-1");

                Assert.True(sale.Result.IsSuccessful);
                Assert.Equal("1000", sale.Result.PaidAmount);
                Assert.Equal(new[] { "600", "400" }, sale.Terminal.SplitAmounts.Take(2));
            }
        }

        [Fact]
        public void TimeoutIsReportedAs68()
        {
            using (var sale = new LanSale())
            {
                // No swipe follows, so the one-unit wait runs out and Ended must be signalled
                // within five seconds.
                Assert.True(sale.Client.WaitForPos(1));
                Assert.True(sale.Ended.WaitOne(5000));

                // The timeout error is raised with a null sender, and since no card was seen it
                // carries authorization id "0".
                Assert.Null(sale.ErrorSender);
                Assert.Equal("68", sale.Error.ErrorCode);
                Assert.Equal("0", sale.Error.AuthorizationId);
                // The expected text is looked up through the same Common table, so a changed
                // message does not break the test.
                Assert.Equal(Common.GetResponseMessage(ClientLanguage.Persian, "68", Common.MinimumAmount), sale.Error.ErrorDescription);
            }
        }

        [Fact]
        public void SerialClientOnlyTakesAPortTheSystemHas()
        {
            // A serial client rejects a port the system lacks in three ways: the PortName setter
            // throws, WaitForPos throws IOException, and PosClientBase.Init returns false instead
            // of throwing.
            var client = new PosClient("000001");

            Assert.Throws<System.Exception>(() => client.PortName = "COM_NONE");
            Assert.Throws<IOException>(() => client.WaitForPos(0));
            Assert.False(new PosClientBase().Init(AccountType.Single, ClientLanguage.Persian, "COM_NONE"));
        }

        [Fact]
        public void SaleThroughTheComFace()
        {
            // The LanSale builds no client of its own, so PosClientBase is the client, and its
            // three events are routed to the sale's handlers.
            using (var sale = new LanSale(withClient: false))
            {
                var pos = new PosClientBase();
                pos.CardSwiped += sale.OnSwiped;
                pos.ErrorReceived += sale.OnError;
                pos.PosResultReceived += sale.OnResult;
                try
                {
                    // Passing an IP address as well as the port makes Init set up a LAN client.
                    Assert.True(pos.Init(AccountType.Single, ClientLanguage.English, sale.Port, LanSale.Ip));
                    Assert.True(pos.WaitForPos(1));
                    // A second Init replaces the first client, whose timeout must not end this sale.
                    Assert.True(pos.Init(AccountType.Single, ClientLanguage.English, sale.Port, LanSale.Ip));
                    Assert.True(pos.WaitForPos(0));
                    // Sleeping 1500 ms lets the first client's WaitForPos(1) run out before the
                    // swipe, so a leaked timeout would come before the result.
                    Thread.Sleep(1500);
                    sale.Swipe();
                    Assert.Equal("000001", sale.Card.AuthorizationId);

                    // The list overload with a single entry pays that entry, 25000.
                    Assert.True(pos.SendAmount(new List<string> { "25000" }, "000001", NoLines(), 0));
                    sale.End();

                    Assert.True(sale.Result.IsSuccessful);
                    Assert.Equal("25000", sale.Result.PaidAmount);
                }
                finally
                {
                    // PosClientBase has no Dispose; any PosClientLan closes the shared listener.
                    new PosClientLan(sale.Port, LanSale.Ip, "000001").Dispose();
                }
            }
        }

        [Theory]
        [InlineData(ClientLanguage.Persian)]
        [InlineData(ClientLanguage.English)]
        public void LanguagePicksTheDescription(ClientLanguage language)
        {
            using (var sale = new LanSale())
            {
                // The language is set before the sale starts, and the result's description is
                // written in it.
                sale.Client.Language = language;
                Assert.True(sale.Client.WaitForPos(0));
                sale.Swipe();
                Assert.True(sale.Client.SendAmount("15000", "1", NoLines(), 0));
                sale.End();

                Assert.Equal(Common.GetResponseMessage(language, "00", Common.MinimumAmount), sale.Result.ResponseDescription);
                // English descriptions are pure ASCII, while the Persian one must hold at least
                // one character at or above 128.
                Assert.Equal(language == ClientLanguage.English, sale.Result.ResponseDescription.All(c => c < 128));
            }
        }

        [Fact]
        public void LogsGoToTheAppendersOfRenmeRensConfig()
        {
            // Must run first: the log files are placed beside the entry assembly, which a test
            // domain otherwise lacks.
            TestProgram.EnsureEntryAssembly();
            // A fresh marker keeps lines left in the files by earlier runs from satisfying the
            // checks.
            var marker = System.Guid.NewGuid().ToString("N");

            LogHelper.TxnLog.InfoFormat("Txn {0}", marker);
            LogHelper.ErrorLog.InfoFormat("Error {0}", marker);
            LogHelper.DebugLog.InfoFormat("Debug {0}", marker);

            Assert.Contains("Txn " + marker, LogFile("Txn.log"));
            Assert.Contains("Error " + marker, LogFile("Error.log"));
            Assert.Contains("Debug " + marker, LogFile("Debug.log"));
        }

        internal static string LogFile(string name)
        {
            // Beside the entry assembly, in the folder the default config names (MONO_IOMAP maps its backslash).
            var folder = Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location);
            // The file name is joined under the log folder, so "Txn.log" is read from that folder.
            return File.ReadAllText(Path.Combine(folder, "Log [TELBEBEX (PC to POS)]", name));
        }
    }
}
