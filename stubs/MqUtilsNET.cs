// Stand-in for MqUtilsNET, a library of the connector's maker that is not in this project:
// only the members the connector calls, written from its callers. The Windows event log is
// replaced by one line per message on standard error.
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace MqUtilsNET
{
    /// <summary>
    /// Log of the connector: a message is written when its level is within the level in force.
    /// </summary>
    public static class MqEventLog
    {
        public enum EventLogLevel
        {
            Error = 1,
            Warning = 2,
            Informational = 3,
            Detailed = 4
        }

        public static int CurrentLogLevel { get; private set; }

        public static void SetLogLevel(int level)
        {
            CurrentLogLevel = level;
        }

        public static void LogInformation(string message, EventLogLevel level = EventLogLevel.Informational)
        {
            Write(level, message);
        }

        public static void LogWarning(string message)
        {
            Write(EventLogLevel.Warning, message);
        }

        public static void LogError(Exception ex)
        {
            Write(EventLogLevel.Error, ex.ToString());
        }

        private static void Write(EventLogLevel level, string message)
        {
            if ((int)level <= CurrentLogLevel)
            {
                Console.Error.WriteLine(DateTime.Now.ToString("s") + " " + level + ": " + message);
            }
        }
    }

    public static class XML
    {
        /// <summary>
        /// Read an ADO.NET XML file with the schema it holds, else an inferred one.
        /// </summary>
        public static DataSet XMLADOFileToDataSet(string file)
        {
            DataSet ds = new DataSet();

            ds.ReadXml(file);

            return ds;
        }
    }

    public static class MqFileUtils
    {
        public static void DeleteFiles(string dir, string pattern, SearchOption option)
        {
            foreach (string file in Directory.GetFiles(dir, pattern, option))
            {
                File.Delete(file);
            }
        }
    }

    public class VNProcess
    {
        /// <summary>
        /// Run a command and wait for it if asked. Success when it exits with 0.
        /// </summary>
        public bool RunCommand(string command, string parameters, bool wait)
        {
            ProcessStartInfo info = new ProcessStartInfo(command.Trim('"'), parameters);
            info.UseShellExecute = false;

            using (Process ps = Process.Start(info))
            {
                if (!wait)
                {
                    return true;
                }

                ps.WaitForExit();

                return ps.ExitCode == 0;
            }
        }
    }

    public static class VNString
    {
        public static string SurroundQuote(string s)
        {
            return "\"" + s + "\"";
        }

        public static string SurroundSingleQuote(string s)
        {
            return "'" + s + "'";
        }
    }

    public static class MqCenUtils
    {
        public static string URLEncode(string s)
        {
            return Uri.EscapeDataString(s);
        }

        public static string BracketString(string s)
        {
            return "[" + s + "]";
        }
    }

    /// <summary>
    /// Times each started section and logs its time and messages; Finish logs the total.
    /// </summary>
    public class Profiler
    {
        bool _enabled;
        Stopwatch _total = Stopwatch.StartNew();
        Stopwatch _section = new Stopwatch();
        string _sectionName;
        StringBuilder _messages = new StringBuilder();

        public Profiler(bool enabled)
        {
            _enabled = enabled;
        }

        public void Start(string name)
        {
            _sectionName = name;
            _messages.Clear();
            _section.Restart();
        }

        public void Message(string text)
        {
            _messages.AppendLine(text);
        }

        public void Stop()
        {
            _section.Stop();

            if (_enabled)
            {
                MqEventLog.LogInformation("Profiler, " + _sectionName + ": " + _section.ElapsedMilliseconds + " ms\n" + _messages);
            }
        }

        public void Finish()
        {
            if (_enabled)
            {
                MqEventLog.LogInformation("Profiler, total: " + _total.ElapsedMilliseconds + " ms");
            }
        }
    }

    public static class Crypto
    {
        /// <summary>
        /// AES with a key derived from key; Base64 of the salt, the IV and the cipher text.
        /// </summary>
        public static string Encrypt(string text, string key)
        {
            using (Aes aes = Aes.Create())
            using (Rfc2898DeriveBytes derived = new Rfc2898DeriveBytes(key, 16, 10000))
            using (MemoryStream output = new MemoryStream())
            {
                aes.Key = derived.GetBytes(32);
                output.Write(derived.Salt, 0, 16);
                output.Write(aes.IV, 0, aes.IV.Length);

                using (CryptoStream cs = new CryptoStream(output, aes.CreateEncryptor(), CryptoStreamMode.Write))
                {
                    byte[] plain = Encoding.UTF8.GetBytes(text);
                    cs.Write(plain, 0, plain.Length);
                }

                return Convert.ToBase64String(output.ToArray());
            }
        }
    }
}
