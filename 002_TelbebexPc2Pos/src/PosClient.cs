/*
 * Drives a card terminal over a serial port through one sale at a time. It exchanges binary frames
 * and one-byte control codes with the terminal and reports progress through three events. The
 * PortName setter builds the port and WaitForPos opens it and arms the timeout; State then steers
 * every chunk that the port's DataReceived handler reads. A card-swipe frame creates Transaction
 * and raises CardSwiped, the caller answers with SendAmount, which writes the 0x91 amount frame,
 * and the terminal's result frame is stored until its closing EOT byte raises PosResultReceived.
 * Failures, early endings and the timeout go out through ErrorReceived with a two-character
 * response code, and Port, State, the timer and Transaction are shared by the serial-event thread,
 * the timer thread and the caller.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Threading;
using System.Timers;
using System.Windows.Forms;
using Timer = System.Timers.Timer;
using Telbebex.Pc2Pos.Infrastructure;
using Infrastructure;

namespace Telbebex.Pc2Pos
{
    /// <summary>
    /// State is set to Msg0x89 by WaitForPos, to Msg0x91 by an accepted swipe, to Msg0x92 by a
    /// successful SendAmount and to MsgEOT by an accepted result frame; no other code changes it.
    /// </summary>
    public class PosClient : IPCPOS, IDisposable
    {
        #region Properties

        #region Public
        /// <summary>
        /// Reading it before a name was ever set throws, because Port is only created by the
        /// setter.
        /// </summary>
        public string PortName
        {
            get
            {
                return Port.PortName;
            }
            set
            {
                try
                {
                    bool find = false;
                    // Names are matched case-insensitively through ToUpper, so "com3" finds COM3,
                    // and the port is then built with the upper-case form.
                    foreach (string portName in SerialPort.GetPortNames())
                    {
                        if (portName.ToUpper() == value.ToUpper())
                        {
                            PreparePort(value.ToUpper());
                            find = true;
                        }
                    }

                    if (!find)
                    {
                        // A name not in the system list throws here; the catch below wraps this,
                        // like any other failure such as a null value, in a plain Exception that
                        // keeps the original as InnerException.
                        throw new IOException(string.Format("The \"{0}\" does not exist as COM port.", value));
                    }
                }
                catch (Exception exp)
                {
                    throw new Exception(string.Format("Wrong COM port. Exception : \"{0}\" ", exp.Message), exp);
                }
            }
        }
        /// <summary>
        /// Static, so this id, the minimum amount and the account type are shared by every
        /// PosClient instance; constructing a second client replaces the id that the first one
        /// gives to its later swipes.
        /// </summary>
        private static string _authorizationId;
        private static int _MinimumAmount;

        private static AccountType _AccountType;
        #endregion

        #region Private
        private SerialPort _Port = null;
        /// <summary>
        /// Null until PortName is set; WaitForPos checks for that, but Dispose and the read and
        /// write paths use it directly.
        /// </summary>
        private SerialPort Port
        {
            get
            {
                return _Port;
            }
            set
            {
                _Port = value;
            }
        }
        AutoResetEvent _WaitHandle = null;
        private AutoResetEvent WaitHandle
        {
            get
            {
                return _WaitHandle;
            }
            set
            {
                _WaitHandle = value;
            }
        }
        private MessageState State { get; set; }

        #region Timeout
        private Timer TimeoutTimer { get; set; }
        /// <summary>
        /// Zero means no timeout: SetTimer then leaves the timer alone and OnTimedEvent ignores any
        /// tick.
        /// </summary>
        private int TimeoutSec { get; set; }
        #endregion

        /// <summary>
        /// Null until the first accepted swipe, replaced on each later one and kept after a sale
        /// ends, so the last sale's ids stay readable until the next swipe.
        /// </summary>
        private TransactionParameters _Transaction = null;
        private TransactionParameters Transaction
        {
            get
            {
                return _Transaction;
            }
            set
            {
                _Transaction = value;
            }
        }
        /// <summary>
        /// Set when SendAmount rejects the print list, so that the terminal's following EOT is
        /// reported as "96" instead of "98"; the EOT branch clears it after reporting.
        /// </summary>
        private bool _additionalDataError;
        private string _portName;
        private int port;
        #endregion
        #endregion

        #region IPCPOS Interface
        private ClientLanguage lang;
        public ClientLanguage Language { get; set; }
        private MediaType _MediaType;

        #region Events
        /// <summary>
        /// CardSwiped and PosResultReceived are raised on the serial DataReceived thread;
        /// ErrorReceived is raised there, on the timer thread, or on the thread calling SendAmount.
        /// </summary>
        public event CardSwipedDelegate CardSwiped;
        public event ErrorReceivedDelegate ErrorReceived;
        public event PosResultReceivedDelegate PosResultReceived;
        #endregion
        #endregion
        #region Methods

        readonly string _ConfigPathValue = Common.LogPath + "PosClientRs232.txt";
        /// <summary>
        /// The id given here is what each swipe's TransactionParameters receives and what
        /// SendAmount's padded id must match. No port exists yet, so PortName must be set before
        /// WaitForPos.
        /// </summary>
        public PosClient(string auth)
        {
            _authorizationId = auth;
            InitializeClient();
        }

        /// <summary>
        /// Starts a session: needs PortName set, arms the timeout, opens the port if it is closed
        /// and waits for a swipe frame. Returns whether the port is open; a failure to open is
        /// logged and gives false, and the timer is already armed at that point.
        /// </summary>
        public bool WaitForPos(int timeout)
        {
            LogHelper.TxnLog.InfoFormat("Method : WaitForPos called.timeout:{0}", timeout);
            TimeoutSec = timeout;
            // The timer is armed after the port check, so a throw on a missing port leaves no
            // running timer.
            if (Port == null)
            {
                LogHelper.ErrorLog.InfoFormat("Method : WaitForPos . Error occured. message: \"{0}\"", "There is no Port specified for client.");
                throw new IOException(string.Format("There is no Port specified for client."));
            }
            SetTimer(timeout);

            try
            {
                if (!Port.IsOpen)
                {
                    Port.Open();
                }
                // Set even when the port was already open, so calling WaitForPos again restarts
                // the exchange at the swipe stage without clearing Transaction.
                State = MessageState.Msg0x89;
                return Port.IsOpen;
            }
            catch (Exception exp)
            {
                LogHelper.ErrorLog.InfoFormat("Method : WaitForPos Error occured. message: Cannot Open \"{0}\" port. Exception: \"{1}\"", Port.PortName, exp.InnerException);
                return false;
            }
        }

        /// <summary>
        /// Answers a swipe with the amount. Transaction must already exist from an accepted swipe,
        /// because the first log line reads it. Returns true once the 0x91 frame is written; it
        /// returns false on a rejected print list, a wrong id, an empty amount or a write failure,
        /// and only the id and amount cases raise ErrorReceived.
        /// </summary>
        public bool SendAmount(string amount, string authorizationId, List<PrintItemResult> printList, int timeout)
        {

            LogHelper.DebugLog.InfoFormat("Method : SendAmount Before Call -  Txn Guid: \"{0}\",{1}amount: \"{2}\",{3}authorizationId : \"{4}\",{5}timeout : \"{6}\"", this.Transaction.TransactionUniqueId, Environment.NewLine, amount, Environment.NewLine, authorizationId, Environment.NewLine, timeout);
            int Length = 0;

            #region Show Print List Items
            // Each item and each value may hold at most 25 characters, and their combined length
            // over the list at most 350. With entries of 25 + 25 characters, seven reach exactly
            // 350 and pass, and the eighth reaches 400 and is rejected. Either breach sends NAK
            // before the timer is re-armed.
            foreach (PrintItemResult t in printList)
            {
                if (t.Item.Length > 25 || t.Value.Length > 25)
                {
                    LogHelper.ErrorLog.InfoFormat("SendAmount printList Error.  Txn Guid: {0} . Item/Value has more than 15 character.Item: {1} -- Value: {2} ", this.Transaction.TransactionUniqueId, t.Item, t.Value);
                    SendMsg(MessageState.MsgNak);
                    _additionalDataError = true;
                    return false;
                }

                Length = Length + t.Item.Length + t.Value.Length;
                if (Length > 350)
                {
                    LogHelper.ErrorLog.InfoFormat("SendAmount printList Error.  Txn Guid: {0} . PrintList Length More than 350: {1}", this.Transaction.TransactionUniqueId, printList.ToString().Length);
                    SendMsg(MessageState.MsgNak);
                    _additionalDataError = true;
                    return false;
                }
            }
            #endregion

            // Re-armed with this call's timeout, replacing the countdown from WaitForPos for the
            // wait on the terminal's result.
            TimeoutSec = timeout;
            SetTimer(timeout);
            try
            {
                #region Check Parameters Validation

                // Left-padded to six characters, so "1234" becomes "001234"; a null id throws here
                // and the catch returns false.
                authorizationId = authorizationId.PadLeft(6, '0');
                // Check "authorizationId" Validation
                if (authorizationId != this.Transaction.AuthorizationId)
                {
                    // The mismatch returns false, and is reported as "01" when a handler is
                    // attached.
                    if (ErrorReceived != null)
                    {
                        // Reported with the stored id, not with the padded id that failed to
                        // match.
                        ErrorReceived(this, new ErrorReceivedEventArgs(this.Transaction.AuthorizationId, "01", Common.GetResponseMessage(Language, "01", _MinimumAmount), this.Transaction.TerminalId));
                        LogHelper.TxnLog.InfoFormat("Method : SendAmount (ErrorReceived)- amount: \"{0}\",{1}authorizationId : \"{2}\",{3}Transaction.AuthorizationId : \"{4}\",{5}ResponseCode : \"{6}\",{7}ResponseMsg : \"{8}\"", amount, Environment.NewLine, authorizationId, Environment.NewLine, Transaction.AuthorizationId, Environment.NewLine, "01", Environment.NewLine, Common.GetResponseMessage(Language, "01", _MinimumAmount));
                    }
                    return false;
                }

                // Check "amount" Validation
                if (string.IsNullOrEmpty(amount))
                {
                    if (ErrorReceived != null)
                    {
                        ErrorReceived(this, new ErrorReceivedEventArgs(Transaction.AuthorizationId, "02", Common.GetResponseMessage(Language, "02", _MinimumAmount), this.Transaction.TerminalId));
                        LogHelper.TxnLog.InfoFormat("Method : SendAmount amount is null");
                    }
                    return false;
                }

                // A comma means split shares, as in "300,700,1000"; SendMessage0x91 splits the
                // same string again to choose its frame layout.
                if (!string.IsNullOrEmpty(amount) && amount.Split(',').Length != 1)
                {
                    _AccountType = AccountType.Share;
                }
                else
                {
                    _AccountType = AccountType.Single;
                }
                #endregion

                // Stored before the frame is written because ReceiveMessage0x92 compares the
                // authorized amount with its last element.
                Transaction.ReqAmount = amount;
                SendMessage0x91(amount, authorizationId, printList);
                // Only reached after a successful write; a write exception skips this and leaves
                // State at Msg0x91.
                State = MessageState.Msg0x92;

                LogHelper.TxnLog.InfoFormat("Method : SendAmount . Amount \"{0}\" Sent", amount);
                LogHelper.DebugLog.InfoFormat("Method : SendAmount After Call - amount: \"{0}\" - authorizationId : \"{1}\" - ReqAmount : \"{2}\"", amount, authorizationId, Transaction.ReqAmount);
                return true;
            }
            catch (Exception exp)
            {
                // A null authorizationId, or a write failure rethrown by SendMessage0x91, ends up
                // here.
                LogHelper.ErrorLog.InfoFormat("Error occured in \"SendAmount\" method (catch).  Txn Guid: \"{0}\",{1}message: \"{2}\"", Transaction.TransactionUniqueId, Environment.NewLine, exp.InnerException);
                return false;
            }
        }

        /// <summary>
        /// The last list element must be the total of the others. Because the sum includes that
        /// total, the sum must be twice it. Example: 300, 700, 1000 gives a sum of 2000, and 2 *
        /// 1000 = 2000, which passes. Non-numeric or overflowing values show a message box and
        /// return false.
        /// </summary>
        public bool SendAmount(List<string> amount, string authorizationId, List<PrintItemResult> printList, int timeout)
        {
            // An empty list joins to an empty string, which the string overload reports as code
            // "02"; a single entry skips the sum check.
            string sendAmount = string.Join(",", amount.ToArray());
            if (amount.Count > 1)
            {
                try
                {
                    int sum = 0;
                    // int.Parse throws on non-numeric or out-of-range text, which lands in the
                    // catch below.
                    amount.ForEach(x => sum += int.Parse(x));
                    // Compared with twice the total, so an odd sum, one off, does not pass.
                    if (sum != 2 * int.Parse(amount[amount.Count - 1]))
                    {
                        MessageBox.Show("Sum value is wrong");
                        return false;
                    }
                }
                catch (Exception exp)
                {
                    LogHelper.TxnLog.InfoFormat("Method : SendAmount, amount: \"{0}\" Exception :  \"{1}\"", sendAmount, exp.InnerException);
                    MessageBox.Show("Wrong Values for amounts");
                    return false;
                }
            }

            return SendAmount(sendAmount, authorizationId, printList, timeout);
        }

        /// <summary>
        /// Closes and releases the port and stops the timeout. It needs Port to be set, as IsOpen
        /// is read without a null check. OnTimedEvent calls it too; setting PortName again makes a
        /// fresh port through PreparePort.
        /// </summary>
        public void Dispose()
        {
            if (Port.IsOpen) Port.Close();
            Port.Dispose();
            UnSetTimer();
        }

        private void InitializeClient()
        {
            #region Minimum Amound from Config File

            // A setting of "500" gives 500; a missing or non-numeric value gives 1000. The value
            // is only passed on to Common.GetResponseMessage for the response texts.
            if (
                    ConfigurationManager.AppSettings["MinimumAmount"] != null
                    &&
                    int.TryParse(ConfigurationManager.AppSettings["MinimumAmount"], out _MinimumAmount)
                )
            {

            }
            else
            {
                _MinimumAmount = 1000;
            }
            #endregion

            #region Handle Block
            if (WaitHandle == null)
            {
                WaitHandle = new AutoResetEvent(false);
            }
            #endregion

            #region Timer Initialization
            // Created once and reused by every session; SetTimer, ResetTimer and UnSetTimer only
            // change its interval and whether it runs.
            TimeoutTimer = new Timer();
            TimeoutTimer.Elapsed += new ElapsedEventHandler(OnTimedEvent);
            #endregion

        }

        /// <summary>
        /// Replaces any existing port, closing and disposing it first so the old COM handle is
        /// released before the new SerialPort is built for the same name or another one.
        /// </summary>
        private void PreparePort(string portName)
        {
            if (Port != null)
            {
                if (Port.IsOpen)
                {
                    Port.Close();
                }
                Port.Dispose();
                Port = null;
                GC.Collect();
            }

            #region Serial Port Initialization
            Port = new SerialPort();
            Port.PortName = portName;
            // 19200 baud, no parity and one stop bit, with SerialPort's default of eight data
            // bits.
            Port.BaudRate = 19200;
            // A threshold of one raises DataReceived on the first byte, which is why
            // DataReceivedHandler sleeps before reading, letting the rest of a frame arrive.
            Port.ReceivedBytesThreshold = 1;
            Port.Parity = Parity.None;
            Port.StopBits = StopBits.One;
            Port.ReadTimeout = 3000;
            Port.WriteTimeout = 3000;
            Port.DtrEnable = true;
            Port.RtsEnable = true;
            Port.Disposed += new EventHandler(Port_Disposed);
            // Every inbound byte is handled through this handler, attached once to each new port
            // object.
            Port.DataReceived += new SerialDataReceivedEventHandler(Port_DataReceived);
            #endregion
            LogHelper.DebugLog.InfoFormat("Method : PreparePort After call - Port: \"{0}\" - BaudRate : \"{1}\"", Port.PortName, Port.BaudRate);
        }

        #region Timeout Actions

        /// <summary>
        /// Converts seconds to milliseconds, so 60 gives 60000, and enabling starts the countdown
        /// from now. Zero leaves the timer as it was, running or not.
        /// </summary>
        private void SetTimer(int second)
        {
            if (second == 0)
                return;

            TimeoutTimer.Interval = second * 1000;
            TimeoutTimer.Enabled = true;
        }

        /// <summary>
        /// Stops the countdown but keeps the interval, so a later SetTimer or ResetTimer can start
        /// it again.
        /// </summary>
        private void UnSetTimer()
        {
            if (TimeoutTimer != null)
            {
                TimeoutTimer.Enabled = false;
                TimeoutTimer.Stop();
            }
        }

        /// <summary>
        /// Stop then Start restarts the countdown from the full interval, and it also starts a
        /// timer that was stopped.
        /// </summary>
        private void ResetTimer()
        {
            if (TimeoutTimer != null)
            {
                TimeoutTimer.Stop();
                TimeoutTimer.Start();
            }
        }
        /// <summary>
        /// The tick runs on a thread-pool thread. It closes the port first and then reports code
        /// "68" with a null sender. Transaction is null if no card was swiped, so "0" is sent for
        /// both ids in that case. A tick that runs after UnSetTimer does nothing.
        /// </summary>
        private void OnTimedEvent(Object source, System.Timers.ElapsedEventArgs e)
        {
            // TimeoutSec is checked as well because a later call with zero leaves an earlier
            // interval running.
            if (TimeoutSec == 0 || !TimeoutTimer.Enabled)
                return;

            // Dispose disables the timer, so the next tick returns early and the "68" report goes
            // out once per armed timeout.
            Dispose();
            if (ErrorReceived != null)
            {
                string authorizationId = (Transaction == null ? "0" : Transaction.AuthorizationId);
                string terminalId = (Transaction == null ? "0" : Transaction.TerminalId);
                // Timeout
                ErrorReceived(null, new ErrorReceivedEventArgs(authorizationId, "68", Common.GetResponseMessage(Language, "68", _MinimumAmount),
                        terminalId));
            }
        }

        #endregion

        #region Receive Messages

        /// <summary>
        /// Handles the card-swipe frame expected in state Msg0x89, checked by
        /// Common.ValidateMessage. A PAN of at least 16 characters is acknowledged, State moves to
        /// Msg0x91, a fresh Transaction is built with the constructor's id, and CardSwiped is
        /// raised. Anything else gets NAK and leaves State at Msg0x89, so a repeated swipe frame is
        /// handled the same way.
        /// </summary>
        private void ReceiveMessage0x89(byte[] msg)
        {
            LogHelper.TxnLog.InfoFormat("Message0x89 Received");
            LogHelper.DebugLog.InfoFormat("Method : ReceiveMessage0x89 Before Call - msg: \"{0}\"", msg.hexString());
            bool result = false;
            string pan = string.Empty;
            string terminalId = string.Empty;
            result = Common.ValidateMessage(MessageState.Msg0x89, msg);
            LogHelper.DebugLog.InfoFormat("Method : ReceiveMessage0x89 ValidateMessage: \"{0}\"", result);
            if (result)
            {
                pan = Common.GetPAN(MessageState.Msg0x89, msg);
                terminalId = Common.GetTerminalID(MessageState.Msg0x89, msg);
                LogHelper.DebugLog.InfoFormat("Method : ReceiveMessage0x89 pan size: \"{0}\"", pan.Length);
                if (pan.Length >= 16)
                {
                    // The ACK goes out and Transaction is set before CardSwiped, so a handler that
                    // calls SendAmount at once finds the transaction ready and writes its frame
                    // after the acknowledgement.
                    SendMsg(MessageState.MsgAck);
                    State = MessageState.Msg0x91;
                    // Replaces any earlier Transaction, so ids and amounts from a previous sale
                    // are gone once a new swipe is accepted.
                    Transaction = new TransactionParameters(_authorizationId) { PAN = pan, TerminalId = terminalId };
                    if (CardSwiped != null)
                    {
                        // The log masks the PAN, while the event below carries it in full.
                        LogHelper.TxnLog.InfoFormat("Card Swiped, Txn Guid: \"{0}\",{1}PAN: \"{2}\",{3}AuthorizationId: \"{4}\",{5}TerminalID: \"{6}\".", Transaction.TransactionUniqueId, Environment.NewLine, pan.GetMasked(), Environment.NewLine, Transaction.AuthorizationId, Environment.NewLine, Transaction.TerminalId);
                        CardSwiped(this, new CardSwipedEventArgs(pan, terminalId, string.Empty, this.Transaction.AuthorizationId));
                    }
                }
                else
                {
                    LogHelper.DebugLog.InfoFormat("Method : ReceiveMessage0x89 Card Swiped, PAN is lower than 16 digits.{0} RawMsg: \"{1}\"", Environment.NewLine, msg.hexString());
                    SendMsg(MessageState.MsgNak);
                    return;
                }
            }
            else
            {
                LogHelper.DebugLog.InfoFormat("Method : ReceiveMessage0x89 Card Swiped, Validate Result: false.{0} RawMsg: \"{1}\"", Environment.NewLine, msg.hexString());
                SendMsg(MessageState.MsgNak);
            }
        }

        /// <summary>
        /// Builds and writes the amount frame. Both layouts put 0x02 at byte 0, a BCD length at
        /// bytes 1–2, the type 0x91 at byte 3, fixed bytes at 4–7, the amount or total in BCD at
        /// 8–15, zeros at 16–34 and the six id bytes at 35–40. They end with 0x03 followed by the
        /// LRC, and only the first MessageLenght + 1 bytes of the oversized buffer are sent.
        /// </summary>
        private void SendMessage0x91(string amount, string authorizationId, List<PrintItemResult> printList)
        {
            LogHelper.DebugLog.InfoFormat("Method : SendMessage0x91 Before Call - Txn Guid: \"{0}\",{1}amount: \"{2}\" ,{3}authorizationId : \"{4}\"", Transaction.TransactionUniqueId, Environment.NewLine, amount, Environment.NewLine, authorizationId);
            byte[] SendMessage;
            byte[] ReservedSpace = new byte[8];
            byte[] ReservedSpace2 = new byte[8];
            byte[] ReservedSpace3 = new byte[8];
            byte[] ReservedSpace4 = new byte[8];
            byte[] ReservedSpace5 = new byte[8];
            byte[] ReservedSpace6 = new byte[8];
            byte[] ReservedSpace7 = new byte[8];
            byte[] ReservedSpace8 = new byte[8];
            byte[] ReservedSpace9 = new byte[8];
            byte[] ReservedSpace10 = new byte[8];
            byte[] PosId;
            int MessageLenght = 0;
            // One part picks the short layout; more than one picks the shares layout, which adds
            // ten 8-byte amount blocks.
            string[] _amounts = amount.Split(',');

            #region Print List

            string strPrnList = Common.CreatePrintMessage(printList);

            LogHelper.TxnLog.InfoFormat("Method : SendMessage0x91 : strPrnList. Txn Guid: \"{0}\",{1} PrnList: \"{2}\"", Transaction.TransactionUniqueId, Environment.NewLine, strPrnList);
            if (_amounts.Length == 1)
            {
                // The amount is packed by StringToBCD into 8 bytes, which are copied to offset 8.
                ReservedSpace = Utility.StringToBCD(amount, true, 8);
                ReservedSpace10 = new byte[8];
                // Six bytes are copied from offset 35; SendAmount pads the id to at least six
                // characters, and characters beyond the sixth are not sent.
                PosId = ASCIIEncoding.ASCII.GetBytes(authorizationId);
                SendMessage = new byte[1044];
                byte[] temp = new byte[SendMessage.Length - 2];
                SendMessage[0] = 0x02;
                // CreatePrintMessage's result "0" means no print data and selects the fixed length
                // 39.
                if (strPrnList == "0")
                {
                    byte[] Item_Value_msgLength = Utility.StringToBCD("39", true, 2);
                    Array.Copy(Item_Value_msgLength, 0, SendMessage, 1, 2);
                }
                else
                {
                    // For print data the length field is 39 plus the text length plus 4; 45 print
                    // characters give 88, which is stored in BCD.
                    MessageLenght = 39 + strPrnList.Length + 4;
                    byte[] Item_Value_msgLength = Utility.StringToBCD(MessageLenght.ToString(), true, 2);
                    Array.Copy(Item_Value_msgLength, 0, SendMessage, 1, 2);
                }
                // Bytes 4–7 are the same in every 0x91 frame.
                SendMessage[3] = 0x91;
                SendMessage[4] = 0x00;
                SendMessage[5] = 0x03;
                SendMessage[6] = 0x04;
                SendMessage[7] = 0x02;
                Array.Copy(ReservedSpace, 0, SendMessage, 8, 8);
                Array.Copy(ReservedSpace10, 0, SendMessage, 16, 8);
                Array.Copy(ReservedSpace10, 0, SendMessage, 24, 8);

                Array.Copy(PosId, 0, SendMessage, 35, 6);

                if (strPrnList == "0")
                {
                    // Without a print list a 0x00 marker and 0x03 end the body, so the LRC goes at
                    // index 43 and 44 bytes are sent.
                    SendMessage[41] = 0x00;
                    SendMessage[42] = 0x03;
                    MessageLenght = 43;
                }
                else
                {
                    MessageLenght = 41;
                    // Print block: font byte 0x01, three ASCII length digits, the text in code
                    // page 1256, then 0x00 and 0x03.
                    SendMessage[MessageLenght++] = 0x01; // Font
                    // Code page 1256 is single-byte, so the byte count equals strPrnList.Length
                    // and the copy below takes the whole text.
                    byte[] Item_Value = System.Text.Encoding.GetEncoding(1256).GetBytes(strPrnList);
                    string strLen = strPrnList.Length.ToString();
                    // Zero-pads the decimal length to three digits: 45 gives "045" and 5 gives
                    // "005".
                    string pad = (new StringBuilder(strLen.Length * (3 - strLen.Length)).Insert(0, "0", 3 - strLen.Length)).ToString();

                    strLen = pad + strLen;
                    byte[] Item_Value_msgLength = System.Text.Encoding.ASCII.GetBytes(strLen);

                    Array.Copy(Item_Value_msgLength, 0, SendMessage, MessageLenght, 3);
                    MessageLenght += 3;
                    Array.Copy(Item_Value, 0, SendMessage, MessageLenght, strPrnList.Length);
                    MessageLenght += strPrnList.Length;
                    SendMessage[MessageLenght++] = 0x00; // Secunde
                    SendMessage[MessageLenght++] = 0x03;
                }

                // The LRC input runs from byte 1 to the next-to-last byte of the whole buffer, not
                // just up to MessageLenght; the bytes after the 0x03 are still zero at this point.
                // The LRC is placed directly after the 0x03.
                Array.Copy(SendMessage, 1, temp, 0, SendMessage.Length - 2);
                SendMessage[MessageLenght] = Utility.GetLRC(temp);
            }
            else
            {
                // For "300,700,1000" the last part, the total 1000, goes to bytes 8–15 and the
                // first part, 300, is kept in FirstAmount. With the total removed, parts 1 to 9
                // fill ReservedSpace to ReservedSpace9 (here only 700), and blocks without a part
                // stay zero.
                byte[] FirstAmount = Utility.StringToBCD(_amounts[0], true, 8);
                ReservedSpace10 = Utility.StringToBCD(_amounts[_amounts.Length - 1], true, 8);
                List<string> tempAmounts = new List<string>(_amounts);
                tempAmounts.RemoveAt(_amounts.Length - 1);
                _amounts = tempAmounts.ToArray();

                // At most ten shares are carried, index 0 in FirstAmount and indexes 1–9 here; any
                // further parts are not written to the frame.
                if (_amounts.Length > 1)
                {
                    ReservedSpace = Utility.StringToBCD(_amounts[1], true, 8);
                }
                if (_amounts.Length > 2)
                {
                    ReservedSpace2 = Utility.StringToBCD(_amounts[2], true, 8);
                }
                if (_amounts.Length > 3)
                {
                    ReservedSpace3 = Utility.StringToBCD(_amounts[3], true, 8);
                }
                if (_amounts.Length > 4)
                {
                    ReservedSpace4 = Utility.StringToBCD(_amounts[4], true, 8);
                }
                if (_amounts.Length > 5)
                {
                    ReservedSpace5 = Utility.StringToBCD(_amounts[5], true, 8);
                }
                if (_amounts.Length > 6)
                {
                    ReservedSpace6 = Utility.StringToBCD(_amounts[6], true, 8);
                }
                if (_amounts.Length > 7)
                {
                    ReservedSpace7 = Utility.StringToBCD(_amounts[7], true, 8);
                }
                if (_amounts.Length > 8)
                {
                    ReservedSpace8 = Utility.StringToBCD(_amounts[8], true, 8);
                }
                if (_amounts.Length > 9)
                {
                    ReservedSpace9 = Utility.StringToBCD(_amounts[9], true, 8);
                }

                byte[] EmptySpace = new byte[8];
                PosId = ASCIIEncoding.ASCII.GetBytes(authorizationId);
                // The larger buffer leaves room for the 80 extra bytes of share blocks.
                SendMessage = new byte[1124];
                byte[] temp = new byte[SendMessage.Length - 2];
                SendMessage[0] = 0x02;
                // The length field is worked out as in the single layout and does not count the 80
                // share bytes.
                if (strPrnList == "0")
                {
                    byte[] Item_Value_msgLength = Utility.StringToBCD("39", true, 2);
                    Array.Copy(Item_Value_msgLength, 0, SendMessage, 1, 2);
                }
                else
                {
                    MessageLenght = 39 + strPrnList.Length + 4;
                    byte[] Item_Value_msgLength = Utility.StringToBCD(MessageLenght.ToString(), true, 2);
                    Array.Copy(Item_Value_msgLength, 0, SendMessage, 1, 2);
                }
                SendMessage[3] = 0x91;
                SendMessage[4] = 0x00;
                SendMessage[5] = 0x03;
                SendMessage[6] = 0x04;
                SendMessage[7] = 0x02;
                Array.Copy(ReservedSpace10, 0, SendMessage, 8, 8);
                Array.Copy(EmptySpace, 0, SendMessage, 16, 8);
                Array.Copy(EmptySpace, 0, SendMessage, 24, 8);

                Array.Copy(PosId, 0, SendMessage, 35, 6);

                if (strPrnList == "0")
                {
                    // Unlike the single layout, no 0x03 follows here; the share blocks come first
                    // and the end marker goes after them.
                    SendMessage[41] = 0x00;
                    MessageLenght = 42;
                }
                else
                {
                    MessageLenght = 41;
                    SendMessage[MessageLenght++] = 0x01; // Font
                    byte[] Item_Value = System.Text.Encoding.GetEncoding(1256).GetBytes(strPrnList);
                    string strLen = strPrnList.Length.ToString();
                    string pad = (new StringBuilder(strLen.Length * (3 - strLen.Length)).Insert(0, "0", 3 - strLen.Length)).ToString();

                    strLen = pad + strLen;
                    byte[] Item_Value_msgLength = System.Text.Encoding.ASCII.GetBytes(strLen);

                    Array.Copy(Item_Value_msgLength, 0, SendMessage, MessageLenght, 3);
                    MessageLenght += 3;
                    Array.Copy(Item_Value, 0, SendMessage, MessageLenght, strPrnList.Length);
                    MessageLenght += strPrnList.Length;
                    SendMessage[MessageLenght++] = 0x00; // Secunde
                }

                // Ten 8-byte blocks follow in order (first share, then shares 1–9, zero where
                // absent), so the body always grows by exactly 80 bytes whatever the share count.
                Array.Copy(FirstAmount, 0, SendMessage, MessageLenght, 8);
                MessageLenght += 8;
                Array.Copy(ReservedSpace, 0, SendMessage, MessageLenght, 8);
                MessageLenght += 8;
                Array.Copy(ReservedSpace2, 0, SendMessage, MessageLenght, 8);
                MessageLenght += 8;
                Array.Copy(ReservedSpace3, 0, SendMessage, MessageLenght, 8);
                MessageLenght += 8;
                Array.Copy(ReservedSpace4, 0, SendMessage, MessageLenght, 8);
                MessageLenght += 8;
                Array.Copy(ReservedSpace5, 0, SendMessage, MessageLenght, 8);
                MessageLenght += 8;
                Array.Copy(ReservedSpace6, 0, SendMessage, MessageLenght, 8);
                MessageLenght += 8;
                Array.Copy(ReservedSpace7, 0, SendMessage, MessageLenght, 8);
                MessageLenght += 8;
                Array.Copy(ReservedSpace8, 0, SendMessage, MessageLenght, 8);
                MessageLenght += 8;
                Array.Copy(ReservedSpace9, 0, SendMessage, MessageLenght, 8);
                MessageLenght += 8;

                // Without a print list the shares fill offsets 42–121, 0x03 sits at 122 and the
                // LRC at 123, so 124 bytes are sent.
                SendMessage[MessageLenght++] = 0x03;
                Array.Copy(SendMessage, 1, temp, 0, SendMessage.Length - 2);
                SendMessage[MessageLenght] = Utility.GetLRC(temp);
            }
            #endregion
            try
            {
                // MessageLenght is the LRC's index, so the number of bytes sent is one more than
                // it.
                byte[] forSend = new byte[MessageLenght + 1];
                Array.Copy(SendMessage, 0, forSend, 0, MessageLenght + 1);

                Port.Write(forSend, 0, forSend.Length);
                LogHelper.DebugLog.InfoFormat("Method : SendMessage0x91 After Call - TxtGuid: \"{0}\", {1}AuthId: \"{2}\", {3}message: \"{4}\"", this.Transaction.TransactionUniqueId, Environment.NewLine, this.Transaction.AuthorizationId, Environment.NewLine, SendMessage.hexString());
                LogHelper.TxnLog.InfoFormat("Message0x91 Sent.Txn Guid: \"{0}\",{1}amount: \"{2}\"", this.Transaction.TransactionUniqueId, Environment.NewLine, amount);
            }
            catch (Exception exp)
            {
                LogHelper.ErrorLog.InfoFormat("Method : SendMessage0x91 : Error occured in Writing port. Txn Guid: \"{0}\",{1}message: \"{2}\"", Transaction.TransactionUniqueId, Environment.NewLine, exp.InnerException);
                // Rethrown so that SendAmount's catch returns false and State is not advanced to
                // Msg0x92.
                throw;
            }
        }

        /// <summary>
        /// Handles the result frame expected in state Msg0x92; Transaction and its ReqAmount are
        /// read without a null check. A valid frame with a PAN of at least 16 characters is
        /// acknowledged, its fields are stored and State moves to MsgEOT, but the result is only
        /// reported when the terminal's EOT byte arrives. An invalid frame or a short PAN gets NAK
        /// and leaves State at Msg0x92.
        /// </summary>
        private void ReceiveMessage0x92(byte[] msg)
        {
            LogHelper.DebugLog.InfoFormat("Method : ReceiveMessage0x92 Before Call - msg: \"{0}\"", msg.hexString());
            bool result = false;
            string pan = string.Empty;
            string ResponseCode = string.Empty;
            string CardHolderMsg = string.Empty;
            string authAmount = string.Empty;
            string traceNumber = string.Empty;
            string terminalId = string.Empty;
            string serialId = string.Empty;

            result = Common.ValidateMessage(MessageState.Msg0x92, msg);
            LogHelper.DebugLog.InfoFormat("Method : ReceiveMessage0x92 . ValidateMessage : \"{0}\"", result);

            if (result)
            {
                pan = Common.GetPAN(MessageState.Msg0x92, msg);
                LogHelper.DebugLog.InfoFormat("Method : ReceiveMessage0x92 . pan Size : \"{0}\"", pan.Length);

                traceNumber = Common.GetTraceNumber(msg);
                authAmount = Common.GetAuthAmount(msg);
                terminalId = Common.GetTerminalID(msg);
                serialId = Common.GetSerialId(msg);
                string[] _ReqAmounts = Transaction.ReqAmount.Split(',');

                // The authorized amount is compared as an exact string with the last requested
                // part, which is the total in a shares request. With "300,700,1000", "1000" keeps
                // the terminal's code and "900" turns it into "92". An empty authorized amount
                // skips the check.
                if (!string.IsNullOrEmpty(authAmount))
                {
                    if (string.Equals(authAmount, _ReqAmounts[_ReqAmounts.Length - 1]))
                    {
                        ResponseCode = Common.GetResponseCode(msg);
                    }
                    else
                    {
                        ResponseCode = "92";
                    }
                }
                else
                {
                    ResponseCode = Common.GetResponseCode(msg);
                }


                // The cardholder text follows the final code, so a "92" override changes the
                // message as well.
                CardHolderMsg = Common.GetResponseMessage(Language, ResponseCode, _MinimumAmount);
                if (pan.Length >= 16)
                {
                    SendMsg(MessageState.MsgAck);
                    // MsgEOT marks that a result is stored; the EOT branch in DataReceivedHandler
                    // uses it to pick PosResultReceived over an error.
                    State = MessageState.MsgEOT;
                    Transaction.PaidAmount = authAmount;
                    Transaction.PAN = pan;
                    Transaction.ResponseCode = ResponseCode;
                    Transaction.ResponseDescription = CardHolderMsg;
                    Transaction.TraceNumber = traceNumber;
                    Transaction.SerialId = serialId;
                    Transaction.TerminalId = terminalId;
                    // The "HH" format is the 24-hour clock, so 14:05 stays 14:05.
                    Transaction.TxnDate = Transaction.CreatedDateTime.ToString("yyyy/MM/dd HH:mm:ss");
                    LogHelper.DebugLog.InfoFormat("ReceiveMessage0x92 After Call, Txn Guid: \"{0}\",{1}PAN: \"{2}\",{3}AuthorizationId: \"{4}\"{5}RawData: \"{6}\"", Transaction.TransactionUniqueId, Environment.NewLine, pan.GetMasked(), Environment.NewLine, Transaction.AuthorizationId, Environment.NewLine, msg.hexString());
                    LogHelper.TxnLog.InfoFormat("Message0x92 Received. Txn Guid: \"{0}\",{1}message : \"{2}\",{3}PaidAmount: \"{4}\",{5}PAN: \"{6}\",{7}ResponseCode: \"{8}\",{9}ResponseMsg: \"{10}\",{11}TraceNumber: \"{12}\",{13}SerialId: \"{14}\",{15}TerminalId: \"{16}\"", Transaction.TransactionUniqueId, Environment.NewLine, msg.hexString(), Environment.NewLine, Transaction.PaidAmount, Environment.NewLine, pan.GetMasked(), Environment.NewLine, ResponseCode, Environment.NewLine, CardHolderMsg, Environment.NewLine, Transaction.TraceNumber, Environment.NewLine, Transaction.SerialId, Environment.NewLine, Transaction.TerminalId);
                }
                else
                {
                    SendMsg(MessageState.MsgNak);
                    LogHelper.DebugLog.InfoFormat("Message0x92 MsgNak.  Txn Guid: \"{0}\",{1}pan Size problem : \"{2}\"", Transaction.TransactionUniqueId, Environment.NewLine, pan.Length);
                }
            }
            else
            {
                SendMsg(MessageState.MsgNak);

                LogHelper.DebugLog.InfoFormat("Message0x92 MsgNak.  Txn Guid: \"{0}\",{1}Unvalid Msg problem : \"{2}\"", Transaction.TransactionUniqueId, Environment.NewLine, msg.hexString());
            }
        }

        /// <summary>
        /// Success only when ResponseCode parses as the integer zero: "00" or "0" give true, while
        /// "92", null or non-numeric text give false. The whole Transaction is passed along either
        /// way.
        /// </summary>
        private void RaisePosResultReceivedEvent()
        {
            bool result = false;
            int RC = 0;

            if (int.TryParse(Transaction.ResponseCode, out RC))
                result = (RC == 0);

            if (PosResultReceived != null)
            {
                PosResultReceived(this, new PosResultEventArgs(result, Transaction));
            }
        }
        #endregion

        /// <summary>
        /// Writes one control byte: ACK 0x06, EOT 0x04, NAK 0x15, and 0x00 for any other state. A
        /// write failure is logged and swallowed, so callers go on as though the byte had been
        /// sent.
        /// </summary>
        private void SendMsg(MessageState messageState)
        {
            byte[] msg;
            switch (messageState)
            {
                case MessageState.MsgAck:
                    {
                        msg = new byte[] { 0x06 }; break;
                    }
                case MessageState.MsgEOT:
                    {
                        msg = new byte[] { 0x04 }; break;
                    }
                case MessageState.MsgNak:
                    {
                        msg = new byte[] { 0x15 }; break;
                    }
                default:
                    {
                        msg = new byte[] { 0x00 };
                        break;
                    }
            }

            try
            {
                Port.Write(msg, 0, msg.Length);
                LogHelper.DebugLog.InfoFormat("Method : SendMsg After Call - msg: \"{0}\"", msg.hexString());
            }
            catch (Exception exp)
            {
                LogHelper.ErrorLog.InfoFormat("Method : SendMsg : Error occured.  msg: \"{0}\",{1}, message: \"{2}\"", msg.hexString(), Environment.NewLine, exp.InnerException);
            }
        }

        #region Event Handlers

        private void Port_DataReceived(object sender, SerialDataReceivedEventArgs ex)
        {
            // Runs on the thread SerialPort uses for DataReceived, not on the thread that opened
            // the port.
            DataReceivedHandler();
        }

        /// <summary>
        /// Reads whatever has arrived and routes it: a single byte is treated as a control code,
        /// and a longer chunk goes to the frame handler for the current State. Each call reads once
        /// and handles that read as one unit.
        /// </summary>
        public void DataReceivedHandler()
        {
            int dataLength = 0;
            byte[] data;
            byte[] _dataBuffer = new byte[500];

            Thread.Sleep(300);

            try
            {
                if (Port.IsOpen)
                {
                    #region Read From Port
                    dataLength = Port.Read(_dataBuffer, 0, Port.BytesToRead);
                    if (dataLength == 0)
                    {
                        return;
                    }
                    #endregion
                }
                else
                {
                    // A port that is closed while data events still come in is reported as "96".
                    if (ErrorReceived != null)
                    {
                        ErrorReceived(this, new ErrorReceivedEventArgs(Transaction.AuthorizationId, "96", Common.GetResponseMessage(Language, "96", _MinimumAmount),
                                Transaction.TerminalId));
                        if (Transaction != null)
                        {
                            LogHelper.TxnLog.InfoFormat("Method : DataReceivedHandler(ErrorReceived). TxtGuid: \"{0}\", AuthId: \"{1}\",  ResponseCode: \"{2}\",  ResponseMsg: \"{3}\""
                                                            , Transaction.TransactionUniqueId, Transaction.AuthorizationId, "96", Common.GetResponseMessage(Language, "96", _MinimumAmount));
                        }
                    }
                    return;
                }

                // Any data during a wait for a swipe or a result restarts the countdown, so the
                // timeout measures silence rather than total time.
                if (State == MessageState.Msg0x89 || State == MessageState.Msg0x92)
                {
                    ResetTimer();
                }

                data = new byte[dataLength];
                Array.Copy(_dataBuffer, data, dataLength);
                LogHelper.DebugLog.InfoFormat("Method : DataReceivedHandler.{0}RawMsg: \"{1}\"", Environment.NewLine, data.hexString());
                if (data.Length == 1)
                {
                    switch ((MessageState)data[0])
                    {
                        // NAK, and ACK outside Msg0x92, break out instead of returning, so the
                        // single byte then reaches the state switch below and the current frame
                        // handler.
                        case MessageState.MsgNak:
                            break;
                        case MessageState.MsgAck:
                            // In Msg0x92 an ACK is the terminal accepting the 0x91 frame; nothing
                            // more happens until its result frame arrives.
                            if (State == MessageState.Msg0x92)
                            {
                                if (Transaction != null)
                                {
                                    LogHelper.TxnLog.InfoFormat("Message91 Ack Received. TxtGuid: \"{0}\",{1}AuthId: \"{2}\"", Transaction.TransactionUniqueId, Environment.NewLine, Transaction.AuthorizationId);
                                }

                                return;
                            }
                            break;
                        case MessageState.MsgEOT:
                            // An EOT arriving before a result was stored means the terminal ended
                            // the session early. That is reported as "96" after a receipt-list
                            // rejection, and as "98" otherwise, with "0" for both ids when no
                            // swipe came first. Either way the sale is over, so the timeout stops.
                            UnSetTimer();
                            if (State != MessageState.MsgEOT)
                            {
                                if (ErrorReceived != null)
                                {
                                    if (_additionalDataError)
                                    {
                                        ErrorReceived(this, new ErrorReceivedEventArgs(Transaction.AuthorizationId, "96", Common.GetResponseMessage(Language, "96", Common.MinimumAmount),
                                            Transaction.TerminalId));
                                        _additionalDataError = false;
                                    }
                                    else
                                    {
                                        ErrorReceived(this, new ErrorReceivedEventArgs(Transaction == null ? "0" : Transaction.AuthorizationId, "98", Common.GetResponseMessage(Language, "98", _MinimumAmount),
                                            Transaction == null ? "0" : Transaction.TerminalId));
                                    }
                                    if (Transaction != null)
                                    {
                                        LogHelper.TxnLog.InfoFormat("DataReceived(MessageState.MsgEOT , State: Msg0x91) , Txn Guid: \"{0}\",{1}Response Code: \"{2}\",{3}ResponseMsg: \"{4}\"", Transaction.TransactionUniqueId, Environment.NewLine, "98", Environment.NewLine, Common.GetResponseMessage(Language, "98", _MinimumAmount));
                                    }
                                }
                            }
                            else
                            {
                                // A stored result is reported here, and
                                // RaisePosResultReceivedEvent decides from its code whether it
                                // counts as success.
                                RaisePosResultReceivedEvent();
                            }
                            return;
                        // Any other single byte is dropped.
                        default:
                            return;
                    }
                }

                // Frames arriving in Msg0x91 or MsgEOT fall to the default case and are ignored,
                // such as a second swipe frame while the amount is pending.
                switch (State)
                {
                    case MessageState.Msg0x89:
                        ReceiveMessage0x89(data);
                        break;
                    case MessageState.Msg0x92:
                        ReceiveMessage0x92(data);
                        break;
                    default:
                        break;
                }
            }
            catch (Exception)
            {
                // Exceptions, including those thrown by event handlers called inside the try,
                // become "96" only when a transaction exists; before any swipe they are swallowed
                // without a report.
                if (ErrorReceived != null && Transaction != null)
                {
                    ErrorReceived(this, new ErrorReceivedEventArgs(Transaction.AuthorizationId, "96", Common.GetResponseMessage(Language, "96", _MinimumAmount), Transaction.TerminalId));
                    if (Transaction != null)
                    {
                        LogHelper.TxnLog.InfoFormat("Method : DataReceivedHandler(ErrorReceived). TxtGuid: \"{0}\", AuthId: \"{1}\",  ResponseCode: \"{2}\",  ResponseMsg: \"{3}\""
                                                            , Transaction.TransactionUniqueId, Transaction.AuthorizationId, "96", Common.GetResponseMessage(Language, "96", _MinimumAmount));
                    }
                }
            }
        }

        /// <summary>
        /// Attached in PreparePort to every port it creates; the handler does nothing.
        /// </summary>
        private void Port_Disposed(object sender, EventArgs e)
        {
        }

        #endregion


        #endregion

    }
}
