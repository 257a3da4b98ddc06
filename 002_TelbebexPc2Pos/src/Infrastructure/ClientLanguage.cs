/*
 * Selects Persian (zero, the default) or English, and is passed to Init as the second argument.
 */
namespace Telbebex.Pc2Pos.Infrastructure
{
    public enum ClientLanguage
    {
        Persian = 0,
        English = 1
    }
}
