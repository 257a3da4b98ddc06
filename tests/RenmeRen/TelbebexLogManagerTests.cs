/*
 * Checks TelbebexLogManager and the RenmeRen helpers. Each test points ConfigFileName at a file in
 * its own temp folder, gets a logger by appender name and log type, writes through it, and checks
 * which file received the text. The constructor sets the entry assembly and creates the folder.
 * Dispose sets ConfigFileName back to null and deletes the folder, so no test's config reaches the
 * next one. Further tests cover a config with a bad format, Utility.CreateEditFile, and a logger
 * taken straight from FactoryProducer.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using RenmeRen;
using Xunit;

namespace Tests.RenmeRen
{
    public class TelbebexLogManagerTests : IDisposable
    {
        /// <summary>
        /// xUnit builds one instance per test, so each test gets its own folder.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "renmeren-" + Guid.NewGuid().ToString("N"));

        public TelbebexLogManagerTests()
        {
            TestProgram.EnsureEntryAssembly();
            Directory.CreateDirectory(_folder);
        }

        public void Dispose()
        {
            // Null sends later loggers back to the default config.
            TelbebexLogManager.ConfigFileName = null;
            Directory.Delete(_folder, true);
        }

        private static string LogFile(string relative)
        {
            // Log files sit beside the entry assembly; the config's paths use backslashes (MONO_IOMAP maps them).
            var folder = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            // Splits on backslashes and joins the parts under the entry folder, so "Log [TELBEBEX
            // (PC to POS)]\Debug.log" becomes folder/Log [TELBEBEX (PC to POS)]/Debug.log.
            return Path.Combine(new[] { folder }.Concat(relative.Split('\\')).ToArray());
        }

        [Fact]
        public void DebugLoggerAppendsToTheAppenderFileOfTheDefaultConfig()
        {
            // The config does not exist yet. The check below shows that GetLogger writes a default
            // config there, and that config names DebugAppender.
            TelbebexLogManager.ConfigFileName = Path.Combine(_folder, "Missing.config");
            var marker = Guid.NewGuid().ToString("N");

            TelbebexLogManager.GetLogger("DebugAppender", LogType.Debug).InfoFormat("Sale {0} of {1}", marker, 1000);
            // The lowercase name finds the same appender, since both lines land in the one
            // Debug.log.
            TelbebexLogManager.GetLogger("debugappender", LogType.Debug).ErrorFormat("Error {0}", marker);

            Assert.Contains("<appender name=\"DebugAppender\"", File.ReadAllText(TelbebexLogManager.ConfigFileName));
            var log = File.ReadAllText(LogFile("Log [TELBEBEX (PC to POS)]\\Debug.log"));
            Assert.Contains("Sale " + marker + " of 1000", log);
            Assert.Contains("Error " + marker, log);
        }

        [Theory]
        [InlineData(LogType.Info)]
        [InlineData(LogType.Error)]
        public void InfoAndErrorLoggersWriteNothing(LogType logType)
        {
            // The config names an appender whose file lies in the temp folder, so a write would
            // show as Quiet.log.
            File.WriteAllText(TelbebexLogManager.ConfigFileName = Path.Combine(_folder, "Quiet.config"),
                "<configuration><log4net><appender name=\"QuietAppender\"><file value=\"" + Path.Combine(_folder, "Quiet.log") + "\" /></appender></log4net></configuration>");

            var logger = TelbebexLogManager.GetLogger("QuietAppender", logType);
            logger.InfoFormat("Sale {0}", 1);
            logger.ErrorFormat("Sale {0}", 1);

            // Info and Error loggers still take the appender's file name, yet create no file when
            // written to.
            Assert.Equal(Path.Combine(_folder, "Quiet.log"), logger.Appender.FileName);
            Assert.False(File.Exists(Path.Combine(_folder, "Quiet.log")));
        }

        [Fact]
        public void ChildOfLog4netWithoutAttributeIsRefused()
        {
            File.WriteAllText(TelbebexLogManager.ConfigFileName = Path.Combine(_folder, "Bad.config"),
                "<configuration><log4net><root /></log4net></configuration>");

            var error = Assert.Throws<Exception>(() => TelbebexLogManager.GetLogger("DebugAppender", LogType.Debug));
            // The exact message is pinned, so callers matching on it keep working.
            Assert.Equal("The configuration file does not have appropriate format", error.Message);
        }

        [Fact]
        public void FileNameWithoutABackslashIsWrittenAsAFile()
        {
            var file = Path.Combine(_folder, "Plain.log");

            // A bare file name is written as a file with one line ending in Environment.NewLine,
            // and the call returns true.
            Assert.True(Utility.CreateEditFile(file, "Sale 1"));
            Assert.Equal("Sale 1" + Environment.NewLine, File.ReadAllText(file));
        }

        [Fact]
        public void DebugLoggerWithoutAppenderThrows()
        {
            var logger = FactoryProducer.getFactory(LogType.Debug);

            // A logger from the factory with no appender set throws FileLoadException on its first
            // write.
            Assert.Throws<FileLoadException>(() => logger.InfoFormat("Sale {0}", 1));
        }
    }
}
