/*
 * Receipt copies: Customer (zero, the default), Merchant, or Both.
 */
namespace Telbebex.Pc2Pos.Infrastructure
{
    public enum ReceiptType
    {
        Customer = 0,
        Merchant = 1,
        Both = 2
    }
}
