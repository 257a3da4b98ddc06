/*
 * Lists three text alignments; Right is zero, so it is the enum's default value.
 */
namespace Telbebex.Pc2Pos.Infrastructure
{
    public enum Alignment
    {
        Right = 0,
        Left = 1,
        Center = 2
    }
}
