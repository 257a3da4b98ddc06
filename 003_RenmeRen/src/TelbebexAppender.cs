/*
 * Holds the settings GetLogger reads from one appender element of the configuration.
 */
using System.Text;

namespace RenmeRen
{
    public class TelbebexAppender
    {
        public string AppenderName { get; set; }
        public string FileName { get; set; }
        public string Encoding { get; set; }
        public string ConversionPattern { get; set; }
    }
    
}
