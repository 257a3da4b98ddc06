namespace Telbebex.Pc2Pos.Infrastructure
{
    /// <summary>
    /// One receipt line. Item and Value may have at most 25 characters each (SendAmount).
    /// </summary>
    public class PrintItemResult
    {
        public string Item { get; set; }
        public string Value { get; set; }
    }
}
