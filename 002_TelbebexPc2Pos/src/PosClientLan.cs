/*
 * Runs the PC side of a card-payment exchange with a POS terminal over TCP. A static listener
 * bound to a local address accepts the terminal's connection, and asynchronous accept, read and
 * send callbacks drive a state machine held in State. The expected order is a 0x89 swipe frame,
 * answered with ACK and a CardSwiped event. The caller's SendAmount then builds and sends a 0x91
 * amount frame, a 0x92 result frame is ACKed and stored in Transaction, and a final EOT raises
 * PosResultReceived, or ErrorReceived with a code when the exchange did not complete. A timer
 * reports code "68" and closes the listener and connection when no frame arrives in time. Token
 * overloads keep one StateObject per token in the static clients map, while tokenless overloads
 * use the single _stateObject that the last accept filled.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Timers;
using Infrastructure;
using Telbebex.Pc2Pos.Infrastructure;
using LogHelper = Infrastructure.LogHelper;
using Utility = Infrastructure.Utility;
using Timer = System.Timers.Timer;

namespace Telbebex.Pc2Pos
{
    /// <summary>
    /// Instances share the static listener, clients and _accountType, so closing or rebinding the
    /// listener in one instance affects every other instance's pending accept. State, Transaction,
    /// the timer and _continueWaiting belong to each instance, and every callback checks
    /// _continueWaiting first.
    /// </summary>
    public class PosClientLan : Infrastructure.IPCPOS
    {
        // allDone signal.
        private readonly ManualResetEvent allDone = new ManualResetEvent(false);

        /// <summary>
        /// Address and port of the last bind, rebuilt by StartListening from ServerIpAddress and
        /// ListenPort each time it creates a new listener.
        /// </summary>
        private IPEndPoint localEndPoint;

        /// <summary>
        /// Connection used by the tokenless overloads. AcceptCallback overwrites it on every
        /// accept: with a fresh object when there is no token, with the clients entry for the
        /// token, or with null when that token is not registered.
        /// </summary>
        private StateObject _stateObject;

        /// <summary>
        /// One listening socket for the whole process, because it is static; StartListening creates
        /// it, and CloseSocket closes it and sets it back to null.
        /// </summary>
        private static Socket listener;
        /// <summary>
        /// Created by an accepted 0x89 swipe and filled in by the 0x92 result. It stays null until
        /// the first swipe, and SendAmount dereferences it, so amounts can only be sent after
        /// CardSwiped.
        /// </summary>
        private TransactionParameters _Transaction;
        /// <summary>
        /// Set when the tokenless SendAmount rejects the print list and answers NAK; a later
        /// unexpected EOT then reports "96" instead of "98" and clears the flag.
        /// </summary>
        private bool _additionalDataError;
        /// <summary>
        /// Constructor argument, copied into each new Transaction when a swipe is accepted.
        /// </summary>
        private string _authorizationId;
        /// <summary>
        /// Set by SendAmountValidation: Share when the amount contains commas, else Single. Because
        /// it is static, the last validation in any instance decides its value.
        /// </summary>
        private static AccountType _accountType;

        /// <summary>
        /// Which frame the read path expects next: Msg0x89 for the swipe, Msg0x91 while waiting for
        /// the caller's amount (incoming frames ignored), Msg0x92 for the result, and MsgEOT once a
        /// result has been accepted.
        /// </summary>
        private MessageState State { get; set; }

        private TransactionParameters Transaction
        {
            get { return _Transaction; }
            set { _Transaction = value; }
        }

        /// <summary>
        /// Must equal the text form of one of this host's addresses, as the constructor checks;
        /// StartListening compares it with the listener's bound address.
        /// </summary>
        public string ServerIpAddress { get; set; }
        public int ListenPort { get; set; }
        public ClientLanguage Language { get; set; }

        /// <summary>
        /// Created only when the constructor accepts its arguments. A System.Timers.Timer raises
        /// Elapsed on a thread-pool thread, so OnTimedEventLan can run alongside the socket
        /// callbacks.
        /// </summary>
        private Timer TimeoutTimer { get; set; }

        /// <summary>
        /// Last timeout in seconds passed to WaitForPos or SendAmount; zero means no timeout is
        /// reported.
        /// </summary>
        private int TimeoutSec { get; set; }

        /// <summary>
        /// Gate checked in ContinueListening and at the top of AcceptCallback, ReadCallback and
        /// ReceiveMessage0x92. CloseSocket and an EOT clear it, and WaitForPos sets it again.
        /// </summary>
        private bool _continueWaiting = true;

        private readonly string _ConfigPathValue = string.Concat(Common.LogPath, "PosClientLan.txt");

        /// <summary>
        /// Binds the listener right away. A rejected argument returns early without setting
        /// ListenPort, ServerIpAddress or TimeoutTimer, which leaves ListenPort at 0, so both
        /// WaitForPos overloads refuse to start.
        /// </summary>
        public PosClientLan(int port, string IP, string auth)
        {
            // A port with fewer than four digits is rejected, so 999 fails and 1000 passes. A
            // negative port fails on the first test even when its text, such as "-100", is four
            // characters long.
            if (port < 0 || port.ToString().Length < 4 || string.IsNullOrEmpty(IP))
            {
                return;
            }

            var isIPValid = false;
            //Get the Real/Actual IP Address
            var host = Dns.Resolve(Dns.GetHostName());
            // The IP must match the string form of an address that the local host name resolves
            // to. A match anywhere in the list is enough, and the loop does not stop at the first
            // match.
            foreach (var ip in host.AddressList)
            {
                if (ip.ToString() == IP)
                {
                    isIPValid = true; // "Valid IP Address";
                }
            }
            if (isIPValid == false)
            {
                LogHelper.ErrorLog.InfoFormat("Method : PosClientLan . Error occured. message: \"{0}\"", "IP is wrong.");
                return;
            }
            // Assigned only after validation; this is what lets WaitForPos detect a rejected
            // constructor through ListenPort being 0.
            ListenPort = port;
            ServerIpAddress = IP;
            _authorizationId = auth;
            TimeoutTimer = new Timer();
            // Subscribed once here; SetTimer, ResetTimer and UnSetTimer only change the interval
            // and running state of this one timer.
            TimeoutTimer.Elapsed += OnTimedEventLan;
            // The return value is ignored. If the bind fails, the listener stays null and the next
            // WaitForPos tries to bind again.
            StartListening();
        }

        /// <summary>
        /// Registers a fresh StateObject for the token, replacing any earlier one, so the next
        /// accepted connection for this token attaches to it. Returns true once an accept has been
        /// started, not when a terminal connects; the swipe arrives later through CardSwiped.
        /// </summary>
        public bool WaitForPos(string token, int timeout)
        {
            var state = new StateObject();
            // clients is static and shared with AcceptCallback and Dispose(token), hence the lock
            // around the replace-and-add.
            lock (clients)
            {
                if (clients.ContainsKey(token))
                {
                    clients.Remove(token);
                }
                state.Token = token;
                clients.Add(state.Token, state);
            }

            LogHelper.TxnLog.InfoFormat("Method : WaitForPos called.token:{0} , timeout:{1} , Clients : {2}", token, timeout, clients.Count);
            TimeoutSec = timeout;

            // These are left at 0 or null when the constructor rejected its arguments.
            if (ListenPort == 0 || string.IsNullOrEmpty(ServerIpAddress))
            {
                LogHelper.ErrorLog.InfoFormat("Method : WaitForPos . Error occured.token: \"{0}\" message: \"{1}\"", token, "There is no Port specified.");
                return false;
            }
            // Started before the listener, so the timeout covers the wait for the terminal to
            // connect as well as for the swipe. A timeout of 0 leaves the timer as it was.
            SetTimer(timeout);
            try
            {
                // Expect a card-swipe frame first. The listener is (re)bound, and _continueWaiting
                // is reset, because an earlier EOT, timeout or CloseSocket may have closed the one
                // and cleared the other, and while it is false the callbacks exit without doing
                // anything.
                State = MessageState.Msg0x89;
                StartListening();
                _continueWaiting = true;
                // A failed bind in StartListening leaves no listener, and ContinueListening then
                // returns false.
                return ContinueListening(token);
            }
            catch (Exception e)
            {
                LogHelper.ErrorLog.InfoFormat("Method : WaitForPos Error occured.token: \"{0}\"", token);
                return false;
            }
        }

        /// <summary>
        /// Per-token connections, static so every instance sees the same map. WaitForPos(token)
        /// adds entries, Dispose(token) removes them, and AcceptCallback and GetCurrentStateObject
        /// look them up.
        /// </summary>
        private static Dictionary<string, StateObject> clients = new Dictionary<string, StateObject>();

        /// <summary>
        /// Joins the list into one comma-separated string and checks that the last entry equals the
        /// sum of the others before any frame is built. The token's StateObject must exist and hold
        /// a socket, because IsConnected reads its WorkSocket directly.
        /// </summary>
        public bool SendAmount(string token, List<string> amount, string authorizationId, List<PrintItemResult> printList, int timeout)
        {
            var currentStateObject = GetCurrentStateObject(token);
            if (!IsConnected(currentStateObject))
            {
                LogHelper.ErrorLog.InfoFormat("SendAmount. Destination socket is not connected token : {0}", currentStateObject.Token);
                return false;
            }

            string amn;
            if (!SendAmountInitialization(amount, out amn))
            {
                LogHelper.ErrorLog.InfoFormat("SendAmount Initialization Failed. Wrong amount. token : {0}, authorizationId :{1}", currentStateObject.Token, authorizationId);
                return false;
            }
            // Hands over to the string overload, which, unlike the tokenless one, does not check
            // the print list limits.
            return SendAmount(token, amn, authorizationId, printList, timeout);
        }

        /// <summary>
        /// Restarts the timer with the new timeout and sends the 0x91 frame on this token's
        /// connection. It then switches State to Msg0x92, so the terminal's reply is parsed as a
        /// result. Needs a Transaction from an earlier swipe, and returns false for an empty amount
        /// or when building or sending throws.
        /// </summary>
        public bool SendAmount(string token, string amount, string authorizationId, List<PrintItemResult> printList, int timeout)
        {
            LogHelper.DebugLog.InfoFormat("Method : SendAmount Before Call -  Txn Guid: \"{0}\",{1}amount: \"{2}\",{3}authorizationId : \"{4}\",{5}timeout : \"{6}\",{7}token : \"{8}\"",
                Transaction.TransactionUniqueId, Environment.NewLine, amount, Environment.NewLine, authorizationId, Environment.NewLine, timeout, Environment.NewLine, token);
            TimeoutSec = timeout;
            SetTimer(timeout);

            try
            {
                if (!SendAmountValidation(amount, ref authorizationId))
                {
                    return false;
                }

                SendMessage0x91(token, amount, authorizationId, printList);
                // Set after the send call returns. The terminal's ACK and its result arrive on
                // later reads, which are dispatched by this value.
                State = MessageState.Msg0x92;

                LogHelper.DebugLog.InfoFormat("Method : SendAmount After Call - amount: \"{0}\" - authorizationId : \"{1}\" - ReqAmount : \"{2}\"", amount, authorizationId, Transaction.ReqAmount);

                return true;
            }
            catch (Exception e)
            {
                LogHelper.ErrorLog.InfoFormat("Error occured in \"SendAmount\" method (catch).  Txn Guid: \"{0}\",{1}message: \"{2}\",{3}authorizationId: \"{4}\",{5}message: \"{6}\",{7}amount: \"{8}\"",
                    Transaction.TransactionUniqueId, Environment.NewLine, e.Message, Environment.NewLine, authorizationId, Environment.NewLine, token, Environment.NewLine, amount);
                return false;
            }
        }

        /// <summary>
        /// Closes and forgets only this token's connection; the shared listener and the timer keep
        /// running. When there is no entry or no socket, or the peer has already gone, it returns
        /// early and the entry stays in clients.
        /// </summary>
        public void Dispose(string token)
        {
            var currentStateObject = GetCurrentStateObject(token);
            if (currentStateObject == null)
            {
                return;
            }
            if (currentStateObject.WorkSocket == null)
            {
                return;
            }
            if (!IsConnected(currentStateObject))
            {
                LogHelper.ErrorLog.InfoFormat("Dispose. Destination socket is not connected token : {0}", currentStateObject.Token);
                return;
            }
            currentStateObject.WorkSocket.Close();
            currentStateObject.WorkSocket = null;
            lock (clients)
            {
                clients.Remove(token);
            }
        }

        /// <summary>
        /// Tokenless variant. Unlike the token overload, it throws when no port or address is
        /// configured, and the accepted connection is stored only in _stateObject.
        /// </summary>
        public bool WaitForPos(int timeout)
        {
            LogHelper.TxnLog.InfoFormat("Method : WaitForPos called.timeout:{0}", timeout);
            TimeoutSec = timeout;

            if (ListenPort == 0 || string.IsNullOrEmpty(ServerIpAddress))
            {
                LogHelper.ErrorLog.InfoFormat("Method : WaitForPos . Error occured. message: \"{0}\"", "There is no Port specified.");
                throw new Exception(string.Format("There is no ListenPort/ServerIPAddress specified."));
            }
            SetTimer(timeout);
            try
            {
                State = MessageState.Msg0x89;
                _continueWaiting = true;
                StartListening();
                // Passing null makes AcceptCallback create a fresh StateObject instead of looking
                // one up in clients.
                return ContinueListening(null);
            }
            catch (Exception e)
            {
                LogHelper.ErrorLog.InfoFormat("Method : WaitForPos Error occured.");
                return false;
            }
        }

        /// <summary>
        /// Same flow as the token overload, but on _stateObject. An amount list that fails the sum
        /// check returns false without a log line here.
        /// </summary>
        public bool SendAmount(List<string> amount, string authorizationId, List<PrintItemResult> printList, int timeout)
        {
            if (!IsConnected(_stateObject))
            {
                LogHelper.ErrorLog.InfoFormat("SendAmount. Destination socket is not connected authorizationId : {0}", authorizationId);
                return false;
            }
            string amn;
            if (!SendAmountInitialization(amount, out amn))
            {
                return false;
            }
            return SendAmount(amn, authorizationId, printList, timeout);
        }

        /// <summary>
        /// Checks the print list before anything is sent: at most 9 entries, each Item and Value at
        /// most 25 characters, and at most 350 characters of Item and Value in total. Any breach
        /// sends NAK on _stateObject, sets _additionalDataError and returns false without touching
        /// the timer or State.
        /// </summary>
        public bool SendAmount(string amount, string authorizationId, List<PrintItemResult> printList, int timeout)
        {
            LogHelper.DebugLog.InfoFormat("Method : SendAmount Before Call -  Txn Guid: \"{0}\",{1}amount: \"{2}\",{3}authorizationId : \"{4}\",{5}timeout : \"{6}\"",
                Transaction.TransactionUniqueId, Environment.NewLine, amount, Environment.NewLine, authorizationId, Environment.NewLine, timeout);
            // Count > 9 rejects a tenth entry, so 9 is the largest list allowed.
            if (printList.Count > 9)
            {
                LogHelper.ErrorLog.InfoFormat("SendAmount printList Error.  Txn Guid: {0} . PrintList has more than 10 Item/Value: {1}", Transaction.TransactionUniqueId, printList.Count);
                SendMsg("", MessageState.MsgNak);
                _additionalDataError = true;
                return false;
            }

            var sumOfPrintString = 0;
            foreach (var pr in printList)
            {
                if (pr.Item.Length > 25 || pr.Value.Length > 25)
                {
                    LogHelper.ErrorLog.InfoFormat("SendAmount printList Error.  Txn Guid: {0} . Item/Value has more than 15 character.Item: {1} -- Value: {2} ", Transaction.TransactionUniqueId, pr.Item, pr.Value);
                    SendMsg("", MessageState.MsgNak);
                    _additionalDataError = true;
                    return false;
                }
                // Running character total. Nine entries of 25 + 25 would give 450, so the 350
                // limit can trip before any per-entry limit does; the test after each addition
                // stops at the first entry that crosses 350.
                sumOfPrintString += pr.Item.Length + pr.Value.Length;
                if (sumOfPrintString > 350)
                {
                    LogHelper.ErrorLog.InfoFormat("SendAmount printList Error.  Txn Guid: {0} . PrintList Length More than 350: {1}", Transaction.TransactionUniqueId, printList.ToString().Length);
                    SendMsg("", MessageState.MsgNak);
                    _additionalDataError = true;
                    return false;
                }
            }

            // Reached only once the list passes, so a rejected list leaves any earlier timeout
            // running.
            TimeoutSec = timeout;
            SetTimer(timeout);

            try
            {
                if (!SendAmountValidation(amount, ref authorizationId))
                {
                    return false;
                }

                // A null token makes GetCurrentStateObject pick _stateObject.
                SendMessage0x91(null, amount, authorizationId, printList);
                State = MessageState.Msg0x92;

                LogHelper.TxnLog.InfoFormat("Method : SendAmount . Amount \"{0}\" Sent", amount);
                LogHelper.DebugLog.InfoFormat("Method : SendAmount After Call - amount: \"{0}\" - authorizationId : \"{1}\" - ReqAmount : \"{2}\"", amount, authorizationId, Transaction.ReqAmount);

                return true;
            }
            catch (Exception e)
            {
                LogHelper.ErrorLog.InfoFormat("Error occured in \"SendAmount\" method (catch).  Txn Guid: \"{0}\",{1}message: \"{2}\"",
                    Transaction.TransactionUniqueId, Environment.NewLine, e.InnerException);
                return false;
            }
        }

        /// <summary>
        /// Closes the static listener, which affects every instance, clears _continueWaiting, so
        /// this client's pending accept and read callbacks return without work, and stops the
        /// timeout. Another client's pending accept then ends in an error and starts no new one.
        /// </summary>
        public void Dispose()
        {
            // CloseSocket runs first, so _continueWaiting is already false when closing the
            // connection below completes any pending receive, and ReadCallback returns at once.
            CloseSocket();
            UnSetTimer();

            // _stateObject can be null when the last accept found no registered token.
            if (_stateObject != null)
            {
                if (_stateObject.WorkSocket != null)
                {
                    _stateObject.WorkSocket.Close();
                    _stateObject.WorkSocket = null;
                }
            }
        }

        /// <summary>
        /// Handles a frame read while State is Msg0x89. A valid frame with a PAN of at least 16
        /// characters is ACKed, opens a new Transaction for that PAN and terminal, and raises
        /// CardSwiped. A shorter PAN or an invalid frame gets NAK and State stays Msg0x89, so the
        /// next frame is again treated as a swipe.
        /// </summary>
        private void ReceiveMessage0x89(string token, byte[] msg)
        {
            LogHelper.TxnLog.InfoFormat("Message0x89 Received");
            LogHelper.DebugLog.InfoFormat("Method : ReceiveMessage0x89 Before Call - msg: \"{0}\"", Utility.hexString(msg));

            var validateResult = false;
            var pan = string.Empty;
            var terminalId = string.Empty;

            validateResult = Common.ValidateMessage(MessageState.Msg0x89, msg);
            LogHelper.DebugLog.InfoFormat("Method : ReceiveMessage0x89 ValidateMessage: \"{0}\"", validateResult);

            if (validateResult)
            {
                pan = Common.GetPAN(MessageState.Msg0x89, msg);
                terminalId = Common.GetTerminalID(MessageState.Msg0x89, msg);
                LogHelper.DebugLog.InfoFormat("Method : ReceiveMessage0x89 pan size: \"{0}\"", pan.Length);
                if (pan.Length >= 16)
                {
                    // Card Swiped!
                    SendMsg(token, MessageState.MsgAck);
                    // State and Transaction are set before the event is raised, so a handler that
                    // calls SendAmount from inside CardSwiped finds a Transaction, and its switch
                    // to Msg0x92 is not overwritten afterwards.
                    State = MessageState.Msg0x91;
                    // A new Transaction replaces any earlier one, so a second swipe discards the
                    // first swipe's data.
                    Transaction = new TransactionParameters(_authorizationId) { PAN = pan, TerminalId = terminalId };
                    if (cardSwiped != null)
                    {
                        LogHelper.TxnLog.InfoFormat("Card Swiped, Txn Guid: \"{0}\",{1}PAN: \"{2}\",{3}AuthorizationId: \"{4}\",{5}TerminalID: \"{6}\".",
                            Transaction.TransactionUniqueId, Environment.NewLine, Utility.GetMasked(pan), Environment.NewLine, Transaction.AuthorizationId, Environment.NewLine, Transaction.TerminalId);
                        cardSwiped(this, new CardSwipedEventArgs(pan, terminalId, string.Empty, Transaction.AuthorizationId));
                    }
                    else
                    {
                        LogHelper.DebugLog.InfoFormat("Method : ReceiveMessage0x89 CardSwiped == null");
                    }
                }
                else
                {
                    LogHelper.TxnLog.InfoFormat("Method : ReceiveMessage0x89 Card Swiped, PAN is lower than 16 digits.{0} RawMsg: \"{1}\"", Environment.NewLine, Utility.hexString(msg));
                    SendMsg(token, MessageState.MsgNak);
                    // invalid PAN
                }
            }
            else
            {
                LogHelper.TxnLog.InfoFormat("Method : ReceiveMessage0x89 Card Swiped, Validate Result: false.{0} RawMsg: \"{1}\"", Environment.NewLine, Utility.hexString(msg));
                SendMsg(token, MessageState.MsgNak);
                // invalid message
            }
        }

        /// <summary>
        /// Builds the 0x91 amount frame in a zero-filled buffer and sends only its used part. An
        /// amount without commas uses the single layout; a comma-separated one uses the share
        /// layout, where the last entry is the total and the others are shares. pointingLen tracks
        /// the next free byte and ends on the LRC position, which fixes how many bytes go out.
        /// </summary>
        private void SendMessage0x91(string token, string amount, string authorizationId, List<PrintItemResult> printList)
        {
            LogHelper.TxnLog.InfoFormat("Method : SendMessage0x91 Before Call - Txn Guid: \"{0}\",{1}amount: \"{2}\" ,{3}authorizationId : \"{4}\",{5}Token : \"{6}\"",
                Transaction.TransactionUniqueId, Environment.NewLine, amount, Environment.NewLine, authorizationId, Environment.NewLine, token);
            byte[] msg;
            byte[] lrcBytes;
            byte[] amountTotalBcd;
            var amount1Bcd = new byte[8];
            var amount2Bcd = new byte[8];
            var amount3Bcd = new byte[8];
            var amount4Bcd = new byte[8];
            var amount5Bcd = new byte[8];
            var amount6Bcd = new byte[8];
            var amount7Bcd = new byte[8];
            var amount8Bcd = new byte[8];
            var amount9Bcd = new byte[8];
            var lastAmountBcd = new byte[8];
            byte[] authorizationIdShare;

            var pointingLen = 0;

            var splitAmount = amount.Split(new[] { ',' });
            // A print message of "0" means no receipt block in both layouts.
            var strPrnList = Common.CreatePrintMessage(printList);
            LogHelper.TxnLog.InfoFormat("Method : SendMessage0x91 : strPrnList. Txn Guid: \"{0}\",{1} PrnList: \"{2}\"", Transaction.TransactionUniqueId, Environment.NewLine, strPrnList);
            if (splitAmount.Length == 1)
            {
                // The whole amount as 8 BCD bytes from Utility.StringToBCD.
                amountTotalBcd = Utility.StringToBCD(amount, true, 8);
                var amount7BcdSingle = new byte[8];
                var amount8BcdSingle = new byte[8];
                var authorizationIdSingle = Encoding.ASCII.GetBytes(authorizationId);
                msg = new byte[1044];
                lrcBytes = new byte[msg.Length - 2];

                #region <<Normal Convention>>

                // 0x02 starts the frame.
                msg[0] = 0x02;

                if (strPrnList == "0")
                {
                    // With no receipt block the 2-byte BCD length field holds the fixed value 39.
                    var packetLength = Utility.StringToBCD("39", true, 2);
                    Array.Copy(packetLength, 0, msg, 1, 2);
                }
                else
                {
                    // The length field grows by the receipt text plus 4; for a 20-character
                    // receipt it is 39 + 20 + 4 = 63, written as 2 BCD bytes.
                    pointingLen = 39 + strPrnList.Length + 4;
                    var packetLength = Utility.StringToBCD(pointingLen.ToString(), true, 2);
                    Array.Copy(packetLength, 0, msg, 1, 2);
                }

                // Bytes 3 and 4 carry the message type 0x91, 0x00, and bytes 5 to 7 hold the same
                // fixed constants in both layouts.
                msg[3] = 0x91;
                msg[4] = 0x00;

                msg[5] = 0x03;
                msg[6] = 0x04;
                msg[7] = 0x02;

                // Amount at bytes 8 to 15, followed by two all-zero 8-byte blocks at 16 and 24;
                // bytes 32 to 34 stay zero.
                Array.Copy(amountTotalBcd, 0, msg, 8, 8);
                Array.Copy(amount7BcdSingle, 0, msg, 16, 8);
                Array.Copy(amount8BcdSingle, 0, msg, 24, 8);

                // Six ASCII bytes of the authorization id at 35 to 40. SendAmountValidation padded
                // it to at least six characters, and any character after the sixth is not copied.
                Array.Copy(authorizationIdSingle, 0, msg, 35, 6);

                // No receipt: flag byte 41 is 0x00, ETX 0x03 sits at 42 and the LRC at 43, so 44
                // bytes are sent.
                if (strPrnList == "0")
                {
                    msg[41] = 0x00;
                    msg[42] = 0x03;
                    pointingLen = 43;
                }
                else
                {
                    // Receipt: flag 0x01 at 41, then the length as three ASCII digits at 42 to 44,
                    // then the text from 45.
                    pointingLen = 41;
                    msg[pointingLen++] = 0x01;

                    // Code page 1256 text; the copy below takes strPrnList.Length bytes of it.
                    var bytePrintList = Encoding.GetEncoding(1256).GetBytes(strPrnList);

                    var lengthPrint = strPrnList.Length;
                    var strLengthPrint = lengthPrint.ToString();
                    // Left-pads the length with zeros to three digits: 7 becomes "007", 20 becomes
                    // "020", and 123 stays "123".
                    var strLengthPrintExtra = (new StringBuilder(strLengthPrint.Length * (3 - strLengthPrint.Length)).Insert(0, "0", 3 - strLengthPrint.Length)).ToString();
                    strLengthPrint = strLengthPrintExtra + strLengthPrint;
                    var bytePrintLength = Encoding.ASCII.GetBytes(strLengthPrint);
                    Array.Copy(bytePrintLength, 0, msg, pointingLen, 3);
                    pointingLen = pointingLen + 3;

                    // For 20 characters the text fills 45 to 64, 0x00 goes at 65 and ETX at 66,
                    // and pointingLen ends at 67, where the LRC goes, so 68 bytes are sent.
                    Array.Copy(bytePrintList, 0, msg, pointingLen, strPrnList.Length);
                    pointingLen = pointingLen + strPrnList.Length;

                    msg[pointingLen++] = 0x00;
                    msg[pointingLen++] = 0x03;

                }

                // The LRC covers every byte after STX up to the 0x03 (the rest of the buffer is
                // zero) and is stored just past it, as in the split layout.
                Array.Copy(msg, 1, lrcBytes, 0, msg.Length - 2);
                msg[pointingLen] = Utility.GetLRC(lrcBytes);
                LogHelper.ErrorLog.InfoFormat("8888");
                #endregion
            }
            else
            {
                // Share layout: the first entry goes into amountTotalBcd and the last into
                // lastAmountBcd. The last entry is then removed, so the remaining list holds only
                // the shares.
                amountTotalBcd = Utility.StringToBCD(splitAmount[0], true, 8);
                lastAmountBcd = Utility.StringToBCD(splitAmount[splitAmount.Length - 1], true, 8);
                var amountList = new List<string>(splitAmount);
                amountList.RemoveAt(splitAmount.Length - 1);
                splitAmount = amountList.ToArray();

                // splitAmount now holds just the shares. Index 0 is already in amountTotalBcd,
                // indexes 1 to 9 fill amount1Bcd to amount9Bcd, missing shares stay eight zero
                // bytes, and shares past index 9 are not encoded.
                if (splitAmount.Length > 1)
                {
                    amount1Bcd = Utility.StringToBCD(splitAmount[1], true, 8);
                }
                if (splitAmount.Length > 2)
                {
                    amount2Bcd = Utility.StringToBCD(splitAmount[2], true, 8);
                }
                if (splitAmount.Length > 3)
                {
                    amount3Bcd = Utility.StringToBCD(splitAmount[3], true, 8);
                }
                if (splitAmount.Length > 4)
                {
                    amount4Bcd = Utility.StringToBCD(splitAmount[4], true, 8);
                }
                if (splitAmount.Length > 5)
                {
                    amount5Bcd = Utility.StringToBCD(splitAmount[5], true, 8);
                }
                if (splitAmount.Length > 6)
                {
                    amount6Bcd = Utility.StringToBCD(splitAmount[6], true, 8);
                }
                if (splitAmount.Length > 7)
                {
                    amount7Bcd = Utility.StringToBCD(splitAmount[7], true, 8);
                }
                if (splitAmount.Length > 8)
                {
                    amount8Bcd = Utility.StringToBCD(splitAmount[8], true, 8);
                }
                if (splitAmount.Length > 9)
                {
                    amount9Bcd = Utility.StringToBCD(splitAmount[9], true, 8);
                }

                var amount7BcdShare = new byte[8];
                var amount8BcdShare = new byte[8];
                authorizationIdShare = Encoding.ASCII.GetBytes(authorizationId);
                // 1124 bytes, as in PosClient: room for the receipt block (up to 350 characters
                // of items and values) ahead of the 10 amount blocks of 8 bytes, ETX and LRC.
                msg = new byte[1124];
                lrcBytes = new byte[msg.Length - 2];

                #region <<Normal Convention>>

                msg[0] = 0x02;
                if (strPrnList == "0")
                {
                    var packetLength = Utility.StringToBCD("39", true, 2);
                    Array.Copy(packetLength, 0, msg, 1, 2);
                }
                else
                {
                    pointingLen = 39 + strPrnList.Length + 4;
                    var packetLength = Utility.StringToBCD(pointingLen.ToString(), true, 2);
                    Array.Copy(packetLength, 0, msg, 1, 2);
                }

                msg[3] = 0x91;
                msg[4] = 0x00;

                msg[5] = 0x03;
                msg[6] = 0x04;
                msg[7] = 0x02;

                // In this layout bytes 8 to 15 carry the last entry, which the list overloads
                // check is the sum of the shares.
                Array.Copy(lastAmountBcd, 0, msg, 8, 8);
                Array.Copy(amount7BcdShare, 0, msg, 16, 8);
                Array.Copy(amount8BcdShare, 0, msg, 24, 8);

                Array.Copy(authorizationIdShare, 0, msg, 35, 6);

                // No receipt: flag 0x00 at 41, and the amount blocks start at 42. Unlike the
                // single layout, no ETX comes before the amounts.
                if (strPrnList == "0")
                {
                    msg[41] = 0x00;
                    pointingLen = 42;
                }
                else
                {
                    // Receipt: the same flag, three-digit length and text as in the single layout,
                    // then one 0x00 byte and the amount blocks, with no ETX between them.
                    msg[41] = 0x01;

                    var bytePrintList = Encoding.GetEncoding(1256).GetBytes(strPrnList);

                    var lengthPrint = strPrnList.Length;
                    var strLengthPrint = lengthPrint.ToString();
                    var strLengthPrintExtra = (new StringBuilder(strLengthPrint.Length * (3 - strLengthPrint.Length)).Insert(0, "0", 3 - strLengthPrint.Length)).ToString();
                    strLengthPrint = strLengthPrintExtra + strLengthPrint;
                    var bytePrintLength = Encoding.ASCII.GetBytes(strLengthPrint);
                    Array.Copy(bytePrintLength, 0, msg, 42, 3);
                    Array.Copy(bytePrintList, 0, msg, 45, strPrnList.Length);
                    pointingLen = 45 + strPrnList.Length;
                    msg[pointingLen++] = 0x00;
                }

                // Ten 8-byte blocks: the first share, then amount1Bcd to amount9Bcd. For
                // "300,200,500" without a receipt: 300 at 42, 200 at 50, eight zero blocks, ETX at
                // 122 and LRC at 123, so 124 bytes are sent; the header at 8 holds 500.
                Array.Copy(amountTotalBcd, 0, msg, pointingLen, 8);
                pointingLen = pointingLen + 8;
                Array.Copy(amount1Bcd, 0, msg, pointingLen, 8);
                pointingLen = pointingLen + 8;
                Array.Copy(amount2Bcd, 0, msg, pointingLen, 8);
                pointingLen = pointingLen + 8;
                Array.Copy(amount3Bcd, 0, msg, pointingLen, 8);
                pointingLen = pointingLen + 8;
                Array.Copy(amount4Bcd, 0, msg, pointingLen, 8);
                pointingLen = pointingLen + 8;
                Array.Copy(amount5Bcd, 0, msg, pointingLen, 8);
                pointingLen = pointingLen + 8;
                Array.Copy(amount6Bcd, 0, msg, pointingLen, 8);
                pointingLen = pointingLen + 8;
                Array.Copy(amount7Bcd, 0, msg, pointingLen, 8);
                pointingLen = pointingLen + 8;
                Array.Copy(amount8Bcd, 0, msg, pointingLen, 8);
                pointingLen = pointingLen + 8;
                Array.Copy(amount9Bcd, 0, msg, pointingLen, 8); pointingLen = pointingLen + 8;

                msg[pointingLen++] = 0x03;

                Array.Copy(msg, 1, lrcBytes, 0, msg.Length - 2);
                msg[pointingLen] = Utility.GetLRC(lrcBytes);
                #endregion
            }
            try
            {
                // Sends msg[0..pointingLen] inclusive, which ends with the LRC byte in both
                // layouts.
                var messageToSend = new byte[pointingLen + 1];
                Array.Copy(msg, 0, messageToSend, 0, pointingLen + 1);
                LogHelper.ErrorLog.InfoFormat("9999");
                // A token with no clients entry gives null, and Send then throws. The catch logs
                // this and rethrows to SendAmount, whose catch returns false.
                var currentStateObject = GetCurrentStateObject(token);
                Send(currentStateObject, messageToSend);
                LogHelper.DebugLog.InfoFormat("Method : SendMessage0x91 After Call - TxtGuid: \"{0}\", {1}AuthId: \"{2}\", {3}message: \"{4}\"",
                    Transaction.TransactionUniqueId, Environment.NewLine, Transaction.AuthorizationId, Environment.NewLine, Utility.hexString(msg));
                LogHelper.TxnLog.InfoFormat("Message0x91 Sent.Txn Guid: \"{0}\",{1}amount: \"{2}\"", Transaction.TransactionUniqueId, Environment.NewLine, amount);
            }
            catch (Exception e)
            {
                LogHelper.ErrorLog.InfoFormat("Method : SendMessage0x91 : Error occured in Writing port. Txn Guid: \"{0}\",{1}message: \"{2}\"", Transaction.TransactionUniqueId, Environment.NewLine, e.InnerException);
                // Rethrown so that SendAmount's catch returns false; State is then left as it was.
                throw;
            }
        }

        /// <summary>
        /// Handles a frame read while State is Msg0x92. A valid frame with a PAN of 16 or more
        /// characters is ACKed and copied into Transaction, and State moves to MsgEOT, so the
        /// following EOT counts as success. Otherwise NAK is sent and State stays Msg0x92.
        /// PosResultReceived is raised only later, on the EOT.
        /// </summary>
        private void ReceiveMessage0x92(string token, byte[] msg)
        {
            if (!_continueWaiting)
            {
                return;
            }
            LogHelper.DebugLog.InfoFormat("Method : ReceiveMessage0x92 Before Call - msg: \"{0}\"", Utility.hexString(msg));

            var validateResult = false;
            var pan = string.Empty;
            var responseCode = string.Empty;
            var responseMsg = string.Empty;
            var paidAmount = string.Empty;
            var traceNumber = string.Empty;
            var terminalId = string.Empty;
            var serialId = string.Empty;

            validateResult = Common.ValidateMessage(MessageState.Msg0x92, msg);
            LogHelper.DebugLog.InfoFormat("Method : ReceiveMessage0x92 . ValidateMessage : \"{0}\"", validateResult);

            if (validateResult)
            {
                pan = Common.GetPAN(MessageState.Msg0x92, msg);
                LogHelper.DebugLog.InfoFormat("Method : ReceiveMessage0x92 . pan Size : \"{0}\"", pan.Length);
                traceNumber = Common.GetTraceNumber(msg);
                paidAmount = Common.GetAuthAmount(msg);
                terminalId = Common.GetTerminalID(msg);
                serialId = Common.GetSerialId(msg);

                // The paid amount is compared with the last entry of the requested amount, which
                // is the whole amount for a single payment and the total for shares. For
                // "300,200,500", a paid "500" keeps the terminal's code and "400" replaces it with
                // "92". The comparison is of text, and an empty paid amount is not compared.
                var reqAmountSplit = Transaction.ReqAmount.Split(new[] { ',' });
                if (!string.IsNullOrEmpty(paidAmount) && !string.Equals(paidAmount, reqAmountSplit[reqAmountSplit.Length - 1]))
                {
                    responseCode = "92";
                }
                else
                {
                    responseCode = Common.GetResponseCode(msg);
                }

                // The text is looked up for the final code, so a mismatch reports the message for
                // "92".
                responseMsg = Common.GetResponseMessage(Language, responseCode, Common.MinimumAmount);
                // Accepting the frame here does not mean the payment went through; that is decided
                // from ResponseCode when the EOT arrives.
                if (pan.Length >= 16)
                {
                    // Transaction completed!
                    SendMsg(token, MessageState.MsgAck);
                    State = MessageState.MsgEOT;
                    Transaction.PaidAmount = paidAmount;
                    Transaction.PAN = pan;
                    Transaction.ResponseCode = responseCode;
                    Transaction.ResponseDescription = responseMsg;
                    Transaction.TraceNumber = traceNumber;
                    Transaction.SerialId = serialId;
                    Transaction.TerminalId = terminalId;
                    // Uses the Transaction's creation time, which is the moment the swipe was
                    // accepted, not the time the result arrived. "HH" is the 24-hour clock.
                    Transaction.TxnDate = Transaction.CreatedDateTime.ToString("yyyy/MM/dd HH:mm:ss");
                    LogHelper.DebugLog.InfoFormat("ReceiveMessage0x92 After Call, Txn Guid: \"{0}\",{1}PAN: \"{2}\",{3}AuthorizationId: \"{4}\"{5}RawData: \"{6}\"",
                        Transaction.TransactionUniqueId, Environment.NewLine, Utility.GetMasked(pan), Environment.NewLine, Transaction.AuthorizationId, Environment.NewLine, Utility.hexString(msg));

                    LogHelper.TxnLog.InfoFormat("Message0x92 Received. Txn Guid: \"{0}\",{1}" +
                        "message : \"{2}\",{3}" +
                        "PaidAmount: \"{4}\",{5}" +
                        "PAN: \"{6}\",{7}" +
                        "ResponseCode: \"{8}\",{9}" +
                        "ResponseMsg: \"{10}\",{11}" +
                        "TraceNumber: \"{12}\",{13}" +
                        "SerialId: \"{14}\",{15}" +
                        "TerminalId: \"{16}\"",
                        Transaction.TransactionUniqueId, Environment.NewLine, Utility.hexString(msg), Environment.NewLine, Transaction.PaidAmount, Environment.NewLine, Utility.GetMasked(pan), Environment.NewLine,
                        responseCode, Environment.NewLine, responseMsg, Environment.NewLine, Transaction.TraceNumber, Environment.NewLine, Transaction.SerialId, Environment.NewLine, Transaction.TerminalId);
                }
                else
                {
                    // invalid PAN
                    SendMsg(token, MessageState.MsgNak);
                    LogHelper.TxnLog.InfoFormat("Message0x92 MsgNak.  Txn Guid: \"{0}\",{1}pan Size problem : \"{2}\"",
                        Transaction.TransactionUniqueId, Environment.NewLine, pan.Length);
                }
            }
            else
            {
                SendMsg(token, MessageState.MsgNak);
                LogHelper.DebugLog.InfoFormat("Message0x92 MsgNak.  Txn Guid: \"{0}\",{1}Unvalid Msg problem : \"{2}\"",
                    Transaction.TransactionUniqueId, Environment.NewLine, Utility.hexString(msg));
                // invalid message
            }
        }

        /// <summary>
        /// Any exception from Close is swallowed. _continueWaiting is cleared first, even when no
        /// listener exists, so the accept that the close completes returns without work.
        /// </summary>
        private void CloseSocket()
        {
            try
            {
                _continueWaiting = false;
                if (listener != null)
                {
                    listener.Close();
                    listener = null;
                }
            }
            catch (Exception e)
            {
                // ignored
            }
        }

        /// <summary>
        /// Sends a one-byte control code on the connection that the token selects. Send errors are
        /// logged and swallowed, so the caller carries on as if the byte had gone out.
        /// </summary>
        private void SendMsg(string token, MessageState messageState)
        {
            var messageToSend = SendMsgInitializer(messageState);

            try
            {
                var currentStateObject = GetCurrentStateObject(token);
                Send(currentStateObject, messageToSend);

                LogHelper.DebugLog.InfoFormat("Method : SendMsg After Call - msg: \"{0}\"", Utility.hexString(messageToSend));
            }
            catch (Exception e)
            {
                LogHelper.ErrorLog.InfoFormat("Method : SendMsg : Error occured.  msg: \"{0}\",{1}, message: \"{2}\"", Utility.hexString(messageToSend), Environment.NewLine, e.InnerException);
            }
        }

        /// <summary>
        /// Any state other than ACK, EOT and NAK yields a single 0x00 byte.
        /// </summary>
        private static byte[] SendMsgInitializer(MessageState messageState)
        {
            byte[] msg;
            switch (messageState)
            {
                case MessageState.MsgAck:
                    msg = new byte[] { 0x06 };
                    break;
                case MessageState.MsgEOT:
                    msg = new byte[] { 0x04 };
                    break;
                case MessageState.MsgNak:
                    msg = new byte[] { 0x15 };
                    break;
                default:
                    msg = new byte[1];
                    break;
            }
            return msg;
        }

        /// <summary>
        /// Every entry but the last is a share, and the last must equal the sum of the shares.
        /// Because the check uses all entries, sum == 2 * last. For example, 300+200+500 = 1000,
        /// 2 * 500 = 1000 passes, and 301+200+500 = 1001 does not. A single entry is accepted
        /// without parsing.
        /// </summary>
        private bool SendAmountInitialization(List<string> amount, out string amn)
        {
            // Joined before the check so that the catch below can log the whole amount.
            amn = string.Join(",", amount.ToArray());
            if (amount.Count > 1)
            {
                try
                {
                    var sum = 0;
                    amount.ForEach(x =>
                    {
                        // A non-numeric entry, or one beyond the int range, makes int.Parse throw,
                        // and the catch turns that into false.
                        sum += int.Parse(x);
                    });
                    if (sum != 2 * int.Parse(amount[amount.Count - 1]))
                    {
                        return false;
                    }
                }
                catch (Exception e)
                {
                    LogHelper.ErrorLog.InfoFormat("Method : SendAmount, amount: \"{0}\" Exception :  \"{1}\"", amn, e.Message);
                    return false;
                }
            }
            return true;
        }

        private bool SendAmountValidation(string amount, ref string authorizationId)
        {
            // Pads short ids with leading zeros, so "123" becomes "000123". The padded value flows
            // back to the caller through ref and into the frame.
            authorizationId = authorizationId.PadLeft(6, '0');
            LogHelper.TxnLog.InfoFormat("SendAmount. amount : {0}, authorizationId : {1}", amount, authorizationId);
            // An empty amount is refused, and reported as error "02" when someone is subscribed.
            if (string.IsNullOrEmpty(amount))
            {
                if (errorReceived != null)
                    errorReceived(this, new ErrorReceivedEventArgs(Transaction.AuthorizationId, "02", Common.GetResponseMessage(Language, "02", Common.MinimumAmount), Transaction.TerminalId));
                LogHelper.TxnLog.InfoFormat("Method : SendAmount amount is null");
                return false;
            }

            // Only the comma count decides here: "300,200,500" is Share and "500" is Single.
            _accountType = !string.IsNullOrEmpty(amount) && amount.Split(new[] { ',' }).Length != 1 ? AccountType.Share : AccountType.Single;

            // ReqAmount is what ReceiveMessage0x92 later compares the paid amount against.
            Transaction.ReqAmount = amount;
            return true;
        }

        /// <summary>
        /// A read poll of 1000 microseconds that reports readable with nothing to read means the
        /// peer closed the connection, so that case returns false, and any other result counts as
        /// connected. state and its WorkSocket must be non-null.
        /// </summary>
        private bool IsConnected(StateObject state)
        {
            var connected = !(state.WorkSocket.Poll(1000, SelectMode.SelectRead) && state.WorkSocket.Available == 0);
            LogHelper.DebugLog.InfoFormat("Method : IsConnected Called. Is connected : {0} , Token : {1}", connected, state.Token);
            return connected;
        }

        /// <summary>
        /// A null or empty token selects _stateObject; any other token is looked up in clients, and
        /// an unknown one gives null.
        /// </summary>
        private StateObject GetCurrentStateObject(string token)
        {
            if (string.IsNullOrEmpty(token))
            {
                return _stateObject;
            }
            StateObject state;
            return clients.TryGetValue(token, out state) ? state : null;
        }

        // Used to tell the client app that transaction has ended
        private void RaisePosResultReceivedEvent()
        {
            // Check if the transaction response code is 00 (successful transaction)
            var isDeposited = false;
            // ResponseCode "00" parses to 0 and counts as deposited; "92", "05" or a non-numeric
            // code leaves the flag false.
            int rspCode;
            if (int.TryParse(Transaction.ResponseCode, out rspCode))
            {
                isDeposited = rspCode == 0;
            }

            if (paymentResponseReceived != null)
            {
                // The event args carry the whole Transaction alongside the deposited flag.
                paymentResponseReceived(this, new PosResultEventArgs(isDeposited, Transaction));
            }
        }

        /// <summary>
        /// Keeps the existing static listener when its bound address still matches ServerIpAddress.
        /// Otherwise it closes the listener and binds a new one. A failed bind closes that socket,
        /// leaves no listener, so the next call binds again, and returns false.
        /// </summary>
        public bool StartListening()
        {
            try
            {
                // LocalEndPoint text has the form address:port and only the address part is
                // compared, so a changed ListenPort alone keeps the old listener.
                if (listener != null && listener.LocalEndPoint != null)
                {
                    if (listener.LocalEndPoint.ToString().Split(new[] { ':' })[0] != ServerIpAddress)
                    {
                        CloseSocket();
                    }
                }
            }
            catch (Exception e)
            {

                LogHelper.ErrorLog.InfoFormat("Method : StartListenings Error occured Different IP : {0}", e.InnerException);
                return false;
            }
            if (listener == null)
            {
                // Establish the local endpoint for the socket.  
                var ipAddress = IPAddress.Parse(ServerIpAddress);
                localEndPoint = new IPEndPoint(ipAddress, ListenPort);

                // Create a TCP/IP socket.  
                listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                try
                {
                    listener.Bind(localEndPoint);
                    listener.Listen(1000);
                }
                catch (Exception e)
                {

                    LogHelper.ErrorLog.InfoFormat("Method : StartListenings Error occured : {0}", e.Message);
                    listener.Close();
                    listener = null;
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Starts exactly one accept. Each later accept is started only after a read returns zero
        /// bytes or after an accept error. None is started, and false is returned, once this client
        /// has stopped waiting or the listener has been closed or dropped, by this client or another.
        /// </summary>
        private bool ContinueListening(string token)
        {
            LogHelper.TxnLog.InfoFormat("Method : ContinueListening : Token: \"{0}\"", token);
            // The static listener is read once, so a close on another thread between the check and
            // BeginAccept cannot cause a null dereference; a closed socket instead throws, and the
            // method returns false.
            var socket = listener;
            if (!_continueWaiting || socket == null)
            {
                return false;
            }
            // The token and the listening socket travel to AcceptCallback inside TempAsyncResult.
            var ar = new TempAsyncResult { Token = token, Socket = socket };
            try
            {
                socket.BeginAccept(AcceptCallback, ar);
            }
            catch (Exception e)
            {
                LogHelper.ErrorLog.InfoFormat("Method : ContinueListening : Error occured .Exception: \"{0}\"", e.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Completes an accept and starts the first read on the new connection. With a token, the
        /// connection is attached to that token's clients entry; without one, to a fresh
        /// StateObject. _stateObject points at it afterwards, and with an unregistered token it
        /// becomes null and nothing more happens for this accept.
        /// </summary>
        public void AcceptCallback(IAsyncResult ar)
        {
            if (!_continueWaiting)
            {
                return;
            }
            var tempAsyncResult = (TempAsyncResult)ar.AsyncState;
            LogHelper.TxnLog.InfoFormat("Method : AcceptCallback : Token: \"{0}\"", tempAsyncResult.Token);
            try
            {
                // Get the socket that handles the client request. 
                _stateObject = new StateObject();
                if (!string.IsNullOrEmpty(tempAsyncResult.Token))
                {
                    lock (clients)
                    {
                        // TryGetValue writes _stateObject directly, so a missing token leaves it
                        // null even before the conditional.
                        _stateObject = clients.TryGetValue(tempAsyncResult.Token, out _stateObject) ? _stateObject : null;
                    }
                }
                if (_stateObject != null)
                {
                    _stateObject.WorkSocket = tempAsyncResult.Socket;
                    // The listener captured in TempAsyncResult ends the accept, and WorkSocket is
                    // then replaced by the accepted connection.
                    _stateObject.WorkSocket = _stateObject.WorkSocket.EndAccept(ar);

                    _stateObject.WorkSocket.BeginReceive(_stateObject.Buffer, 0, StateObject.BufferSize, SocketFlags.None, ReadCallback, _stateObject);
                }
            }
            catch (Exception e)
            {
                LogHelper.ErrorLog.InfoFormat("Method : AcceptCallback : Error occured .Exception: \"{0}\"", e.InnerException);
                // An accept error starts another accept for the same token. ContinueListening
                // returns false without starting one when the listener is gone or waiting has
                // stopped, which ends the chain.
                ContinueListening(tempAsyncResult.Token);
            }
        }

        /// <summary>
        /// Reads data from the client socket.
        /// </summary>
        /// <param name="ar"></param>
        public void ReadCallback(IAsyncResult ar)
        {
            LogHelper.ErrorLog.InfoFormat("Method : ReadCallback");
            if (!_continueWaiting)
            {
                return;
            }
            int bytesRead = 0;
            StateObject state = null;
            try
            {

                state = (StateObject)ar.AsyncState;
                bytesRead = state.WorkSocket.EndReceive(ar);

            }
            catch (Exception e)
            {
                // An EndReceive error reports "96" when there is a subscriber and a Transaction,
                // then returns without a new receive, so reading on this connection stops.
                if (errorReceived != null && Transaction != null)
                {
                    errorReceived(this, new ErrorReceivedEventArgs(Transaction.AuthorizationId, "96",
                        Common.GetResponseMessage(Language, "96", Common.MinimumAmount), Transaction.TerminalId));
                    if (Transaction != null)
                    {
                        LogHelper.TxnLog.InfoFormat("Method : DataReceivedHandler(ErrorReceived). handler Error. TxtGuid: \"{0}\", AuthId: \"{1}\",  ResponseCode: \"{2}\",  ResponseMsg: \"{3}\"",
                            Transaction.TransactionUniqueId, Transaction.AuthorizationId, "96", Common.GetResponseMessage(Language, "96", Common.MinimumAmount));
                    }
                }
                return;
            }

            // Zero bytes means the terminal closed its side, so another accept is started for the
            // same token, letting it connect again.
            if (bytesRead <= 0)
            {
                ContinueListening(state.Token);
                return;
            }

            // Only frames in the swipe and result phases restart the timeout; data arriving while
            // waiting for the caller's amount does not extend it.
            if (State == MessageState.Msg0x89 || State == MessageState.Msg0x92)
            {
                ResetTimer();
            }

            try
            {
                LogHelper.DebugLog.InfoFormat("Method : DataReceivedHandler.{0}RawMsg: \"{1}\"", Environment.NewLine, Utility.hexString(state.Buffer));
                // This chunk is copied out of the buffer, then the receive is rearmed before it is
                // processed, so the next chunk can arrive while this one is still being handled.
                // After EOT nothing more is read.
                var msgRecd = new byte[bytesRead];
                Array.Copy(state.Buffer, msgRecd, bytesRead);
                if ((MessageState)state.Buffer[0] != MessageState.MsgEOT)
                {
                    state.WorkSocket.BeginReceive(state.Buffer, 0, StateObject.BufferSize, SocketFlags.None, ReadCallback, state);
                }

                // Single bytes are control codes. ACK while in Msg0x92 confirms the 0x91 frame and
                // is only logged; ACK in any other state and NAK fall through to the state
                // dispatch below, and any other single byte is dropped.
                if (bytesRead == 1)
                {
                    switch ((MessageState)msgRecd[0])
                    {
                        case MessageState.MsgAck:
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
                            // Dispose closes the listener and this socket. EOT is only treated as
                            // success when a valid result frame has already set State to MsgEOT.
                            // Otherwise it reports "96" after a receipt-limit rejection, or "98",
                            // with "0" for both ids when no swipe came first.
                            _continueWaiting = false;
                            Dispose();
                            if (State != MessageState.MsgEOT)
                            {
                                // invalid message (MsgEOT at condition which, it is not expected) - connection closed
                                if (errorReceived != null)
                                {
                                    if (_additionalDataError)
                                    {
                                        errorReceived(this, new ErrorReceivedEventArgs(Transaction.AuthorizationId, "96",
                                            Common.GetResponseMessage(Language, "96", Common.MinimumAmount), Transaction.TerminalId));
                                        _additionalDataError = false;
                                    }
                                    else
                                    {
                                        errorReceived(this, new ErrorReceivedEventArgs(Transaction == null ? "0" : Transaction.AuthorizationId, "98",
                                            Common.GetResponseMessage(Language, "98", Common.MinimumAmount), Transaction == null ? "0" : Transaction.TerminalId));
                                    }

                                    if (Transaction != null)
                                    {
                                        LogHelper.TxnLog.InfoFormat("DataReceived(MessageState.MsgEOT , State: Msg0x91) , Txn Guid: \"{0}\",{1}Response Code: \"{2}\",{3}ResponseMsg: \"{4}\"",
                                            Transaction.TransactionUniqueId, Environment.NewLine, "98", Environment.NewLine, Common.GetResponseMessage(Language, "98", Common.MinimumAmount));
                                    }
                                }
                            }
                            else
                            {
                                // transaction completed
                                RaisePosResultReceivedEvent();
                            }
                            return;
                        case MessageState.MsgNak:
                            break;
                        default:
                            return;
                    }
                }

                // Frames that arrive in Msg0x91 or MsgEOT are ignored.
                switch (State)
                {
                    case MessageState.Msg0x89:
                        ReceiveMessage0x89(state.Token, msgRecd);
                        break;
                    case MessageState.Msg0x91:
                        break;
                    case MessageState.Msg0x92:
                        ReceiveMessage0x92(state.Token, msgRecd);
                        break;
                }
            }
            catch (Exception e)
            {
                // Errors from frame handling report "96" only when there is both a subscriber and
                // a Transaction. The receive was already rearmed above, so reading continues.
                if (errorReceived != null && Transaction != null)
                {
                    errorReceived(this, new ErrorReceivedEventArgs(Transaction.AuthorizationId, "96",
                            Common.GetResponseMessage(Language, "96", Common.MinimumAmount), Transaction.TerminalId));
                    if (Transaction != null)
                    {
                        LogHelper.ErrorLog.InfoFormat("Method : DataReceivedHandler(ErrorReceived). TxtGuid: \"{0}\", AuthId: \"{1}\",  ResponseCode: \"{2}\",  ResponseMsg: \"{3}\",  Exception: \"{4}\" ",
                            Transaction.TransactionUniqueId, Transaction.AuthorizationId, "96", Common.GetResponseMessage(Language, "96", Common.MinimumAmount), e);
                    }
                }
            }
        }

        /// <summary>
        /// Starts an asynchronous send and returns at once; completion and errors are handled in
        /// SendCallback. A connection that IsConnected reports as closed is only logged, and the
        /// caller is not told.
        /// </summary>
        private void Send(StateObject state, byte[] byteData)
        {
            if (!IsConnected(state))
            {
                LogHelper.ErrorLog.InfoFormat("Destination socket is not connected token : {0}", state.Token);
                return;
            }
            LogHelper.DebugLog.InfoFormat("Method : Send. Token : {0}", state.Token);
            state.WorkSocket.BeginSend(byteData, 0, byteData.Length, SocketFlags.None, SendCallback, state);
        }

        /// <summary>
        /// Errors here are only logged; nothing retries the send or reports the error to the
        /// caller.
        /// </summary>
        private void SendCallback(IAsyncResult ar)
        {
            // Retrieve the socket from the state object.  
            var state = (StateObject)ar.AsyncState;

            try
            {
                state.WorkSocket.EndSend(ar);
            }
            catch (Exception e)
            {
                LogHelper.ErrorLog.InfoFormat("Method : SendCallback : Error occured.Token ; {0}.  Exception: \"{1}\"", state.Token, e.InnerException);
            }
        }

        /// <summary>
        /// Zero leaves the timer as it was, running or not. Other values set the interval to second
        /// × 1000 ms, so 30 gives 30000 ms, and enable the timer.
        /// </summary>
        private void SetTimer(int second)
        {
            if (second == 0)
            {
                return;
            }
            TimeoutTimer.Interval = second * 1000;

            // Start the timer
            TimeoutTimer.Enabled = true;
        }

        /// <summary>
        /// Null-checked because the timer exists only after a constructor that accepted its
        /// arguments.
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
        /// Stop followed by Start restarts the countdown from the full interval, and it also starts
        /// a timer that was stopped.
        /// </summary>
        private void ResetTimer()
        {
            if (TimeoutTimer != null)
            {
                TimeoutTimer.Stop();
                TimeoutTimer.Start();
            }
        }

        // Specify what you want to happen when the Elapsed event is 
        // raised.

        private void OnTimedEventLan(Object source, ElapsedEventArgs e)
        {
            // A zero TimeoutSec suppresses the timeout report even if the timer is still running
            // from an earlier non-zero value. A tick that runs after UnSetTimer does nothing.
            if (TimeoutSec == 0 || !TimeoutTimer.Enabled)
            {
                return;
            }
            // Dispose closes the listener and connection and stops the timer before the error is
            // reported, so later callbacks see _continueWaiting false.
            Dispose();
            if (errorReceived == null)
            {
                return;
            }
            var authId = Transaction == null ? "0" : Transaction.AuthorizationId;
            var terminalId = Transaction == null ? "0" : Transaction.TerminalId;
            // The sender is null here, while the other ErrorReceived calls pass this instance.
            // Both ids are "0" when no swipe has happened yet.
            errorReceived(null, new ErrorReceivedEventArgs(authId, "68",
                    Common.GetResponseMessage(Language, "68", Common.MinimumAmount), terminalId));
        }

        #region <<Event Handlers>> 

        /// <summary>
        /// Backing fields for the three events; they are read directly when an event is raised, and
        /// null means no subscriber.
        /// </summary>
        private CardSwipedDelegate cardSwiped;
        private ErrorReceivedDelegate errorReceived;
        private PosResultReceivedDelegate paymentResponseReceived;

        /// <summary>
        /// Add and remove swap the delegate with Interlocked.CompareExchange and retry while
        /// another thread has changed the field in between, so concurrent subscriptions are not
        /// lost and no lock is taken. The other two events use the same pattern.
        /// </summary>
        public event CardSwipedDelegate CardSwiped
        {
            add
            {
                var originalValue = cardSwiped;
                CardSwipedDelegate assumedValue;

                do
                {
                    assumedValue = originalValue;

                    var newValue = (CardSwipedDelegate)Delegate.Combine(assumedValue, value);

                    // CompareExchange returns the value that was in the field. If it differs from
                    // assumedValue the swap did not happen, and the loop retries with that value.
                    originalValue = Interlocked.CompareExchange(ref cardSwiped, newValue, assumedValue);
                } while (originalValue != assumedValue);
            }

            remove
            {
                var originalValue = cardSwiped;
                CardSwipedDelegate assumedValue;

                do
                {
                    assumedValue = originalValue;

                    var newValue = (CardSwipedDelegate)Delegate.Remove(assumedValue, value);

                    originalValue = Interlocked.CompareExchange(ref cardSwiped, newValue, assumedValue);
                } while (originalValue != assumedValue);
            }
        }

        /// <summary>
        /// Codes raised in this class: "02" for an empty amount, "68" for a timeout, "96" for read
        /// or handling errors and for an EOT after a rejected print list, and "98" for an EOT
        /// before any result.
        /// </summary>
        public event ErrorReceivedDelegate ErrorReceived
        {
            add
            {
                var originalValue = errorReceived;
                ErrorReceivedDelegate assumedValue;

                do
                {
                    assumedValue = originalValue;

                    var newValue = (ErrorReceivedDelegate)Delegate.Combine(assumedValue, value);

                    originalValue = Interlocked.CompareExchange(ref errorReceived, newValue, assumedValue);
                } while (originalValue != assumedValue);
            }

            remove
            {
                var originalValue = errorReceived;
                ErrorReceivedDelegate assumedValue;

                do
                {
                    assumedValue = originalValue;

                    var newValue = (ErrorReceivedDelegate)Delegate.Remove(assumedValue, value);

                    originalValue = Interlocked.CompareExchange(ref errorReceived, newValue, assumedValue);
                } while (originalValue != assumedValue);
            }
        }

        /// <summary>
        /// Raised only on an EOT after an accepted 0x92 result; failed payments arrive here too,
        /// with the deposited flag false.
        /// </summary>
        public event PosResultReceivedDelegate PosResultReceived
        {
            add
            {
                var originalValue = paymentResponseReceived;
                PosResultReceivedDelegate assumedValue;

                do
                {
                    assumedValue = originalValue;

                    var newValue = (PosResultReceivedDelegate)Delegate.Combine(assumedValue, value);

                    originalValue = Interlocked.CompareExchange(ref paymentResponseReceived, newValue, assumedValue);
                } while (originalValue != assumedValue);
            }

            remove
            {
                var originalValue = paymentResponseReceived;
                PosResultReceivedDelegate assumedValue;

                do
                {
                    assumedValue = originalValue;

                    var newValue = (PosResultReceivedDelegate)Delegate.Remove(assumedValue, value);

                    originalValue = Interlocked.CompareExchange(ref paymentResponseReceived, newValue, assumedValue);
                } while (originalValue != assumedValue);
            }
        }

        #endregion
    }
}
