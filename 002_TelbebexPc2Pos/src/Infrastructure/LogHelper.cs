namespace Infrastructure
{
    using RenmeRen;

    /// <summary>
    /// The Pc2Pos logs, written through RenmeRen to the Txn, Error and Debug appenders of its
    /// config file (written with its defaults when missing). All three are Debug loggers, since
    /// only those write.
    /// </summary>
    public static class LogHelper
    {
        public static readonly ITelbebexLog TxnLog = TelbebexLogManager.GetLogger("TxnAppender", LogType.Debug);
        public static readonly ITelbebexLog ErrorLog = TelbebexLogManager.GetLogger("ErrorAppender", LogType.Debug);
        public static readonly ITelbebexLog DebugLog = TelbebexLogManager.GetLogger("DebugAppender", LogType.Debug);
    }
}
