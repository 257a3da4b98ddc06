/*
 * Publishes an error's code and description to COM clients as read-write string properties with
 * the fixed IDispatch ids 1 and 2.
 */
using System.Runtime.InteropServices;

namespace Telbebex.Pc2Pos.Infrastructure
{
    [ComVisible(true)]
    [Guid("47BF47A5-0214-45AD-8494-BCF4E226B711")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IErrorReceivedEventArgs
    {
        [DispId(1)]
        string ErrorCode { get; set; }
        [DispId(2)]
        string ErrorDescription { get; set; }
    }
}
