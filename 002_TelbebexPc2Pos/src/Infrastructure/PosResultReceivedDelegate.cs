/*
 * Callback shape for transaction results, with the same parameters as PosResultReceived in
 * IPosClientEventBase.
 */
namespace Telbebex.Pc2Pos.Infrastructure
{
    public delegate void PosResultReceivedDelegate(IPCPOS sender, PosResultEventArgs e);
}
