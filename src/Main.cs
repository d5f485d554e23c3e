/*
 * Scans a directory tree for files matching a name pattern and reports how many have a length that
 * is not an exact multiple of a given size, as a monitoring-plugin status line and exit code. Run
 * parses ARG=VALUE arguments into static fields, starts a timer, then calls walkDirectoryTree.
 * That method recurses through subdirectories, skips excluded ones, and updates the shared
 * counters, the status and the corrupt-file list. Every way out of the program goes through
 * ExitToNagios, which stops the timer, prints one message and ends the process with 0, 2 or 3. The
 * timer's handler takes that same route when the scan runs past the timeout.
 */
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Timers;

namespace check_filesystem_e
{
    [StandardModule]
    internal sealed class Main
    {
        /// <summary>
        /// The sentinels "notSet" and -1 mark required arguments, and Run checks for them after
        /// parsing. Assigning the timer here goes through the property setter, which attaches the
        /// timeout handler.
        /// </summary>
        static Main()
        {
            Main.path = "notSet";
            Main.exclude = null;
            Main.filename = "notSet";
            Main.filesize = -1;
            Main.timeout = 15;
            Main.debug = false;
            Main.status = Main.OK;
            Main.corruptFiles = null;
            Main.corruptCount = 0;
            Main.wellCount = 0;
            Main.timer = new System.Timers.Timer();
        }

        /// <summary>
        /// The setter detaches pluginTimedout from any previous timer and attaches it to the new
        /// one, so only the current timer can end the run. The setter is synchronized so that
        /// concurrent assignments cannot interleave the unhook and hook steps.
        /// </summary>
        private static System.Timers.Timer timer
        {
            get
            {
                return Main._timer;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                ElapsedEventHandler pluginTimedout = new ElapsedEventHandler(Main.pluginTimedout);
                if (Main._timer != null)
                {
                    Main._timer.Elapsed -= pluginTimedout;
                }
                Main._timer = value;
                if (Main._timer != null)
                {
                    Main._timer.Elapsed += pluginTimedout;
                }
            }
        }

        [STAThread]
        public static void Run(string[] args)
        {
            string text;
            int i;
            checked
            {
                // Any exception thrown during parsing, path resolution or the scan, including
                // overflow inside the checked block, becomes an UNKNOWN exit below.
                try
                {
                    for (int j = 0; j < args.Length; j++)
                    {
                        // Keys are matched case-insensitively by prefix, so "HELP" and "helpme"
                        // both trigger help. Version, usage and help exit at once, so arguments
                        // after them are never read.
                        text = args[j];
                        // If 'DEBUG' =  print DEBUG INFO. NOT USE WITH NAGIOS
                        if (Strings.LCase(text).StartsWith("debug"))
                        {
                            Main.debug = true;
                        }
                        // If 'VERSION'  = print version
                        if (Strings.LCase(text).StartsWith("version"))
                        {
                            Main.PrintVersion();
                        }
                        // If 'USAGE'    = print usage
                        if (Strings.LCase(text).StartsWith("usage"))
                        {
                            Main.PrintUsage();
                        }
                        // If 'HELP'     = print help
                        if (Strings.LCase(text).StartsWith("help"))
                        {
                            Main.PrintHelp();
                        }
                        // Check Args
                        if (Strings.LCase(text).StartsWith("subdir="))
                        {
                            // Splitting into at most two parts keeps any later '=' in the value,
                            // e.g. subdir=D:\a=b gives D:\a=b.
                            Main.path = text.Split(new char[] { '=' }, 2)[1];
                        }
                        if (Strings.LCase(text).StartsWith("exclude="))
                        {
                            // For example, exclude=tmp,logs yields {"tmp","logs"}. The names are
                            // made absolute only after the loop, because subdir may appear later
                            // in the arguments.
                            Main.exclude = Strings.Split(text.Split(new char[] { '=' }, 2)[1], ",", -1, Constants.vbBinaryCompare);
                        }
                        if (Strings.LCase(text).StartsWith("filename="))
                        {
                            Main.filename = text.Split(new char[] { '=' }, 2)[1];
                        }
                        if (Strings.LCase(text).StartsWith("filesize="))
                        {
                            // Conversions.ToInteger throws on a non-numeric value, which ends the
                            // run as UNKNOWN.
                            Main.filesize = Conversions.ToInteger(text.Split(new char[] { '=' })[1]);
                        }
                        if (Strings.LCase(text).StartsWith("timeout="))
                        {
                            Main.timeout = Conversions.ToInteger(text.Split(new char[] { '=' })[1]);
                        }
                    }
                    // If any required argument is still at its sentinel, the run exits CRITICAL
                    // before exclusions are resolved or the timer starts.
                    if (Operators.CompareString(Main.path, "notSet", false) == 0 | Operators.CompareString(Main.filename, "notSet", false) == 0 | Main.filesize == -1)
                    {
                        Main.ExitToNagios(Main.CRITICAL, "Arguments not set correctly or missing. Please use ARG=VALUE");
                    }
                    if (Main.exclude != null)
                    {
                        for (i = 0; i < Main.exclude.Length; i++)
                        {
                            // Resolves each name against subdir, e.g. D:\data and tmp give
                            // D:\data\tmp, which is the form walkDirectoryTree compares with each
                            // child's FullName.
                            Main.exclude[i] = Path.GetFullPath(Main.path + Path.DirectorySeparatorChar + Main.exclude[i]);
                        }
                    }
                    if (Main.debug)
                    {
                        Console.WriteLine("Subdir: " + Main.path);
                        if (Main.exclude != null)
                        {
                            Console.WriteLine("Exclude: ");
                            foreach (string text2 in Main.exclude)
                            {
                                Console.WriteLine("\t" + text2);
                            }
                        }
                        Console.WriteLine("Filename:" + Main.filename);
                        Console.WriteLine("Filesize:" + Conversions.ToString(Main.filesize));
                    }
                    // Interval is in milliseconds, so the default 15 becomes 15000. Inside
                    // checked, a timeout above 2147483 overflows, and a timeout of 0 or less makes
                    // the Interval setter throw; both end as UNKNOWN.
                    Main.timer.Interval = Main.timeout * 1000;
                    // Because the timer is enabled before the walk, its thread can call
                    // ExitToNagios while the recursion is still running.
                    Main.timer.Enabled = true;
                    Main.walkDirectoryTree(Main.path);
                    // status only moves from OK to CRITICAL, so a single corrupt file makes the
                    // whole result CRITICAL.
                    if (Main.status == Main.OK)
                    {
                        // Backslashes in the message become forward slashes, e.g. D:\data is
                        // printed as D:/data.
                        Main.ExitToNagios(Main.OK, Strings.Replace("OK: " + Conversions.ToString(Main.wellCount) + " files scaned in " + Main.path + " No corrupt files found\r\n", "\\", "/", 1, -1, Constants.vbBinaryCompare));
                    }
                    else
                    {
                        // The total is good files plus corrupt files. corruptFiles ends with the
                        // three-character separator " - ", which Remove trims, e.g. "a - b - "
                        // becomes "a - b".
                        Main.ExitToNagios(Main.CRITICAL, Strings.Replace(string.Concat(new string[] {
                            "CRITICAL: ",
                            Conversions.ToString(Main.wellCount + Main.corruptCount),
                            " files scanned in ",
                            Main.path,
                            " - ",
                            Conversions.ToString(Main.corruptCount),
                            " Files are corrupt - ",
                            Main.corruptFiles.Remove(Main.corruptFiles.Length - 3, 3)
                        }), "\\", "/", 1, -1, Constants.vbBinaryCompare));
                    }
                }
                catch (Exception e)
                {
                    if (Main.debug)
                    {
                        Console.WriteLine(e.StackTrace);
                    }
                    // Only the message reaches the output; the stack trace is printed only in
                    // debug mode.
                    Main.ExitToNagios(Main.UNKNOWN, "UNKNOWN: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Checks the files of one directory, then recurses into each child not listed in exclude.
        /// GetFiles takes * and ? wildcards and searches only this directory, so depth comes from
        /// the recursion. A file counts as good when its length is an exact multiple of filesize:
        /// with 4096, 8192 bytes and 0 bytes are good, while 5000 is corrupt. A filesize of 0 makes
        /// the modulus throw, which Run reports as UNKNOWN.
        /// </summary>
        public static void walkDirectoryTree(string subdir)
        {
            DirectoryInfo directoryInfo = new DirectoryInfo(subdir);
            if (Main.debug)
            {
                Console.WriteLine(directoryInfo.FullName);
            }
            checked
            {
                foreach (FileInfo fileInfo in directoryInfo.GetFiles(Main.filename))
                {
                    if (fileInfo.Length % Main.filesize != 0L)
                    {
                        if (Main.debug)
                        {
                            Console.WriteLine("\tCORRUPT: " + fileInfo.Name);
                        }
                        Main.corruptCount++;
                        // Each path is followed by " - ", and Run strips the final separator
                        // before printing.
                        Main.corruptFiles = Main.corruptFiles + fileInfo.FullName + " - ";
                        Main.status = Main.CRITICAL;
                    }
                    else
                    {
                        Main.wellCount++;
                        if (Main.debug)
                        {
                            Console.WriteLine("\tOK: " + fileInfo.Name);
                        }
                    }
                }
                DirectoryInfo[] directories = directoryInfo.GetDirectories();
                for (int i = 0; i < directories.Length; i++)
                {
                    DirectoryInfo directoryInfo2 = directories[i];
                    bool excluded = false;
                    if (Main.exclude != null)
                    {
                        for (int j = 0; j < Main.exclude.Length; j++)
                        {
                            string text = Main.exclude[j];
                            // Lower-cased full paths are compared, so exclusion ignores case and
                            // matches only that exact directory. Its subtree is never entered, so
                            // everything below it is skipped too.
                            if (text.ToLower().CompareTo(directoryInfo2.FullName.ToLower()) == 0)
                            {
                                if (Main.debug)
                                {
                                    Console.WriteLine("Exclude: " + directoryInfo2.FullName);
                                }
                                excluded = true;
                                break;
                            }
                        }
                    }
                    if (!excluded)
                    {
                        Main.walkDirectoryTree(directoryInfo2.FullName);
                    }
                }
            }
        }

        // Status 0 to 3 -> 0 = OK, 1 = WARNING, 2 = CRITICAL, 3 = UNKNOWN
        public static int ExitToNagios(int returnCode, string message)
        {
            // The timer is stopped first so that the timeout handler cannot start a second exit
            // while this one is printing.
            Main.timer.Enabled = false;
            Console.WriteLine(message + "\r\n");
            // Environment.Exit does not return, so the return below is never reached and callers
            // never continue past this call.
            System.Environment.Exit(returnCode);
            return default;
        }

        public static void pluginTimedout(object sender, EventArgs e)
        {
            // Runs on the timer's Elapsed event, on a different thread from the scan, and ends the
            // process as UNKNOWN wherever the walk has got to.
            Main.ExitToNagios(Main.UNKNOWN, "UNKNOWN: Plugin terminated. Timeout achieve (" + Conversions.ToString(Main.timeout) + " sec)");
        }

        public static void PrintHelp()
        {
            Console.WriteLine();
            Console.WriteLine("check_filesystem plugin for Nagios monitors integrity");
            Console.WriteLine("of files and report corrupted.");
            Console.WriteLine();
            Console.WriteLine("Usage:");
            Console.WriteLine("     subdir   - Directory to start scan");
            Console.WriteLine("     exclude  - Directories exclude from scan");
            Console.WriteLine("                relativ to subdir You can use a");
            Console.WriteLine("                comma seperate list");
            Console.WriteLine("     filename - Files to scan. You can use regex here");
            Console.WriteLine("     filesize - Expected filesize");
            Console.WriteLine("     timeout  - Seconds before the plugin times out (default=15)");
            Console.WriteLine("     version  - Plugin version");
            Console.WriteLine("     help     - Show this text");
            Console.WriteLine("     debug    - Print details. NOT for use with nagios");
            Console.WriteLine();
            // A null message prints only the line break, and the process then exits with UNKNOWN
            // (3), the same code that usage and version use.
            Main.ExitToNagios(Main.UNKNOWN, null);
        }

        public static void PrintUsage()
        {
            Console.WriteLine();
            Console.WriteLine("check_filesystem subdir=PATH filename=VALUE filesize=VALUE\r\n");
            Console.WriteLine("Copyright (C) 2014 SydeLin GmbH");
            Main.ExitToNagios(Main.UNKNOWN, null);
        }

        public static void PrintVersion()
        {
            Console.WriteLine();
            Console.WriteLine("check_filesystem - Revision: 1.2");
            Console.WriteLine("Copyright (C) 2014 SydeLin GmbH");
            Main.ExitToNagios(Main.UNKNOWN, null);
        }

        private const string AUTHOR = "SydeLin GmbH";
        private const string PROGRAMNAME = "check_filesystem";
        private const string VERSION = "Revision: 1.2";
        /// <summary>
        /// These are the exit codes passed to ExitToNagios. WARNING is never produced by this code.
        /// </summary>
        private const int OK = 0;
        private const int WARNING = 1;
        private const int CRITICAL = 2;
        private const int UNKNOWN = 3;
        private static string path;
        private static string[] exclude;
        private static string filename;
        private static int filesize;
        private static int timeout;
        private static bool debug;
        private static int status;
        /// <summary>
        /// Starts as null; C# concatenation treats null as empty, so the first append yields just
        /// the first path and its separator.
        /// </summary>
        private static string corruptFiles;
        private static int corruptCount;
        /// <summary>
        /// Counts good files, which are added to corruptCount to give the scanned total in the
        /// CRITICAL message.
        /// </summary>
        private static int wellCount;
        [AccessedThroughProperty("timer")]
        private static System.Timers.Timer _timer;
    }
}
