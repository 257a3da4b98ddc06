/*
 * Ack, EOT and NAK use their ASCII control codes, and each Msg0x name matches its value.
 */
namespace Telbebex.Pc2Pos.Infrastructure
{
    public enum MessageState
    {
        Msg0x89 = 137,
        Msg0x91 = 145,
        Msg0x92 = 146,
        MsgAck = 6,
        MsgEOT = 4,
        MsgNak = 21
    }
}
