namespace RenmeRen
{
    /// <summary>
    /// Info and Error loggers write nothing; only TelbebexDebugLog writes to its appender file.
    /// </summary>
    public partial class TelbebexInfoLog
    {
        public void InfoFormat(string format, params object[] args)
        {
        }
    }

    public partial class TelbebexErrorLog
    {
        public void InfoFormat(string format, params object[] args)
        {
        }
    }
}
