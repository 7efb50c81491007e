/*
 * Checks two behaviours of Logger. Append writes a message only when its level reaches the given
 * threshold. A log file of 10 MiB found when a Logger is constructed is moved into a numbered file
 * in the current directory, and the log restarts.
 */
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

            // A DEBUG message with an INFO threshold is dropped, while an INFO message at INFO is
            // written.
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
            // The current folder is not the program's, as for a service.
            string programFolder = Directory.GetCurrentDirectory();
            string folder = Directory.CreateTempSubdirectory().FullName;
            Directory.SetCurrentDirectory(folder);
            string file = Path.GetTempFileName();
            string moved = Path.Combine(folder, "smtpMessage_1.log");
            // The file is exactly 10 * 1024 * 1024 = 10485760 bytes, the size the Logger moves
            // aside.
            File.WriteAllText(file, new string('x', 10 * 1024 * 1024));

            Logger logger = new Logger(file);
            logger.Append("fresh message", Logger.Priority.INFO, Logger.Priority.INFO);

            // The moved copy lands in the current directory, not beside the log file in the temp
            // folder, and keeps every byte.
            Assert.Equal(10 * 1024 * 1024, new FileInfo(moved).Length);
            string text = File.ReadAllText(file);
            // The restarted file opens with the export header before the new message.
            Assert.StartsWith("Exported email on", text);
            Assert.Contains("fresh message", text);

            File.WriteAllText(file, new string('y', 10 * 1024 * 1024));
            // Construction alone triggers the move, with no Append needed.
            new Logger(file);

            // The second move takes the next number, and smtpMessage_1.log still holds the x
            // content, so earlier copies are not overwritten.
            Assert.Equal(10 * 1024 * 1024, new FileInfo(Path.Combine(folder, "smtpMessage_2.log")).Length);
            Assert.StartsWith("x", File.ReadAllText(moved));
            // Restoring the old current directory first means the process is no longer inside the
            // folder being deleted.
            Directory.SetCurrentDirectory(programFolder);
            Directory.Delete(folder, true);
            File.Delete(file);
        }
    }
}
