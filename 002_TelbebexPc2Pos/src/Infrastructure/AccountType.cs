/*
 * Names the two account modes that both Init overloads take as their first argument.
 */
namespace Telbebex.Pc2Pos.Infrastructure
{
    public enum AccountType
    {
        Single = 0,
        Share = 1
    }
}
