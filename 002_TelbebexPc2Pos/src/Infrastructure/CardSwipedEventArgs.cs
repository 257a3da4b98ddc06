using System;
using System.Runtime.InteropServices;

namespace Telbebex.Pc2Pos.Infrastructure
{
    /// <summary>
    /// The third constructor value has no property: DispId 3 of ICardSwipedEventArgs is kept free.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    public class CardSwipedEventArgs : EventArgs, ICardSwipedEventArgs
    {
        public CardSwipedEventArgs(string cardNumber, string terminalId, string reserved, string authorizationId)
        {
            CardNumber = cardNumber;
            TerminalId = terminalId;
            AuthorizationId = authorizationId;
        }

        public string CardNumber { get; set; }
        public string TerminalId { get; set; }
        public string AuthorizationId { get; set; }
    }
}
