/*
 * Keeps a plain-text log at a caller-given path and rotates it into numbered archive files named
 * after "smtpMessage" in the process's current directory. The constructor fixes the shared path,
 * rebuilds the archive index from that directory and runs a size check. Append repeats the check
 * when at least ten minutes have passed on the clock's minute field. Each check first deletes the
 * lowest-numbered archive once all matching files reach 90 MB, then archives and empties the live
 * file once it reaches 10 MB. All of this state is static, so every Logger instance shares it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace CSharpServer {
    public class Logger
    {

        /// <summary>
        /// Lower numbers are more severe. Append writes a message only when the threshold is
        /// numerically at least the message level, so a TURNOFF (-1) threshold passes none of these
        /// levels and an OFF (200) threshold passes all of them.
        /// </summary>
        public enum Priority
        {
            OFF = 200,
            DEBUG = 100,
            INFO = 75,
            WARN = 50,
            ERROR = 25,
            FATAL = 0,
            TURNOFF = -1

        }

       /// <summary>
       /// Static, so the most recently constructed Logger decides the file that every instance
       /// writes to and measures.
       /// </summary>
       static string logFilePath;
       static string smtpMessageFile = "smtpMessage.log";

        static DateTime lastCheckedTime;
        /// <summary>
        /// Numeric suffixes of the archive files that exist, such as 4 for smtpMessage_4.log. Min
        /// and max lookups and the cleanup step keep it in step with the disk.
        /// </summary>
        static List<int> IndexList = new List<int>();

        /// <summary>
        /// The file is created empty when missing, so the size check below can open it. The index
        /// is rebuilt from the directory on every construction.
        /// </summary>
        public Logger(string filePath)
        {  
            logFilePath = filePath;

            if (!File.Exists(logFilePath))
            {
                File.Create(logFilePath).Close();
            }

            IndexList = getIndexList();
            renameLogFileIfTooBig();
        }

        private static void renameLogFileIfTooBig()
        {
            // Restarts the ten-minute window that Append measures against.
            lastCheckedTime = DateTime.Now;
                   
            // Cleanup runs before the size check, so an archive made in this call is counted only
            // on the next check.
            removeTheEarliestLogFileIfTotalReaches(90);//smtp log file

            long Size = getFileSize(logFilePath);

            // Integer division in whole megabytes: 10,485,760 bytes gives 10 and triggers
            // rotation, while 10,485,759 bytes gives 9 and does not.
            long sizeInMB = (Size / 1024) / 1024;         

            if (sizeInMB >= 10)
            {
                int newIndex = getMaxIndex() + 1;               
                IndexList.Add(newIndex);

                // The archive name comes from smtpMessageFile, not from logFilePath, and resolves
                // against the current directory. If the highest index is 3, this gives
                // smtpMessage_4.log.
                string newFilePath = smtpMessageFile.Split('.')[0] + "_" + newIndex.ToString() + ".log";
                File.Create(newFilePath).Close();
                // Copy, delete, then recreate leaves the live path as an empty file that later
                // appends continue to use.
                File.Copy(logFilePath, newFilePath, true);

                File.Delete(logFilePath);
                File.Create(logFilePath).Close();             
            }    
        }

        private static long getFileSize(string filePath)
        {
            long size = 0;

            // FileMode.Append creates the file when it is missing, so the size is 0 for a path
            // that did not exist. The stream is opened only to read Length.
            FileStream fileStream = File.Open(filePath, FileMode.Append);
            size = fileStream.Length;
            fileStream.Close();

            return size;
        }


        public void Append(string message, Priority level,Priority logPriorityLevel)
        {
            // Compares minute fields only, wrapping across the hour. From 10:55 to 11:03 gives 3 -
            // 55 = -52, then +60 = 8, so no check runs. Whole hours cannot be seen this way.
            int minutes = (DateTime.Now.Minute - lastCheckedTime.Minute);
            if (minutes < 0)
            {
                minutes = minutes + 60;
            }
            if (minutes >= 10)
            {
                renameLogFileIfTooBig();
            }           

            // With an INFO (75) threshold, messages at INFO, WARN, ERROR or FATAL are written and
            // DEBUG (100) is skipped.
            if (logPriorityLevel >= level)
            {
                StreamWriter writer = null;
                // Both open and write failures are swallowed, so Append never reports an error.
                // The finally block closes whatever writer was opened.
                try
                {
                    writer = File.AppendText(logFilePath);
                    try
                    {
                        writer.WriteLine("Exported email on : {0} : ", DateTime.Now.ToString());
                        writer.WriteLine(message);
                        writer.WriteLine("-------------------------------");                       
                        writer.Flush();
                    }
                    catch (Exception)
                    {
                    }
                }
                catch (Exception)
                {
                }
                finally
                {
                    if (writer != null)
                        writer.Close();                   
                } 
            }            
        }

        private static void removeTheEarliestLogFileIfTotalReaches(long MaxSizeInMB)
        {
            long totalSize = 0;
            // The sum includes smtpMessage.log itself as well as every numbered archive.
            List<string> logFiles = getAllSmtpMessageLogFiles();

            foreach (string fpath in logFiles)
            {
                totalSize += getFileSize(fpath);
            }

            if (((totalSize / 1024) / 1024) >= MaxSizeInMB)
            {               
                // At most one archive is removed per call, even if the total is still over the
                // limit afterwards.
                int minIndex = getMinIndex();
                string filePath = smtpMessageFile.Split('.')[0] + "_" + minIndex.ToString() + ".log";
                IndexList.Remove(minIndex);

                File.Delete(filePath);
            }          
        }

        private static int getMinIndex()
        {
            // An empty list returns 1000, which names a file that may not exist.
            int min = 1000;
            foreach (int i in IndexList)
            {
                min = Math.Min(min, i);
            }

            return min;
        }

        private static int getMaxIndex()
        {
            // An empty list returns 0, so the first archive gets index 1.
            int max = 0;
            foreach (int i in IndexList)
            {
                max = Math.Max(max, i);
            }
            return max;
        }

        private static List<int> getIndexList()
        {
            List<int> indexList = new List<int>();
            List<string> logFiles = getAllSmtpMessageLogFiles();

            foreach (string fileName in logFiles)
            {
                if (!fileName.Equals(smtpMessageFile))
                {
                    // "smtpMessage_12.log" splits to "smtpMessage_12", then to "12". A matching
                    // name with no number after the first underscore throws here and from the
                    // constructor.
                    int index = Convert.ToInt32(fileName.Split('.')[0].Split('_')[1]);                    
                    indexList.Add(index);
                }
            }
            return indexList;
        }

        private static List<string> getAllSmtpMessageLogFiles()
        {
            List<string> logFilesNames = new List<string>();
            // The search uses the process's current directory, whatever folder logFilePath points
            // to.
            string currentDirectory = Directory.GetCurrentDirectory();

            string[] filePaths = Directory.GetFiles(currentDirectory);

            foreach (string fullName in filePaths)
            {
                string f = Path.GetFileName(fullName);

                // Matches by prefix and extension, so smtpMessage.log and smtpMessage_N.log both
                // qualify.
                if (f.EndsWith(".log") && f.StartsWith(smtpMessageFile.Split('.')[0]))
                {
                    logFilesNames.Add(f);
                }
                
            }
            return logFilesNames;
        }

    }
}
