/*
 * Carries a transaction's outcome to COM clients as a success flag plus nine string fields, among
 * them the paid amount, trace number and date, exposed as read-write IDispatch properties with
 * DispIds 1 to 10.
 */
using System.Runtime.InteropServices;

namespace Telbebex.Pc2Pos.Infrastructure
{
    [ComVisible(true)]
    [Guid("F86EB401-381D-4CC2-8802-3D0684520F11")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IPosResultEventArgs
    {
        [DispId(1)]
        bool IsSuccessful { get; set; }
        [DispId(2)]
        string AuthorizationId { get; set; }
        [DispId(3)]
        string ResponseCode { get; set; }
        [DispId(4)]
        string ResponseDescription { get; set; }
        /// <summary>
        /// The amount is a string, so callers must parse it before doing any arithmetic.
        /// </summary>
        [DispId(5)]
        string PaidAmount { get; set; }
        [DispId(6)]
        string TraceNumber { get; set; }
        [DispId(7)]
        string SerialId { get; set; }
        [DispId(8)]
        string TxnDate { get; set; }
        [DispId(9)]
        string ReturnPAN { get; set; }
        [DispId(10)]
        string TerminalID { get; set; }
    }
}
