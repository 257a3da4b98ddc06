using System;
using RenmeRen;

namespace RenmeRenExample
{
    /// <summary>
    /// Writes one line through the DebugAppender of TelbebexConfig.config (written with its defaults in the working
    /// directory when missing). The line lands in "Log [TELBEBEX (PC to POS)]/Debug.log" beside this program.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            ITelbebexLog log = TelbebexLogManager.GetLogger("DebugAppender", LogType.Debug);
            log.InfoFormat("Example run at {0}: {1} items sold", DateTime.Now, 3);
            Console.WriteLine("Wrote to {0} beside the program", log.Appender.FileName);
        }
    }
}
