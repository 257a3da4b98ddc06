/*
 * Defines the COM-callable client calls: initialise over a serial port or a network endpoint, wait
 * for the terminal within a timeout, and send amounts along with print lines.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Telbebex.Pc2Pos.Infrastructure
{
    [ComVisible(true)]
    [Guid("1AD0731A-E84A-48D7-B5F8-56FF1B7A64D2")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IPosClientBase
    {
        [DispId(100)]
        bool Init(AccountType accountType, ClientLanguage language, string comPort);
        /// <summary>
        /// Differs from the first overload only in taking a listen port and IP in place of a COM
        /// port name; IDispatch callers reach it through DispId 101.
        /// </summary>
        [DispId(101)]
        bool Init(AccountType accountType, ClientLanguage language, int ListenPort, string IP);

        [DispId(112)]
        bool WaitForPos(int timeout);
        [DispId(113)]
        bool SendAmount(List<string> amount, string authorizationId, List<PrintItemResult> printList, int timeout);
    }
}
