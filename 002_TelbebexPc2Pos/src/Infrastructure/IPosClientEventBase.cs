/*
 * Lists the three notifications (card swipe, error and transaction result) as IDispatch methods
 * with DispIds 1 to 3, each with the same parameters as its matching delegate type.
 */
using System.Runtime.InteropServices;

namespace Telbebex.Pc2Pos.Infrastructure
{
    [ComVisible(true)]
    [Guid("1A5D58C7-1C27-4DFF-8C8F-F5876FF93C69")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IPosClientEventBase
    {
        [DispId(1)]
        void CardSwiped(IPCPOS sender, CardSwipedEventArgs e);
        [DispId(2)]
        void ErrorReceived(IPCPOS sender, ErrorReceivedEventArgs e);
        [DispId(3)]
        void PosResultReceived(IPCPOS sender, PosResultEventArgs e);
    }
}
