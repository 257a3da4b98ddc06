using System;
using System.Collections.Generic;
using System.Configuration;
using System.Text;
using Infrastructure;

namespace Telbebex.Pc2Pos.Infrastructure
{
    /// <summary>
    /// Frame reading, response descriptions and settings shared by both clients.
    /// Every frame is STX, a two-byte BCD length, the type byte at index 3, its fields, ETX and
    /// the LRC (XOR of every byte after STX up to and including ETX), as SendMessage0x91 builds
    /// them. The length counts the bytes from the type byte up to ETX: 39 for a bare 0x91 frame.
    /// </summary>
    public static class Common
    {
        #region Frame layout

        public const int PanLength = 19;
        public const int TerminalIdLength = 8;
        public const int ResponseCodeLength = 2;
        public const int AmountLength = 8;
        public const int TraceNumberLength = 6;
        public const int SerialIdLength = 12;

        /// <summary>
        /// Card swiped, terminal to PC: PAN (ASCII, space-padded on the right) at 4, terminal id
        /// (ASCII) at 23, ETX at 31, LRC at 32.
        /// </summary>
        public const int Msg0x89PanOffset = 4;
        public const int Msg0x89TerminalIdOffset = 23;
        public const int Msg0x89Length = 33;

        /// <summary>
        /// Result, terminal to PC: response code (ASCII) at 4, PAN at 6, paid amount (8-byte BCD,
        /// as the 0x91 amounts) at 25, trace number at 33, terminal id at 39, serial id at 47,
        /// ETX at 59, LRC at 60.
        /// </summary>
        public const int Msg0x92ResponseCodeOffset = 4;
        public const int Msg0x92PanOffset = 6;
        public const int Msg0x92AmountOffset = 25;
        public const int Msg0x92TraceNumberOffset = 33;
        public const int Msg0x92TerminalIdOffset = 39;
        public const int Msg0x92SerialIdOffset = 47;
        public const int Msg0x92Length = 61;

        #endregion

        public static readonly string LogPath = @"Log [TELBEBEX (PC to POS)]\";

        /// <summary>
        /// Read as PosClient reads it: the MinimumAmount app setting, or 1000 when it is missing or
        /// not an integer.
        /// </summary>
        public static int MinimumAmount
        {
            get
            {
                int minimumAmount;
                if (ConfigurationManager.AppSettings["MinimumAmount"] != null && int.TryParse(ConfigurationManager.AppSettings["MinimumAmount"], out minimumAmount))
                {
                    return minimumAmount;
                }
                return 1000;
            }
        }

        /// <summary>
        /// Descriptions of the codes the clients raise, and of "00". Any other code gets the general
        /// failure text.
        /// </summary>
        public static string GetResponseMessage(ClientLanguage language, string responseCode, int minimumAmount)
        {
            var english = language == ClientLanguage.English;
            switch (responseCode)
            {
                case "00":
                    return english ? "Transaction successful." : "تراکنش موفق";
                case "01":
                    return english ? "The authorization id does not match." : "شناسه مجوز مطابقت ندارد.";
                case "02":
                    return english ? string.Format("Invalid amount. The minimum amount is {0} Rials.", minimumAmount) : string.Format("مبلغ نامعتبر است. حداقل مبلغ {0} ریال است.", minimumAmount);
                case "68":
                    return english ? "No response from the terminal in time." : "پاسخی از پایانه در زمان مقرر دریافت نشد.";
                case "92":
                    return english ? "The paid amount differs from the requested amount." : "مبلغ پرداخت شده با مبلغ درخواستی برابر نیست.";
                case "96":
                    return english ? "System error; the receipt lines or the message were refused." : "خطای سیستمی؛ اطلاعات رسید یا پیام پذیرفته نشد.";
                case "98":
                    return english ? "The terminal ended the transaction before a result." : "پایانه پیش از اعلام نتیجه، تراکنش را پایان داد.";
                default:
                    return english ? "Transaction failed." : "تراکنش ناموفق";
            }
        }

        /// <summary>
        /// Checks STX, the type byte, ETX before the last byte and the LRC. 0x89 and 0x92 frames
        /// must also have their full length, so the fields below can be read.
        /// </summary>
        public static bool ValidateMessage(MessageState state, byte[] msg)
        {
            if (msg == null || msg.Length < 6)
            {
                return false;
            }
            if ((state == MessageState.Msg0x89 && msg.Length != Msg0x89Length) || (state == MessageState.Msg0x92 && msg.Length != Msg0x92Length))
            {
                return false;
            }
            if (msg[0] != 0x02 || msg[3] != (byte)state || msg[msg.Length - 2] != 0x03)
            {
                return false;
            }
            var lrcBytes = new byte[msg.Length - 2];
            Array.Copy(msg, 1, lrcBytes, 0, lrcBytes.Length);
            return msg[msg.Length - 1] == Utility.GetLRC(lrcBytes);
        }

        public static string GetPAN(MessageState state, byte[] msg)
        {
            return GetText(msg, state == MessageState.Msg0x89 ? Msg0x89PanOffset : Msg0x92PanOffset, PanLength);
        }

        public static string GetTerminalID(MessageState state, byte[] msg)
        {
            return GetText(msg, state == MessageState.Msg0x89 ? Msg0x89TerminalIdOffset : Msg0x92TerminalIdOffset, TerminalIdLength);
        }

        /// <summary>
        /// The terminal id of a result frame.
        /// </summary>
        public static string GetTerminalID(byte[] msg)
        {
            return GetTerminalID(MessageState.Msg0x92, msg);
        }

        public static string GetTraceNumber(byte[] msg)
        {
            return GetText(msg, Msg0x92TraceNumberOffset, TraceNumberLength);
        }

        /// <summary>
        /// The paid amount without leading zeros, so it compares with the requested text. A zero
        /// amount gives an empty string.
        /// </summary>
        public static string GetAuthAmount(byte[] msg)
        {
            return Utility.BCDToString(msg, Msg0x92AmountOffset, AmountLength * 2, true).TrimStart('0');
        }

        public static string GetSerialId(byte[] msg)
        {
            return GetText(msg, Msg0x92SerialIdOffset, SerialIdLength);
        }

        public static string GetResponseCode(byte[] msg)
        {
            return GetText(msg, Msg0x92ResponseCodeOffset, ResponseCodeLength);
        }

        /// <summary>
        /// One "Item:Value" line per entry, each ended by a line feed. "0" means there is nothing
        /// to print, as SendMessage0x91 expects.
        /// </summary>
        public static string CreatePrintMessage(List<PrintItemResult> printList)
        {
            if (printList == null || printList.Count == 0)
            {
                return "0";
            }
            var printMessage = new StringBuilder();
            foreach (var printItem in printList)
            {
                printMessage.Append(printItem.Item).Append(':').Append(printItem.Value).Append('\n');
            }
            return printMessage.ToString();
        }

        private static string GetText(byte[] msg, int offset, int length)
        {
            return Encoding.ASCII.GetString(msg, offset, length).Trim(' ', '\0');
        }
    }
}
