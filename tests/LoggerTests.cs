using System.IO;
using CSharpServer;
using Xunit;

namespace CSharpServer.Tests
{
    public class LoggerTests
    {
        [Fact]
        public void AppendWritesOnlyMessagesTheLoggedLevelReaches()
        {
            string file = Path.GetTempFileName();
            Logger logger = new Logger(file);

            logger.Append("debug message", Logger.Priority.DEBUG, Logger.Priority.INFO);
            logger.Append("info message", Logger.Priority.INFO, Logger.Priority.INFO);

            string text = File.ReadAllText(file);
            Assert.DoesNotContain("debug message", text);
            Assert.Contains("info message", text);
            File.Delete(file);
        }

        [Fact]
        public void FileOfTenMegabytesIsMovedAsideAndStartedAfresh()
        {
            string file = Path.GetTempFileName();
            string moved = Path.Combine(Directory.GetCurrentDirectory(), "smtpMessage_1.log");
            File.WriteAllText(file, new string('x', 10 * 1024 * 1024));

            Logger logger = new Logger(file);
            logger.Append("fresh message", Logger.Priority.INFO, Logger.Priority.INFO);

            Assert.Equal(10 * 1024 * 1024, new FileInfo(moved).Length);
            string text = File.ReadAllText(file);
            Assert.StartsWith("Exported email on", text);
            Assert.Contains("fresh message", text);
            File.Delete(moved);
            File.Delete(file);
        }
    }
}
