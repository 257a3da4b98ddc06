using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using PosTerminalStandIn;
using Telbebex.Pc2Pos;
using Telbebex.Pc2Pos.Infrastructure;
using Xunit;
using static Tests.Pc2Pos.PosClientLanTests;

namespace Tests.Pc2Pos
{
    /// <summary>
    /// The rules the LAN sale rests on: the amount frame as the terminal reads it, the error codes,
    /// the receipt and split list limits, the response descriptions and the log lines.
    /// </summary>
    public class Pc2PosRuleTests
    {
        [Theory]
        [InlineData("15000", 0)]
        [InlineData("15000", 7)]
        [InlineData("600,400,1000", 0)]
        [InlineData("600,400,1000", 7)]
        public void AmountFrameAsTheTerminalReadsIt(string amounts, int lines)
        {
            // 7 lines of 25 + 25 characters reach the 350-character limit exactly.
            var printList = Lines(lines, 25, 25);
            // A single amount becomes a one-element list; "600,400,1000" becomes three entries,
            // and the client sends the last one as the amount.
            var amountList = amounts.Split(',').ToList();
            using (var sale = new LanSale())
            {
                Assert.True(sale.Client.WaitForPos(0));
                sale.Swipe();
                Assert.True(sale.Client.SendAmount(amountList, "42", printList, 0));
                sale.End();

                Assert.True(sale.Terminal.AmountFrameValid, "STX, type, ETX or LRC wrong");
                Assert.Equal(amountList.Last(), sale.Terminal.Amount);
                // The authorization id "42" reaches the terminal padded to six digits, "000042".
                Assert.Equal("000042", sale.Terminal.AuthorizationId);
                // With no lines the terminal reads no receipt. Otherwise it reads each line as
                // item, colon, value and newline.
                Assert.Equal(lines == 0 ? null : string.Concat(printList.Select(p => p.Item + ":" + p.Value + "\n")), sale.Terminal.ReceiptText);
                if (amountList.Count == 1)
                {
                    Assert.Null(sale.Terminal.SplitAmounts);
                }
                else
                {
                    // For "600,400,1000" the split amounts 600 and 400 add up to 1000 and are
                    // followed by eight empty slots, ten in all.
                    Assert.Equal(new[] { "600", "400" }.Concat(Enumerable.Repeat("", 8)), sale.Terminal.SplitAmounts);
                }
                Assert.True(sale.Result.IsSuccessful);
                Assert.Equal(amountList.Last(), sale.Result.PaidAmount);
            }
        }

        [Theory]
        [InlineData("02")]
        [InlineData("98")]
        public void ErrorAfterASwipe(string code)
        {
            using (var sale = new LanSale())
            {
                Assert.True(sale.Client.WaitForPos(0));
                sale.Swipe();
                if (code == "02")
                {
                    // An empty amount; "98" sends none, so the terminal gives up and sends EOT.
                    Assert.False(sale.Client.SendAmount("", "1", NoLines(), 0));
                }
                sale.End();

                Assert.Null(sale.Result);
                // The description is the Persian message for the code, built with the client's
                // minimum amount, so code "02" carries that amount.
                Assert.Equal(code, sale.Error.ErrorCode);
                Assert.Equal(Common.GetResponseMessage(ClientLanguage.Persian, code, Common.MinimumAmount), sale.Error.ErrorDescription);
                Assert.Equal("000001", sale.Error.AuthorizationId);
                Assert.Equal("12345678", sale.Error.TerminalId);
            }
        }

        [Fact]
        public void PaidAmountOtherThanRequestedGives92()
        {
            using (var sale = new LanSale())
            {
                // The terminal reports 14000 paid against the 15000 requested, so the result fails
                // with 92 but still carries what was paid.
                sale.Terminal.PaidAmount = "14000";
                Assert.True(sale.Client.WaitForPos(0));
                sale.Swipe();
                Assert.True(sale.Client.SendAmount("15000", "1", NoLines(), 0));
                sale.End();

                Assert.False(sale.Result.IsSuccessful);
                Assert.Equal("92", sale.Result.ResponseCode);
                Assert.Equal("14000", sale.Result.PaidAmount);
                Assert.Equal(Common.GetResponseMessage(ClientLanguage.Persian, "92", Common.MinimumAmount), sale.Result.ResponseDescription);
            }
        }

        [Fact]
        public void FinishedSaleBringsNoTimeoutAfterIt()
        {
            using (var sale = new LanSale())
            {
                Assert.True(sale.Client.WaitForPos(2));
                sale.Swipe();
                Assert.True(sale.Client.SendAmount("15000", "1", NoLines(), 2));
                sale.End();
                // The sleep outlasts the timeout of 2 given above. A timer left running after the
                // finished sale would then raise an error, which the last assertion rules out.
                Thread.Sleep(3000);

                Assert.True(sale.Result.IsSuccessful);
                Assert.Null(sale.Error);
            }
        }

        [Fact]
        public void ClientThatTimedOutServesTheNextSale()
        {
            using (var sale = new LanSale())
            {
                // No terminal connects, so the wait runs out and ends in error 68.
                Assert.True(sale.Client.WaitForPos(1));
                Assert.True(sale.Ended.WaitOne(5000));
                Assert.Equal("68", sale.Error.ErrorCode);
                // The error and the event are cleared so that the second sale's outcome is judged
                // on its own.
                sale.Error = null;
                sale.Ended.Reset();
                Thread.Sleep(1500);

                Assert.True(sale.Client.WaitForPos(0));
                sale.Swipe();
                Assert.True(sale.Client.SendAmount("15000", "1", NoLines(), 0));
                sale.End();

                Assert.Null(sale.Error);
                Assert.True(sale.Result.IsSuccessful);
            }
        }

        [Fact]
        public void TokenClientServesTheNextSaleAfterAnEot()
        {
            using (var sale = new LanSale())
            {
                // The overload with a token ("till-1") keys the wait and the amount to that till.
                Assert.True(sale.Client.WaitForPos("till-1", 0));
                sale.Swipe();
                Assert.True(sale.Client.SendAmount("till-1", "15000", "1", NoLines(), 0));
                sale.End();
                sale.Result = null;
                sale.Swiped.Reset();
                sale.Ended.Reset();
                sale.Terminal = new PosTerminal(LanSale.Ip, sale.Port, "6037991234567890", "12345678") { WaitMilliseconds = 1500 };

                Assert.True(sale.Client.WaitForPos("till-1", 0));
                sale.Swipe();
                Assert.True(sale.Client.SendAmount("till-1", "16000", "1", NoLines(), 0));
                sale.End();

                Assert.Null(sale.Error);
                // 16000 shows that the result comes from the second sale, not the first.
                Assert.Equal("16000", sale.Result.PaidAmount);
            }
        }

        [Fact]
        public void EmptyAmountIsRefusedWithNoErrorSubscriber()
        {
            using (var sale = new LanSale())
            {
                // Without an error subscriber the refusal must still return false and must not
                // stop the terminal run.
                sale.Client.ErrorReceived -= sale.OnError;
                Assert.True(sale.Client.WaitForPos(0));
                sale.Swipe();

                Assert.False(sale.Client.SendAmount("", "1", NoLines(), 0));
                Assert.True(sale.Terminal.Wait(10000));
                // A null amount frame shows that nothing was sent for the empty amount.
                Assert.Null(sale.Terminal.AmountFrame);
            }
        }

        [Fact]
        public void AfternoonSaleIsDatedOnTheTwentyFourHourClock()
        {
            // A zone where it is now 14:xx, so that a 12-hour clock would show 02.
            var hours = 14 - System.DateTime.UtcNow.Hour;
            var zone = System.Environment.GetEnvironmentVariable("TZ");
            System.Environment.SetEnvironmentVariable("TZ", "Etc/GMT" + (hours > 0 ? "-" : "+") + System.Math.Abs(hours));
            // The cached local zone is cleared so that the new TZ takes effect in this process.
            System.TimeZoneInfo.ClearCachedData();
            try
            {
                using (var sale = new LanSale())
                {
                    Assert.True(sale.Client.WaitForPos(0));
                    sale.Swipe();
                    Assert.True(sale.Client.SendAmount("15000", "1", NoLines(), 0));
                    sale.End();

                    // ParseExact with HH expects the 24-hour hour. A date written as "02" would be
                    // twelve hours off and fall outside the one-minute range.
                    var dated = System.DateTime.ParseExact(sale.Result.TxnDate, "yyyy/MM/dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
                    Assert.InRange(System.DateTime.Now - dated, System.TimeSpan.Zero, System.TimeSpan.FromMinutes(1));
                }
            }
            finally
            {
                // The old TZ is put back and the cache cleared again, so later tests see the usual
                // zone.
                System.Environment.SetEnvironmentVariable("TZ", zone);
                System.TimeZoneInfo.ClearCachedData();
            }
        }

        [Theory]
        [InlineData("")]
        [InlineData(" tills")]
        public void ProgramLivesOnWhenItDisposesAWaitingClient(string scenario)
        {
            // The test host survives an exception on a pool thread; a caller's program does not, so
            // the program runs apart (see TestProgram.Main).
            var program = Process.Start(new ProcessStartInfo("mono", "\"" + typeof(TestProgram).Assembly.Location + "\" " + LanSale.Ip + scenario) { UseShellExecute = false });
            // An exit code of 0 means the separate program survived disposing its waiting client.
            // The scenario is passed after the address.
            Assert.True(program.WaitForExit(20000));
            Assert.Equal(0, program.ExitCode);
        }

        [Fact]
        public void ClientOnAnAddressNotOfThisMachineDoesNotWait()
        {
            TestProgram.EnsureEntryAssembly();
            var client = new PosClientLan(5601, "10.9.8.7", "000042");

            // The token overload answers false, while the plain overload throws with the message
            // checked below.
            Assert.False(client.WaitForPos("t", 5));
            Assert.Equal("There is no ListenPort/ServerIPAddress specified.", Assert.Throws<System.Exception>(() => client.WaitForPos(5)).Message);
        }

        /// <summary>
        /// Each case breaks one limit: 10 lines, an item of 26 characters, a value of 26
        /// characters, or 8 lines of 25 + 20, which is 360 and over the 350 total.
        /// </summary>
        [Theory]
        [InlineData(10, 1, 1)]
        [InlineData(1, 26, 1)]
        [InlineData(1, 1, 26)]
        [InlineData(8, 25, 20)]
        public void ReceiptListPastItsLimitsIsRefusedAndEndsIn96(int count, int itemLength, int valueLength)
        {
            using (var sale = new LanSale())
            {
                Assert.True(sale.Client.WaitForPos(0));
                sale.Swipe();
                // SendAmount refuses the list before anything is sent, and the sale then ends in
                // error 96.
                Assert.False(sale.Client.SendAmount("15000", "1", Lines(count, itemLength, valueLength), 0));
                sale.End();

                Assert.Null(sale.Terminal.AmountFrame);
                Assert.Equal("96", sale.Error.ErrorCode);
            }
        }

        /// <summary>
        /// 300 + 200 is 500, not 400, and "2x0" is not a number. Both lists are refused without an
        /// amount frame.
        /// </summary>
        [Theory]
        [InlineData("300,200,400")]
        [InlineData("300,2x0,500")]
        public void SplitListThatDoesNotAddUpIsRefused(string amounts)
        {
            using (var sale = new LanSale())
            {
                Assert.True(sale.Client.WaitForPos(0));
                sale.Swipe();
                Assert.False(sale.Client.SendAmount(amounts.Split(',').ToList(), "1", NoLines(), 0));
                sale.End();

                Assert.Null(sale.Terminal.AmountFrame);
            }
        }

        [Fact]
        public void SwipeWithAShortPanIsRefused()
        {
            // The card number has 15 digits, one short of the default.
            using (var sale = new LanSale("603799123456789"))
            {
                Assert.True(sale.Client.WaitForPos(0));
                sale.Terminal.Start();
                Assert.True(sale.Terminal.Wait(10000));

                // The terminal gets 0x15 (NAK) as its swipe reply, and the client raises no
                // CardSwiped.
                Assert.Equal(0x15, sale.Terminal.SwipeReply);
                Assert.False(sale.Swiped.WaitOne(0));
            }
        }

        [Theory]
        [InlineData("00")]
        [InlineData("01")]
        [InlineData("02")]
        [InlineData("68")]
        [InlineData("92")]
        [InlineData("96")]
        [InlineData("98")]
        public void EachRaisedCodeHasItsOwnDescriptionInBothLanguages(string code)
        {
            // 1500 stands in for the minimum amount, which only the "02" message should show.
            var persian = Common.GetResponseMessage(ClientLanguage.Persian, code, 1500);
            var english = Common.GetResponseMessage(ClientLanguage.English, code, 1500);

            // The Persian text must hold characters of the Arabic block, U+0600 to U+06FF; the
            // English text must be plain ASCII.
            Assert.Contains(persian, c => c >= '\u0600' && c <= '\u06FF');
            Assert.True(english.All(c => c < 128));
            // "55" is not among the codes above, so its description serves as the generic one that
            // each raised code must differ from.
            Assert.NotEqual(Common.GetResponseMessage(ClientLanguage.Persian, "55", 1500), persian);
            Assert.NotEqual(Common.GetResponseMessage(ClientLanguage.English, "55", 1500), english);
            Assert.Equal(code == "02", persian.Contains("1500") && english.Contains("1500"));
        }

        [Fact]
        public void SaleIsLoggedWithTheMaskedPan()
        {
            // A random seven-digit amount keeps these log lines apart from those of earlier sales
            // in the same files.
            var amount = new System.Random().Next(1000000, 9999999).ToString();
            using (var sale = new LanSale("6037991234564321"))
            {
                Assert.True(sale.Client.WaitForPos(0));
                sale.Swipe();
                Assert.True(sale.Client.SendAmount(amount, "1", NoLines(), 0));
                sale.End();
            }

            var txn = LogFile("Txn.log");
            var debug = LogFile("Debug.log");
            Assert.Contains("amount: \"" + amount + "\"", txn);
            Assert.Contains("PaidAmount: \"" + amount + "\"", txn);
            // The PAN is logged masked: 6037991234564321 keeps its first six and last four digits,
            // giving 603799-**-4321.
            Assert.Contains("PAN: \"603799-**-4321\"", txn);
            Assert.Contains("amount: \"" + amount + "\" - authorizationId : \"000001\"", debug);
            // The full card number must appear in neither log.
            Assert.DoesNotContain("6037991234564321", txn + debug);
        }
    }
}
