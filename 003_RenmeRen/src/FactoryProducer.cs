/*
 * Builds file loggers from an XML configuration file. TelbebexLogManager.GetLogger reads the file
 * named by the shared ConfigFileName, writing a built-in default first if it is missing. It then
 * asks FactoryProducer for the logger class matching the requested LogType and attaches a new
 * TelbebexAppender filled from the matching element under log4net. TelbebexDebugLog formats each
 * message, lays it out with the appender's conversion pattern through Utility.FormatText, and
 * appends it to the appender's file beside the entry assembly.
 */
using System;
using System.Linq;
using System.Text;

namespace RenmeRen
{
    #region interface ITelbebexLog

    /// <summary>
    /// Appender is settable because GetLogger assigns it after the factory has built the logger
    /// with a null appender.
    /// </summary>
    public interface ITelbebexLog
    {
        TelbebexAppender Appender { get; set; }
        LogType LogType { get; set; }
        void ErrorFormat(string format, params object[] args);

        void InfoFormat(string format, params object[] args);
    }

    #endregion

    #region enum LogType

    public enum LogType
    {
        Error = 0,
        Info = 1,
        Debug = 2
    }

    #endregion

    #region class FactoryProducer

    public class FactoryProducer
    {
        /// <summary>
        /// Maps each LogType to its logger class, passing the same LogType through together with a
        /// null appender that GetLogger replaces; an integer cast to LogType outside 0–2 reaches
        /// the final branch and yields null.
        /// </summary>
        public static ITelbebexLog getFactory(LogType choice)
        {
            if (choice == LogType.Error)
                return new TelbebexErrorLog(LogType.Error, null);
            else if (choice == LogType.Info)
                return new TelbebexInfoLog(LogType.Info, null);
            else if (choice == LogType.Debug)
                return new TelbebexDebugLog(LogType.Debug, null);
            else
                return null;
        }
    }

    #endregion

    #region Telbebex InfoLog

    public partial class TelbebexInfoLog : ITelbebexLog
    {
        public TelbebexInfoLog(LogType logType, TelbebexAppender appender)
        {
            LogType = logType;
            Appender = appender;
        }

        public void ErrorFormat(string format, params object[] args)
        {
        }

        public TelbebexAppender Appender { get; set; }

        public LogType LogType { get; set; }
    }

    #endregion

    #region Telbebex ErrorLog

    public partial class TelbebexErrorLog : ITelbebexLog
    {
        public TelbebexErrorLog(LogType logType, TelbebexAppender appender)
        {
            LogType = logType;
            Appender = appender;
        }


        public void ErrorFormat(string format, params object[] args)
        {
        }

        public TelbebexAppender Appender { get; set; }

        public LogType LogType { get; set; }
    }

    #endregion

    #region Telbebex DebugLog

    public class TelbebexDebugLog : ITelbebexLog
    {
        /// <summary>
        /// Appender may be null here; ErrorFormat checks it on every call, so the logger can only
        /// write once an appender has been attached.
        /// </summary>
        public TelbebexDebugLog(LogType logType, TelbebexAppender appender)
        {
            LogType = logType;
            Appender = appender;
        }

        #region public methods

        public void ErrorFormat(string format, params object[] args)
        {
            // A logger used without an appender is reported as a configuration problem instead of
            // writing anywhere.
            if (Appender == null)
                throw new System.IO.FileLoadException(string.Format("Wrong configuration file"));
            var formattedString = string.Format(format, args);
            // The path is rooted at the entry assembly's folder, not the working directory, so
            // with the default DebugAppender the file is <assembly folder>\Log [TELBEBEX (PC to
            // POS)]\Debug.log, and CreateEditFile creates that subfolder.
            var _Path = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location);
            _Path = _Path + @"\" + Appender.FileName;
            // format and args go through string.Format first, so braces in format must be valid
            // placeholders; the result is then laid out by the appender's conversionPattern.
            formattedString = Utility.FormatText(formattedString, Appender.ConversionPattern);
            // CreateEditFile returns false only after its retries are used up on IO errors; that
            // is turned into an exception here.
            if (!Utility.CreateEditFile(_Path, formattedString))
                throw new System.IO.FileLoadException(string.Format("App Couldnt write in configuration file"));
        }

        public void InfoFormat(string format, params object[] args)
        {
            // Info messages go to the same file and layout as errors.
            ErrorFormat(format, args);
        }

        #endregion

        #region public properties

        public TelbebexAppender Appender { get; set; }

        public LogType LogType { get; set; }

        #endregion
    }

    #endregion

    #region class TelbebexLogManager

    public class TelbebexLogManager
    {
        /// <summary>
        /// Written verbatim to disk when the config file is missing; GetLogger reads only the file,
        /// encoding and layout children of its DebugAppender, TxnAppender and ErrorAppender
        /// elements.
        /// </summary>
        private static readonly string _InitialConfigValue = "<?xml version=\"1.0\"?>  <configuration>    <configSections>      <section name=\"log4net\" type=\"log4net.Config.Log4NetConfigurationSectionHandler, log4net\" />    </configSections>    <appSettings>      <add key=\"MinimumAmount\" value=\"1000\" />      <add key=\"AuthorizationId\" value=\"000001\"/>    </appSettings>    <log4net>      <appender name=\"DebugAppender\" type=\"log4net.Appender.RollingFileAppender\">        <file value=\"Log [TELBEBEX (PC to POS)]\\Debug.log\" />        <appendToFile value=\"true\" />        <rollingStyle value=\"Date\"/>        <maximumFileSize value=\"40000KB\" />       <maxSizeRollBackups value=\"2\" />        <staticLogFileName value=\"true\"/>       <encoding value=\"utf-8\"/>        <layout type=\"log4net.Layout.PatternLayout\">          <conversionPattern value=\"[%date]%newline%message%newline%newline\" />        </layout>      </appender>      <logger name=\"DebugLogger\">        <level value=\"DEBUG\" />        <appender-ref ref=\"DebugAppender\" />      </logger>      <appender name=\"TxnAppender\" type=\"log4net.Appender.RollingFileAppender\">        <file value=\"Log [TELBEBEX (PC to POS)]\\Txn.log\" />        <appendToFile value=\"true\" />        <rollingStyle value=\"Date\"/>        <maximumFileSize value=\"40000KB\" />        <maxSizeRollBackups value=\"2\" />        <staticLogFileName value=\"true\"/>        <encoding value=\"utf-8\"/>        <layout type=\"log4net.Layout.PatternLayout\">          <conversionPattern value=\"[%date] %newline%message%newline%newline\" />        </layout>      </appender>      <logger name=\"TxnLogger\">        <level value=\"DEBUG\" />        <appender-ref ref=\"TxnAppender\" />      </logger>      <appender name=\"ErrorAppender\" type=\"log4net.Appender.RollingFileAppender\">        <file value=\"Log [TELBEBEX (PC to POS)]\\Error.log\" />        <lockingModel type=\"log4net.Appender.FileAppender+MinimalLock\" />        <appendToFile value=\"true\" />        <encoding value=\"utf-8\" />        <maxSizeRollBackups value=\"0\" />        <maximumFileSize value=\"800KB\" />        <rollingStyle value=\"Size\" />        <staticLogFileName value=\"true\" />        <layout type=\"log4net.Layout.PatternLayout\">          <conversionPattern value=\"[%date]  %newline%message%newline\" />        </layout>      </appender>      <logger name=\"ErrorLogger\">        <level value=\"DEBUG\" />       <appender-ref ref=\"ErrorAppender\" />      </logger>    </log4net>  </configuration> ";
        /// <summary>
        /// Returns the raw text and the parsed document; the name resolves against the current
        /// working directory, and an existing file is never overwritten with initialValue.
        /// </summary>
        private static string ReadConfigFile(string configFileName, string initialValue, out System.Xml.XmlDocument doc)
        {
            string configValue;

            if (string.IsNullOrEmpty(configFileName))
                configFileName = "TelbebexConfig.config";
            System.IO.FileInfo fileInfo = new System.IO.FileInfo(configFileName);
            // The default is written only when the file is missing and a default is given;
            // otherwise a missing file reaches the exception below.
            if (!(fileInfo.Exists) && !string.IsNullOrEmpty(initialValue))
            {

                using (System.IO.StreamWriter writer = new System.IO.StreamWriter(configFileName, false, System.Text.Encoding.UTF8))
                {
                    writer.Write(initialValue);
                }
            }

            if (System.IO.File.Exists(configFileName) == false)
            {
                throw new System.IO.FileLoadException(string.Format("The configuration file {0} does not exist", configFileName));
            }
            else
            {
                configValue = System.IO.File.ReadAllText(configFileName);
                doc = new System.Xml.XmlDocument();
                // LoadXml throws on malformed content, so a broken file fails GetLogger.
                doc.LoadXml(configValue);
                return configValue;
            }
        }

        /// <summary>
        /// Shared by every GetLogger call; null or empty selects TelbebexConfig.config.
        /// </summary>
        public static string ConfigFileName { get; set; }

        /// <summary>
        /// The config file is read and parsed on each call. name is compared case-insensitively
        /// with the first attribute of each child of log4net, so "debugappender" fills FileName,
        /// Encoding and ConversionPattern from the default file, while a name with no match leaves
        /// them null.
        /// </summary>
        public static ITelbebexLog GetLogger(string name, LogType logType)
        {
            System.Xml.XmlDocument configFile;
            ReadConfigFile(ConfigFileName, _InitialConfigValue, out configFile);


            ITelbebexLog repositoryLogger = FactoryProducer.getFactory(logType);
            TelbebexAppender telbebexAppender = new TelbebexAppender();
            repositoryLogger.Appender = telbebexAppender;
            telbebexAppender.AppenderName = name;
            foreach (System.Xml.XmlNode node in configFile.DocumentElement.ChildNodes)
                if (node.Name == "log4net")
                {
                    foreach (System.Xml.XmlNode logMode in node.ChildNodes)
                    {
                        // Every child of log4net, logger elements included, needs at least one
                        // attribute or the whole lookup fails.
                        if (logMode.Attributes.Count < 1)
                            throw new Exception("The configuration file does not have appropriate format");
                        else if (logMode.Attributes[0].Value.ToLower() == name.ToLower())
                        {
                            foreach (System.Xml.XmlNode data in logMode.ChildNodes)
                            {
                                // Only the first attribute of each child is read, so value must
                                // come first; a layout of another type is ignored and leaves
                                // ConversionPattern null.
                                if (data.Name == "file")
                                    telbebexAppender.FileName = data.Attributes[0].Value;
                                else if (data.Name == "encoding")
                                    telbebexAppender.Encoding = data.Attributes[0].Value;
                                else if (data.Name == "layout" && data.Attributes[0].Value == "log4net.Layout.PatternLayout")
                                {
                                    foreach (System.Xml.XmlNode conversionPatternNode in data.ChildNodes)
                                        if (conversionPatternNode.Name == "conversionPattern")
                                            telbebexAppender.ConversionPattern = conversionPatternNode.Attributes[0].Value;
                                }

                            }
                        }
                    }
                    // Only the first log4net element is scanned.
                    break;
                }


            return repositoryLogger;
        }

    }

    #endregion
}
