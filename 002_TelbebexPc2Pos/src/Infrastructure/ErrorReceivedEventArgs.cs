/*
 * Carries one error report to ErrorReceived handlers. It is COM-visible with no class interface,
 * so COM callers reach its values only through IErrorReceivedEventArgs. The constructor takes
 * authorization id, code, description and terminal id in that order, which differs from the
 * property order, so arguments must follow the constructor.
 */
using System;
using System.Runtime.InteropServices;

namespace Telbebex.Pc2Pos.Infrastructure
{
    /// <summary>
    /// AuthorizationId and TerminalId are "0" when the error comes before any card was swiped.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    public class ErrorReceivedEventArgs : EventArgs, IErrorReceivedEventArgs
    {
        public ErrorReceivedEventArgs(string authorizationId, string errorCode, string errorDescription, string terminalId)
        {
            AuthorizationId = authorizationId;
            ErrorCode = errorCode;
            ErrorDescription = errorDescription;
            TerminalId = terminalId;
        }

        public string ErrorCode { get; set; }
        public string ErrorDescription { get; set; }
        public string AuthorizationId { get; set; }
        public string TerminalId { get; set; }
    }
}
