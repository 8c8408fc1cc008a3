/*
 * Appends each text as one line to YsDynamics365Plugin.log, in a folder that starts as the working
 * directory and can be changed by SetLogPath. Past 5 MB (10 * 1024 * 1024 / 2 = 5,242,880 bytes)
 * the file is renamed to YsDynamics365Plugin2.log, replacing any older copy, so at most two files
 * exist.
 */
using System;
using System.IO;

namespace YsDynamics365Plugin
{
    class LogHelper
    {
        static string logPath = Environment.CurrentDirectory;
        public static void Log(string data, bool debug)
        {
            string path = logPath + "\\YsDynamics365Plugin.log";
            // Debug lines are written only while a YsDynamics365PluginDebug file exists in the
            // current working directory, even when logPath points elsewhere.
            if (debug && !File.Exists(Environment.CurrentDirectory + @"\YsDynamics365PluginDebug"))
            {
                return;
            }

            FileInfo fileInfo = new FileInfo(path);
            if (fileInfo.Exists && (fileInfo.Length > (10 * 1024 * 1024 / 2))) //大于5M则另起一个日志文件
            {
                var destPath = logPath + "\\YsDynamics365Plugin2.log";
                if (File.Exists(destPath))
                {
                    File.Delete(destPath);
                }
                File.Move(path, destPath);
            }

            StreamWriter sw = new StreamWriter(path, true);
            sw.Write(data + "\r\n");
            sw.Flush();
            sw.Close();
        }

        public static void SetLogPath(string path)
        {
            // A folder that does not exist is ignored and the previous path is kept.
            if (Directory.Exists(path))
            {
                logPath = path;
            }

        }
    }
}
