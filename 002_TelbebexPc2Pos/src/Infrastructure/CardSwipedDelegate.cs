/*
 * Callback shape for card-swipe notifications, taking the IPCPOS sender and CardSwipedEventArgs,
 * the same parameters as CardSwiped in IPosClientEventBase.
 */
namespace Telbebex.Pc2Pos.Infrastructure
{
    public delegate void CardSwipedDelegate(IPCPOS sender, CardSwipedEventArgs e);
}
