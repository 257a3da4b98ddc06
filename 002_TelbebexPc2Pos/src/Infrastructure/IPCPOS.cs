using System.Collections.Generic;

namespace Telbebex.Pc2Pos.Infrastructure
{
    /// <summary>
    /// What the serial client and the LAN client share. The events pass the client that raised
    /// them as sender.
    /// </summary>
    public interface IPCPOS
    {
        ClientLanguage Language { get; set; }

        event CardSwipedDelegate CardSwiped;
        event ErrorReceivedDelegate ErrorReceived;
        event PosResultReceivedDelegate PosResultReceived;

        bool WaitForPos(int timeout);
        bool SendAmount(string amount, string authorizationId, List<PrintItemResult> printList, int timeout);
        bool SendAmount(List<string> amount, string authorizationId, List<PrintItemResult> printList, int timeout);
        void Dispose();
    }
}
