using System;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace VeldaNix.LibCs
{
    /// <summary>
    /// Logger with a static API (Debug, Trace...) and an instance API (debug, trace...) that adds a name and a context.
    /// Console output goes to stderr; a log file and a syslog server (UDP) may be opened as well.
    /// The text is formatted only when arguments are given.
    /// </summary>
    public class Logger
    {
        public enum Level
        {
            NONE = 0,
            None = NONE,
            OFF = NONE,
            Off = NONE,
            ERROR = 1,
            WARNING = 2,
            INFO = 3,
            TRACE = 4,
            trace = TRACE,
            DEBUG = 5
        }

        public static Level ConsoleLevel { get; set; } = Level.ERROR;
        public static bool ConsoleUseColors { get; set; } = true;
        public static bool ConsoleShowContext { get; set; }
        public static bool ConsoleShowTime { get; set; }

        private static readonly object locker = new object();
        private static Level fileLevel = Level.NONE;
        private static string filePath;
        private static bool fileDateInName;
        private static string fileCurrentName;
        private static StreamWriter fileWriter;
        private static Level sysLogLevel = Level.NONE;
        private static UdpClient sysLogClient;

        private readonly string name;
        private readonly string context;

        public Logger(string name) : this(name, null)
        {
        }

        public Logger(string name, string context)
        {
            this.name = name;
            this.context = context;
        }

        public Logger(object owner) : this(owner, null)
        {
        }

        public Logger(object owner, string context) : this(owner.GetType().FullName, context)
        {
        }

        public static Level IntToLevel(int level)
        {
            if (level <= 0)
                return Level.NONE;
            if (level > (int) Level.DEBUG)
                return Level.DEBUG;
            return (Level) level;
        }

        /// <summary>Accepts a level name (any case) or its number; an unknown text gives TRACE.</summary>
        public static Level StringToLevel(string level)
        {
            int i;
            Level l;
            if (int.TryParse(level, out i))
                return IntToLevel(i);
            if (Enum.TryParse(level, true, out l))
                return l;
            return Level.TRACE;
        }

        /// <summary>Picks the logging switches (-v, --verbose[=level], --verbose-time, --verbose-context, --no-verbose-color[s]) out of a command line.</summary>
        public static void ReadArgs(string[] args)
        {
            foreach (string arg in args)
            {
                if (arg == "-v" || arg == "--verbose")
                    ConsoleLevel = Level.TRACE;
                else if (arg.StartsWith("--verbose="))
                    ConsoleLevel = StringToLevel(arg.Substring(10));
                else if (arg == "--verbose-time")
                    ConsoleShowTime = true;
                else if (arg == "--verbose-context")
                    ConsoleShowContext = true;
                else if (arg == "--no-verbose-color" || arg == "--no-verbose-colors")
                    ConsoleUseColors = false;
            }
        }

        /// <summary>Opens the log file. With dateInName the date goes before the extension (a new file each day),
        /// and dated files older than purgeWeeks weeks are deleted (0: never).</summary>
        public static void OpenLogFile(Level level, string path, bool dateInName, int purgeWeeks)
        {
            lock (locker)
            {
                CloseLogFile();
                string dir = Path.GetDirectoryName(Path.GetFullPath(path));
                try
                {
                    Directory.CreateDirectory(dir);
                    if (dateInName && purgeWeeks > 0)
                    {
                        string pattern = Path.GetFileNameWithoutExtension(path) + "-*" + Path.GetExtension(path);
                        foreach (string old in Directory.GetFiles(dir, pattern))
                            if (File.GetLastWriteTime(old) < DateTime.Now.AddDays(-7 * purgeWeeks))
                                File.Delete(old);
                    }
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                    // The file is then opened (and fails) at each write; the program goes on without it.
                }
                filePath = path;
                fileDateInName = dateInName;
                fileLevel = level;
            }
        }

        private static void CloseLogFile()
        {
            if (fileWriter != null)
                fileWriter.Dispose();
            fileWriter = null;
            fileCurrentName = null;
        }

        /// <summary>Sends the messages up to the given level to a syslog server ("host" or "host:port", port 514 by default).</summary>
        public static void OpenSysLog(Level level, string server)
        {
            int port = 514;
            int colon = server.LastIndexOf(':');
            if (colon > 0 && int.TryParse(server.Substring(colon + 1), out port))
                server = server.Substring(0, colon);
            else
                port = 514;
            lock (locker)
            {
                if (sysLogClient != null)
                    sysLogClient.Close();
                sysLogClient = new UdpClient();
                try
                {
                    sysLogClient.Connect(server, port);
                    sysLogLevel = level;
                }
                catch (SocketException)
                {
                    sysLogLevel = Level.NONE;
                }
            }
        }

        private static void Write(Level level, string label, string source, string format, object[] args)
        {
            if (level > ConsoleLevel && level > fileLevel && level > sysLogLevel)
                return;
            string text = (args != null && args.Length > 0) ? string.Format(format, args) : format;
            DateTime now = DateTime.Now;
            lock (locker)
            {
                if (level <= ConsoleLevel)
                    try { WriteConsole(level, label, source, text, now); } catch (NotSupportedException) { } // the console is already closed at the process's exit
                if (level <= fileLevel)
                    WriteFile(string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1,-7} {2}{3}", now, label, source == null ? "" : "[" + source + "] ", text), now);
                if (level <= sysLogLevel)
                {
                    // RFC 3164: facility user (1), severity from the level
                    int severity = level == Level.ERROR ? 3 : level == Level.WARNING ? 4 : level == Level.INFO ? 6 : 7;
                    byte[] msg = Encoding.UTF8.GetBytes(string.Format("<{0}>{1} {2}: {3}{4}", 8 + severity, now.ToString("MMM dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture), AppDomain.CurrentDomain.FriendlyName, source == null ? "" : "[" + source + "] ", text));
                    try { sysLogClient.Send(msg, msg.Length); } catch (SocketException) { }
                }
            }
        }

        private static void WriteConsole(Level level, string label, string source, string text, DateTime now)
        {
            StringBuilder sb = new StringBuilder();
            if (ConsoleShowTime)
                sb.Append(now.ToString("HH:mm:ss.fff "));
            if (ConsoleShowContext && source != null)
                sb.Append("[" + source + "] ");
            sb.Append(text);
            bool colors = ConsoleUseColors && !Console.IsErrorRedirected;
            if (!colors)
            {
                Console.Error.WriteLine(sb.ToString());
                return;
            }
            ConsoleColor color = level == Level.ERROR ? ConsoleColor.Red : level == Level.WARNING ? ConsoleColor.Yellow : level == Level.INFO ? ConsoleColor.White : level == Level.TRACE ? ConsoleColor.Gray : ConsoleColor.DarkGray;
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                ConsoleColor saved = Console.ForegroundColor;
                Console.ForegroundColor = color;
                Console.Error.WriteLine(sb.ToString());
                Console.ForegroundColor = saved;
            }
            else
            {
                // Escape codes written on stderr itself, so that stdout stays clean.
                string ansi = color == ConsoleColor.Red ? "31" : color == ConsoleColor.Yellow ? "33" : color == ConsoleColor.White ? "1;37" : color == ConsoleColor.Gray ? "37" : "90";
                Console.Error.WriteLine("\x1b[" + ansi + "m" + sb.ToString() + "\x1b[0m");
            }
        }

        private static void WriteFile(string line, DateTime now)
        {
            string name = filePath;
            if (fileDateInName)
                name = Path.Combine(Path.GetDirectoryName(filePath), Path.GetFileNameWithoutExtension(filePath) + now.ToString("-yyyy-MM-dd") + Path.GetExtension(filePath));
            try
            {
                if (name != fileCurrentName)
                {
                    CloseLogFile();
                    fileWriter = new StreamWriter(name, true, Encoding.UTF8);
                    fileWriter.AutoFlush = true;
                    fileCurrentName = name;
                }
                fileWriter.WriteLine(line);
            }
            catch (IOException)
            {
                CloseLogFile();
            }
            catch (UnauthorizedAccessException)
            {
                CloseLogFile();
            }
        }

        private string Source
        {
            get { return context == null ? name : name + ":" + context; }
        }

        public static void Debug(string format, params object[] args) { Write(Level.DEBUG, "DEBUG", null, format, args); }
        public static void Trace(string format, params object[] args) { Write(Level.TRACE, "TRACE", null, format, args); }
        public static void Info(string format, params object[] args) { Write(Level.INFO, "INFO", null, format, args); }
        public static void Warning(string format, params object[] args) { Write(Level.WARNING, "WARNING", null, format, args); }
        public static void Error(string format, params object[] args) { Write(Level.ERROR, "ERROR", null, format, args); }
        public static void Fatal(string format, params object[] args) { Write(Level.ERROR, "FATAL", null, format, args); }

        public void debug(string format, params object[] args) { Write(Level.DEBUG, "DEBUG", Source, format, args); }
        public void trace(string format, params object[] args) { Write(Level.TRACE, "TRACE", Source, format, args); }
        public void info(string format, params object[] args) { Write(Level.INFO, "INFO", Source, format, args); }
        public void warning(string format, params object[] args) { Write(Level.WARNING, "WARNING", Source, format, args); }
        public void error(string format, params object[] args) { Write(Level.ERROR, "ERROR", Source, format, args); }
        public void fatal(string format, params object[] args) { Write(Level.ERROR, "FATAL", Source, format, args); }
    }
}
