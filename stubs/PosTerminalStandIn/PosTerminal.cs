// A stand-in for the card terminal (a device) of 002_TelbebexPc2Pos, used by its tests and example.
// It is not a terminal: it plays the terminal's side of one sale over TCP against PosClientLan's
// listener, with the frame layouts of Telbebex.Pc2Pos.Infrastructure.Common.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Infrastructure;
using Telbebex.Pc2Pos.Infrastructure;

namespace PosTerminalStandIn
{
    /// <summary>
    /// One sale from the terminal's side: connect, send the swipe frame (0x89) until the PC answers,
    /// read the amount frame (0x91) and answer ACK or NAK after checking it, send the result frame
    /// (0x92) for the amount read, then EOT. A NAK instead of an amount frame, or no amount frame
    /// within WaitMilliseconds, ends the sale with EOT and no result.
    /// </summary>
    public class PosTerminal
    {
        private const byte Stx = 0x02, Etx = 0x03, Eot = 0x04, Ack = 0x06, Nak = 0x15;
        private static int _traceNumber;

        private readonly string _ip;
        private readonly int _port;
        private Thread _thread;

        public PosTerminal(string ip, int port, string cardNumber, string terminalId)
        {
            _ip = ip;
            _port = port;
            CardNumber = cardNumber;
            TerminalId = terminalId;
            ResponseCode = "00";
            SerialId = "SN" + terminalId;
            WaitMilliseconds = 5000;
        }

        public string CardNumber { get; private set; }
        public string TerminalId { get; private set; }
        /// <summary>The response code of the result frame.</summary>
        public string ResponseCode { get; set; }
        /// <summary>The paid amount of the result frame; null pays the amount read.</summary>
        public string PaidAmount { get; set; }
        public string SerialId { get; set; }
        /// <summary>How long the terminal waits for the amount frame and for each reply.</summary>
        public int WaitMilliseconds { get; set; }
        /// <summary>Receives one line per step, for a console.</summary>
        public Action<string> Trace { get; set; }

        // What the terminal received.
        public byte SwipeReply { get; private set; }
        public byte ResultReply { get; private set; }
        public byte[] AmountFrame { get; private set; }
        public bool AmountFrameValid { get; private set; }
        public string Amount { get; private set; }
        public List<string> SplitAmounts { get; private set; }
        public string AuthorizationId { get; private set; }
        public string ReceiptText { get; private set; }
        public Exception Error { get; private set; }

        public void Start()
        {
            _thread = new Thread(Run) { IsBackground = true };
            _thread.Start();
        }

        public bool Wait(int milliseconds)
        {
            return _thread.Join(milliseconds);
        }

        public void Run()
        {
            try
            {
                using (var client = new TcpClient())
                {
                    client.Connect(IPAddress.Parse(_ip), _port);
                    client.ReceiveTimeout = WaitMilliseconds;
                    var stream = client.GetStream();
                    Step("connected to {0}:{1}", _ip, _port);

                    SwipeReply = SendFrame(stream, CreateSwipeFrame(), "0x89 swipe, card " + CardNumber);
                    if (SwipeReply == Ack)
                    {
                        var frame = ReadAmountFrame(stream);
                        if (frame != null)
                        {
                            AmountFrame = frame;
                            AmountFrameValid = Common.ValidateMessage(MessageState.Msg0x91, frame);
                            stream.WriteByte(AmountFrameValid ? Ack : Nak);
                            Step("0x91 read ({0} bytes): {1}", frame.Length, AmountFrameValid ? "ACK" : "NAK");
                            if (AmountFrameValid)
                            {
                                ReadAmountFields(frame);
                                Step("amount {0}, authorization id {1}{2}", Amount, AuthorizationId, SplitAmounts == null ? "" : ", split " + string.Join(",", SplitAmounts.ToArray()));
                                // The card holder enters the PIN before the result is sent.
                                Thread.Sleep(200);
                                ResultReply = SendFrame(stream, CreateResultFrame(), "0x92 result, code " + ResponseCode);
                            }
                        }
                    }
                    // The terminal prints the receipt, or shows the refusal, before its EOT.
                    Thread.Sleep(300);
                    stream.WriteByte(Eot);
                    Step("EOT");
                    // Leaves the PC time to read the EOT before the connection closes.
                    Thread.Sleep(200);
                }
            }
            catch (Exception e)
            {
                Error = e;
                Step("error: {0}", e.Message);
            }
        }

        /// <summary>
        /// Sends the frame up to three times, while the PC answers NAK or nothing, and returns its
        /// last answer (0 for none).
        /// </summary>
        private byte SendFrame(NetworkStream stream, byte[] frame, string what)
        {
            byte reply = 0;
            for (var attempt = 0; attempt < 3 && reply != Ack; attempt++)
            {
                stream.Write(frame, 0, frame.Length);
                reply = ReadReply(stream);
                Step("{0}: {1}", what, reply == Ack ? "ACK" : reply == Nak ? "NAK" : "no answer");
            }
            return reply;
        }

        private byte ReadReply(NetworkStream stream)
        {
            try
            {
                var reply = stream.ReadByte();
                return reply < 0 ? (byte)0 : (byte)reply;
            }
            catch (IOException)
            {
                return 0;
            }
        }

        private byte[] CreateSwipeFrame()
        {
            var fields = new byte[Common.Msg0x89Length - 6];
            PutText(fields, Common.Msg0x89PanOffset - 4, CardNumber, Common.PanLength);
            PutText(fields, Common.Msg0x89TerminalIdOffset - 4, TerminalId, Common.TerminalIdLength);
            return CreateFrame(MessageState.Msg0x89, fields);
        }

        private byte[] CreateResultFrame()
        {
            var fields = new byte[Common.Msg0x92Length - 6];
            PutText(fields, Common.Msg0x92ResponseCodeOffset - 4, ResponseCode, Common.ResponseCodeLength);
            PutText(fields, Common.Msg0x92PanOffset - 4, CardNumber, Common.PanLength);
            var paid = Utility.StringToBCD(PaidAmount ?? Amount, true, Common.AmountLength);
            Array.Copy(paid, 0, fields, Common.Msg0x92AmountOffset - 4, Common.AmountLength);
            PutText(fields, Common.Msg0x92TraceNumberOffset - 4, Interlocked.Increment(ref _traceNumber).ToString("D6"), Common.TraceNumberLength);
            PutText(fields, Common.Msg0x92TerminalIdOffset - 4, TerminalId, Common.TerminalIdLength);
            PutText(fields, Common.Msg0x92SerialIdOffset - 4, SerialId, Common.SerialIdLength);
            return CreateFrame(MessageState.Msg0x92, fields);
        }

        /// <summary>
        /// STX, BCD length of the type byte and fields, type, fields, ETX, LRC.
        /// </summary>
        private static byte[] CreateFrame(MessageState type, byte[] fields)
        {
            var frame = new byte[fields.Length + 6];
            frame[0] = Stx;
            Array.Copy(Utility.StringToBCD((fields.Length + 1).ToString(), true, 2), 0, frame, 1, 2);
            frame[3] = (byte)type;
            Array.Copy(fields, 0, frame, 4, fields.Length);
            frame[frame.Length - 2] = Etx;
            var lrcBytes = new byte[frame.Length - 2];
            Array.Copy(frame, 1, lrcBytes, 0, lrcBytes.Length);
            frame[frame.Length - 1] = Utility.GetLRC(lrcBytes);
            return frame;
        }

        private static void PutText(byte[] fields, int offset, string text, int length)
        {
            var bytes = Encoding.ASCII.GetBytes((text ?? "").PadRight(length));
            Array.Copy(bytes, 0, fields, offset, length);
        }

        /// <summary>
        /// Reads STX and the length, then the counted bytes. ETX next ends the single layout; any
        /// other byte starts the ten 8-byte amounts of the split layout, which the length leaves
        /// out. Returns null on a NAK from the PC or when nothing comes in time.
        /// </summary>
        private byte[] ReadAmountFrame(NetworkStream stream)
        {
            try
            {
                var first = ReadBytes(stream, 1)[0];
                if (first != Stx)
                {
                    Step("PC sent {0} instead of an amount frame", first == Nak ? "NAK" : first.ToString("x2"));
                    return null;
                }
                var length = ReadBytes(stream, 2);
                var counted = ReadBytes(stream, int.Parse(Utility.BCDToString(length, 0, 4, true)));
                var next = ReadBytes(stream, 1);
                var amounts = next[0] == Etx ? new byte[0] : ReadBytes(stream, 10 * 8 - 1);
                var end = next[0] == Etx ? ReadBytes(stream, 1) : ReadBytes(stream, 2);

                var frame = new MemoryStream();
                frame.WriteByte(Stx);
                foreach (var part in new[] { length, counted, next, amounts, end })
                {
                    frame.Write(part, 0, part.Length);
                }
                return frame.ToArray();
            }
            catch (IOException)
            {
                Step("no amount frame within {0} ms", WaitMilliseconds);
                return null;
            }
        }

        private static byte[] ReadBytes(NetworkStream stream, int count)
        {
            var bytes = new byte[count];
            var read = 0;
            while (read < count)
            {
                var n = stream.Read(bytes, read, count - read);
                if (n == 0)
                {
                    throw new IOException("connection closed");
                }
                read += n;
            }
            return bytes;
        }

        /// <summary>
        /// Amount (total) at 8, authorization id at 35, receipt flag at 41, then the receipt block
        /// (three ASCII length digits, code page 1256 text, 0x00) and, in the split layout, the ten
        /// amounts.
        /// </summary>
        private void ReadAmountFields(byte[] frame)
        {
            Amount = Utility.BCDToString(frame, 8, 16, true).TrimStart('0');
            AuthorizationId = Encoding.ASCII.GetString(frame, 35, 6);
            var blockEnd = 42;
            ReceiptText = null;
            if (frame[41] == 0x01)
            {
                var textLength = int.Parse(Encoding.ASCII.GetString(frame, 42, 3));
                ReceiptText = Encoding.GetEncoding(1256).GetString(frame, 45, textLength);
                blockEnd = 45 + textLength + 1;
            }
            SplitAmounts = null;
            if (frame.Length > blockEnd + 2)
            {
                SplitAmounts = new List<string>();
                for (var i = 0; i < 10; i++)
                {
                    SplitAmounts.Add(Utility.BCDToString(frame, blockEnd + i * 8, 16, true).TrimStart('0'));
                }
            }
        }

        private void Step(string format, params object[] args)
        {
            if (Trace != null)
            {
                Trace("terminal: " + string.Format(format, args));
            }
        }
    }
}
