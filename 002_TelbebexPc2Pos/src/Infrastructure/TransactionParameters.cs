using System;

namespace Telbebex.Pc2Pos.Infrastructure
{
    /// <summary>
    /// One sale, created when a swipe is accepted. The amounts stay text as the terminal sends
    /// them; ReqAmount is the comma-separated request, with the total last in split mode.
    /// </summary>
    public class TransactionParameters
    {
        public TransactionParameters(string authorizationId)
        {
            TransactionUniqueId = Guid.NewGuid().ToString();
            AuthorizationId = authorizationId;
            CreatedDateTime = DateTime.Now;
        }

        public string TransactionUniqueId { get; private set; }
        public string AuthorizationId { get; set; }
        public DateTime CreatedDateTime { get; private set; }
        public string PAN { get; set; }
        public string TerminalId { get; set; }
        public string ReqAmount { get; set; }
        public string PaidAmount { get; set; }
        public string ResponseCode { get; set; }
        public string ResponseDescription { get; set; }
        public string TraceNumber { get; set; }
        public string SerialId { get; set; }
        public string TxnDate { get; set; }
    }
}
