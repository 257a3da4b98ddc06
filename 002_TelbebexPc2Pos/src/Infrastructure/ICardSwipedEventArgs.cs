/*
 * Exposes a swipe's card number, terminal id and authorization id to COM clients as read-write
 * IDispatch properties, so late-bound callers reach each one by its DispId.
 */
using System.Runtime.InteropServices;

namespace Telbebex.Pc2Pos.Infrastructure
{
    [ComVisible(true)]
    [Guid("3AE89689-75EB-45AB-9487-87AB94322111")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface ICardSwipedEventArgs
    {
        [DispId(1)]
        string CardNumber { get; set; }
        [DispId(2)]
        string TerminalId { get; set; }
        /// <summary>
        /// The DispIds skip 3, so late-bound callers must use 4 for AuthorizationId.
        /// </summary>
        [DispId(4)]
        string AuthorizationId { get; set; }
    }
}
