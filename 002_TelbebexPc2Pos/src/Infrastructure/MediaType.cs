/*
 * Connection kinds start at 1, so the zero default matches neither COM nor Network.
 */
namespace Telbebex.Pc2Pos.Infrastructure
{
    public enum MediaType
    {
        COM = 1,
        Network = 2
    }
}
