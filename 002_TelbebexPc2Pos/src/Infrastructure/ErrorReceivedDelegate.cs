/*
 * Callback shape for error notifications, with the same parameters as ErrorReceived in
 * IPosClientEventBase.
 */
namespace Telbebex.Pc2Pos.Infrastructure
{
    public delegate void ErrorReceivedDelegate(IPCPOS sender, ErrorReceivedEventArgs e);
}
