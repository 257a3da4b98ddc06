/*
 * Packages a sale's outcome for PosResultReceived handlers. COM callers reach it only through
 * IPosResultEventArgs, since no class interface is generated. The constructor copies nine values
 * from a TransactionParameters and adds the success flag. PAN and TerminalId come out as ReturnPAN
 * and TerminalID, while TransactionUniqueId, CreatedDateTime and ReqAmount are not carried. A null
 * transaction throws at the first property read.
 */
using System;
using System.Runtime.InteropServices;

namespace Telbebex.Pc2Pos.Infrastructure
{
    /// <summary>
    /// A copy of the transaction as it stood when the terminal's EOT arrived.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    public class PosResultEventArgs : EventArgs, IPosResultEventArgs
    {
        public PosResultEventArgs(bool isSuccessful, TransactionParameters transaction)
        {
            IsSuccessful = isSuccessful;
            AuthorizationId = transaction.AuthorizationId;
            ResponseCode = transaction.ResponseCode;
            ResponseDescription = transaction.ResponseDescription;
            PaidAmount = transaction.PaidAmount;
            TraceNumber = transaction.TraceNumber;
            SerialId = transaction.SerialId;
            TxnDate = transaction.TxnDate;
            ReturnPAN = transaction.PAN;
            TerminalID = transaction.TerminalId;
        }

        public bool IsSuccessful { get; set; }
        public string AuthorizationId { get; set; }
        public string ResponseCode { get; set; }
        public string ResponseDescription { get; set; }
        public string PaidAmount { get; set; }
        public string TraceNumber { get; set; }
        public string SerialId { get; set; }
        public string TxnDate { get; set; }
        public string ReturnPAN { get; set; }
        public string TerminalID { get; set; }
    }
}
