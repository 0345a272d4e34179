/*
 * Shared definitions for the watermark service: enums and error codes, command-line parsing into
 * CommandLineArgs, an append-only file Logger, formatting helpers, and the global task queue with
 * its stop flag. TaskData items are added to OOGlobal.Tasks and taken with Get, whose timeout
 * leaves room to check NeedStopOOXMLTask. Ctrl+C and SIGTERM only set that flag instead of ending
 * the process.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace TOfficeOperationCore
{
    public enum FileType { NONE, WORD, EXCEL, PPT, WORD97, EXCEL97, PPT97 }
    public enum Unit { Word, Excel, Ppt }
    public enum TargetElementType { vml, image, text, textart }
    public enum OOInterface { setwatermark, setwatermarkex, replacewatermark, delwatermark, getallwatermark, getallwatermarks, setcustomproperty, delcustomproperty, getcustomproperty, getallembedfile, changeembedfile }
    public enum IPCMethod : uint { TCP_SERVER = 1, OCP_FRAME = 2 }
    public enum TaskSourceType { Socket, OCPFrame }

    public static class ErrCodeDefine
    {
        public const ulong NOERROR = 0;
        public const ulong OPENFILE_FAILED = 0xE8071001UL;
        public const ulong FILE_NOT_FOUND = 0xE8071002UL;
        public const ulong NOT_SUPPORTED = 0xE8071005UL;
    }

    public class CommandLineArgs
    {
        public string xmlPath, xmlFilePath, LoadDllPath, ExportInterfaceToCall, ExportInterfaceArgs;
        public bool OutputLog, MiniLog, GUI;
        /// <summary>
        /// Both thread counts default to 4; -threads never lets OOXMLWTCount fall below 1, while
        /// -ocpthreads takes its value as given.
        /// </summary>
        public uint UnneedLogType, WorkMode, OFSWTCount = 4, OOXMLWTCount = 4;
        public string IP = "127.0.0.1";
        public int Port = 8700, ListenBacklog = 100;

        /// <summary>
        /// -log, -minilog and -gui stand alone, and every other option consumes the next argument
        /// as its value. Any failure prints usage naming the option and returns null: an unknown
        /// option, a missing value past the end, or a number that doesn't parse, e.g. "-port x".
        /// </summary>
        public static CommandLineArgs ParseCommandLineArgs(string[] args, bool bCaseSensitive)
        {
            CommandLineArgs cla = new CommandLineArgs();
            int i = 0;
            try
            {
                for (; i < args.Length; ++i)
                {
                    // When not case sensitive, only the option name is lowered; values such as
                    // paths keep their case.
                    string name = bCaseSensitive ? args[i] : args[i].ToLowerInvariant();
                    if (name == "-log")
                        cla.OutputLog = true;
                    else if (name == "-minilog")
                        cla.MiniLog = true;
                    else if (name == "-gui")
                        cla.GUI = true;
                    else
                    {
                        string val = args[i + 1];
                        switch (name)
                        {
                            case "-xml": cla.xmlPath = val; break;
                            case "-filelist": cla.xmlFilePath = val; break;
                            case "-unneedlog": cla.UnneedLogType = uint.Parse(val); break;
                            case "-workmode": cla.WorkMode = uint.Parse(val); break;
                            case "-ip": cla.IP = val; break;
                            case "-port": cla.Port = int.Parse(val); break;
                            case "-backlog": cla.ListenBacklog = int.Parse(val); break;
                            case "-dll": cla.LoadDllPath = val; break;
                            case "-export": cla.ExportInterfaceToCall = val; break;
                            case "-exportargs": cla.ExportInterfaceArgs = val; break;
                            case "-ocpthreads": cla.OFSWTCount = uint.Parse(val); break;
                            case "-threads": cla.OOXMLWTCount = Math.Max(1u, uint.Parse(val)); break;
                            default: throw new ArgumentException(name);
                        }
                        // Skips the value just consumed; this happens after the switch, so on
                        // failure i still points at the option for the message.
                        ++i;
                    }
                }
            }
            catch (Exception)
            {
                Console.WriteLine("bad option {0}\r\nusage: OOXMLWaterMark [-xml FILE [-filelist FILE]] [-log] [-minilog] [-unneedlog N] [-gui] [-workmode N] "
                    + "[-ip ADDR] [-port N] [-backlog N] [-dll FILE] [-export NAME] [-exportargs TEXT] [-ocpthreads N] [-threads N]", args[i]);
                return null;
            }
            return cla;
        }

        public override string ToString()
        {
            // Lists every public field as name=value joined by commas, e.g. "..., Port=8700,
            // ListenBacklog=100"; a null field shows as empty.
            return string.Join(", ", GetType().GetFields().Select(f => f.Name + "=" + f.GetValue(this)));
        }
    }

    // One log file, log/OOXMLWaterMark.log beside the program; Instance writes nothing before Start.
    public class Logger
    {
        public static readonly Logger Instance = new Logger();
        static readonly object m_lock = new object();
        static string m_path;
        static bool m_bMiniLog;
        static uint m_unneedLogType;

        public static void Start(bool miniLog, uint unneedLogType)
        {
            string dir = Path.Combine(AppContext.BaseDirectory, "log");
            Directory.CreateDirectory(dir);
            m_bMiniLog = miniLog;
            m_unneedLogType = unneedLogType;
            m_path = Path.Combine(dir, "OOXMLWaterMark.log");
        }

        public static bool IsStart() { return m_path != null; }

        public static void Stop() { m_path = null; }

        public void Info(string format, params object[] args)
        {
            // Info is dropped under -minilog or when bit 1 of the unneed mask is set, while Error
            // is dropped only by bit 2; a mask of 3 silences both.
            if (!m_bMiniLog && (m_unneedLogType & 1) == 0)
                Write("INFO", format, args);
        }

        public void Error(string format, params object[] args)
        {
            if ((m_unneedLogType & 2) == 0)
                Write("ERROR", format, args);
        }

        // Opened for each line, so that several processes can share the file.
        void Write(string level, string format, object[] args)
        {
            lock (m_lock)
            {
                // A null m_path, before Start or after Stop, drops the line. The message is
                // formatted first, then prefixed with local time and level.
                if (m_path != null)
                    File.AppendAllText(m_path, OOCommon.StringFormat("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}\n", DateTime.Now, level, OOCommon.StringFormat(format, args)));
            }
        }
    }

    public static class OOCommon
    {
        public static bool IsEnableOutputLog() { return Environment.GetEnvironmentVariable("OOXMLWATERMARK_LOG") == "1"; }

        public static string MergeCommandLineArgs(string[] args) { return string.Join(" ", args); }

        public static string StringFormat(string format, params object[] args)
        {
            // With no arguments the format is returned untouched, so a message with literal braces
            // but no args never reaches string.Format.
            return args == null || args.Length == 0 ? format : string.Format(format, args);
        }

        public static void ScanFiles(string dir, ref List<string> list)
        {
            // Adds every file under dir, subfolders included, to the caller's list.
            list.AddRange(Directory.GetFiles(dir, "*", SearchOption.AllDirectories));
        }
    }

    public class TaskData
    {
        public object Source;
        public TaskSourceType SourceType;
        public byte[] Header;
        public uint GroupID;
        public Stream Data;
    }

    public class TaskDataQueue : BlockingCollection<TaskData>
    {
        // Waits a short while so a worker sees a stop.
        public TaskData Get()
        {
            // Waits up to 200 ms; on timeout task stays null and null is returned.
            TryTake(out TaskData task, 200);
            return task;
        }
    }

    public static class OOGlobal
    {
        public static readonly TaskDataQueue Tasks = new TaskDataQueue();
        static volatile bool m_bStop;
        /// <summary>
        /// Kept in a static field so the SIGTERM registration stays referenced for the life of the
        /// process.
        /// </summary>
        static readonly PosixSignalRegistration m_sigterm;

        /// <summary>
        /// Runs on first use of OOGlobal, such as the first touch of Tasks, so both handlers exist
        /// from then on.
        /// </summary>
        static OOGlobal()
        {
            // Cancel the default exit so Main's own stop path runs.
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; StopOOXMLTask(); };
            m_sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, ctx => { ctx.Cancel = true; StopOOXMLTask(); });
        }

        public static bool NeedStopOOXMLTask() { return m_bStop; }

        public static void StopOOXMLTask() { m_bStop = true; }
    }
}
