/*
 * Console entry point that forwards aircraft records from one TCP source to one TCP destination.
 * Main takes a named mutex so that a second copy exits. safeMain then builds Settings from the
 * command line or, when there are no arguments, from sbssender.config beside the executable. It
 * wires an SBSReceiver whose records are reformatted and written as CRLF-terminated ASCII lines to
 * a FlightHubSender. The station id is sent in brackets each time the destination connection comes
 * up. Both connections are then started, and the main thread blocks forever while the work runs on
 * pool threads.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Reflection;
using System.Threading;

namespace SBSSender
{
    class Program
    {
        internal static readonly string GuardFile = "SBSSender.guard";

        static void Main(string[] args)
        {
            Console.WriteLine("IxleVo SBSSender.Net - [1.2]");

            // A named mutex that other processes can see. WaitOne(0) returns false at once if
            // another process already owns it.
            Mutex instanceGuard = new Mutex(false, "sbssenderGuard");
            if (!instanceGuard.WaitOne(0, false))
            {
                instanceGuard.Close();
                Console.WriteLine("SBSSender already running - stopping");
                return;
            }

            safeMain(args);
            // Keeps the mutex reachable until safeMain returns, so the garbage collector cannot
            // finalize it and release ownership while the program runs.
            GC.KeepAlive(instanceGuard);
        }

        /// <summary>
        /// Defaults apply to any option that is not given. Options overwrite fields in the order
        /// they appear, so later values win.
        /// </summary>
        internal class Settings
        {
            public string sbsSourceHost = "localhost";
            public int sbsSourcePort = 30003;

            /// <summary>
            /// Null means no station id is announced. Passing -stationid 0 also leaves it null.
            /// </summary>
            public uint? StationId;
            public string flightHubHost = "feed.flighthub.example";
            public int flightHubPort = 5002;
            public bool Quiet;

            public bool NoTimestamp;

            /// <summary>
            /// Returns false for -?, an unknown option, a missing or unparseable value, or a
            /// settings file that fails to load; callers then show usage or exit. allowFile lets
            /// -settings load a file. A file's own contents are parsed with allowFile false, so
            /// -settings inside a file does not load another file.
            /// </summary>
            public bool Parse(string[] args, bool allowFile = false)
            {
                if (args == null)
                {
                    return true;
                }

                if (args.Length == 0)
                {
                    return true;
                }

                int i = 0;
                while (i < args.Length)
                {
                    // Options match case-insensitively, so -sbsPort and -SBSPORT are the same.
                    // Values keep their case because they are read from args directly.
                    string arg = args[i++].ToLowerInvariant();
                    if (arg.Equals("-?"))
                    {
                        return false;
                    }

                    if (arg.Equals("-settings"))
                    {
                        // Each option that takes a value first checks that a next argument exists,
                        // then consumes it with i++.
                        if (i >= args.Length)
                        {
                            return false;
                        }
                        if (allowFile)
                        {
                            // The file's settings are applied at this point. Options after
                            // -settings on the command line override the file, and the file
                            // overrides options placed before it.
                            if (!GetFromFile(args[i++]))
                            {
                                return false;
                            }
                        }
                    }
                    else if (arg.Equals("-sbsaddress"))
                    {
                        if (i >= args.Length)
                        {
                            return false;
                        }
                        sbsSourceHost = args[i++];
                    }
                    else if (arg.Equals("-sbsport"))
                    {

                        if (i >= args.Length)
                        {
                            return false;
                        }
                        try
                        {
                            // Convert.ToInt32 throws on non-numeric text or overflow, and any such
                            // error becomes a usage failure.
                            sbsSourcePort = Convert.ToInt32(args[i++]);
                        }
                        catch (Exception e)
                        {
                            return false;
                        }
                    }
                    else if (arg.Equals("-flighthubaddress"))
                    {
                        if (i >= args.Length)
                        {
                            return false;
                        }
                        flightHubHost = args[i++];
                    }
                    else if (arg.Equals("-flighthubport"))
                    {
                        if (i >= args.Length)
                        {
                            return false;
                        }
                        try
                        {
                            flightHubPort = Convert.ToInt32(args[i++]);
                        }
                        catch (Exception e)
                        {
                            return false;
                        }
                    }
                    else if (arg.Equals("-stationid"))
                    {

                        if (i >= args.Length)
                        {
                            return false;
                        }
                        try
                        {
                            // A negative number makes Convert.ToUInt32 throw, which fails parsing.
                            // An id of 0 is accepted but leaves StationId unset.
                            uint id = Convert.ToUInt32(args[i++]);
                            if (id > 0)
                            {
                                StationId = id;
                            }
                        }
                        catch (Exception e)
                        {
                            return false;
                        }
                    }
                    else if (arg.Equals("-quiet"))
                    {
                        Quiet = true;
                    }
                    else if (arg.Equals("-notime"))
                    {
                        NoTimestamp = true;
                    }
                    else
                    {
                        Console.WriteLine("Unknown parameter: '" + arg + "'");
                        return false;
                    }
                }

                return true;
            }
            /// <summary>
            /// The joined file lines are split on single spaces, so a value containing a space
            /// cannot be written in the file.
            /// </summary>
            private static readonly char[] parameterSeparator = new char[] { ' ' };

            /// <summary>
            /// Reads every nonblank line, trims it, joins the lines with single spaces and passes
            /// the tokens to Parse. For example, the lines "-sbsPort" and " 30004 " become
            /// "-sbsPort 30004". Any exception while reading is reported as a missing file and
            /// returns false.
            /// </summary>
            public bool GetFromFile(string fileName)
            {
                if (string.IsNullOrWhiteSpace(fileName))
                {
                    return false;
                }

                try
                {
                    using (StreamReader sr = new StreamReader(fileName))
                    {
                        StringBuilder sb = new StringBuilder();
                        string line = sr.ReadLine();
                        while (line != null)
                        {
                            if (!string.IsNullOrWhiteSpace(line))
                            {
                                if (sb.Length > 0)
                                    sb.Append(' ');

                                sb.Append(line.Trim());
                            }
                            line = sr.ReadLine();
                        }

                        string[] args = sb.ToString().Split(parameterSeparator);
                        if (args != null && args.Length > 0)
                        {
                            return Parse(args);
                        }
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine("SBSSender error: settings file not found. (" + fileName + ")");
                    return false;
                }
                return true;
            }

        }

        static void safeMain(string[] args)
        {
            bool verbose;
            Settings settings;

            // The default config path is next to the entry assembly, not in the working directory.
            FileInfo file = new FileInfo(System.Reflection.Assembly.GetEntryAssembly().Location);
            string defaultSettings = System.IO.Path.Combine(file.DirectoryName, "sbssender.config");

            settings = new Settings();

            // Any command-line argument skips the default config file entirely. That file is read
            // only when the argument list is empty.
            if (args.Length > 0)
            {
                if (!settings.Parse(args, true))
                {
                    Console.WriteLine("Usage: sbssender <parameters>");
                    Console.WriteLine("When no parameters are provided, sbssender will read defaults from");
                    Console.WriteLine("file sbssender.config from the same directory the executable is installed.");
                    Console.WriteLine();
                    Console.WriteLine("Parameters:");
                    Console.WriteLine(" -stationId <id>");
                    Console.WriteLine("   Sets the station identity for the data stream.");
                    Console.WriteLine("   If not set, defaults to anonymous feed.");
                    Console.WriteLine(" -sbsAddress <host|IP>");
                    Console.WriteLine("   Sets the source address to obtain the BaseStation feed from.");
                    Console.WriteLine("   If not set, defaults to localhost");
                    Console.WriteLine(" -sbsPort <number>");
                    Console.WriteLine("   Sets the IP port used to obtain the BaseStation feed from.");
                    Console.WriteLine("   If not set, defaults to 30003");
                    Console.WriteLine(" -flightHubAddress <host|IP>");
                    Console.WriteLine("   Sets the address of the IxleVo FlightHub server.");
                    Console.WriteLine("   If not set, defaults to feed.flighthub.example");
                    Console.WriteLine(" -flightHubPort <number>");
                    Console.WriteLine("   Sets the IP port of the IxleVo FlightHub server.");
                    Console.WriteLine("   If not set, defaults to 5002");
                    Console.WriteLine(" -noTime");
                    Console.WriteLine("   Does not send message timestamps to remote server.");
                    Console.WriteLine(" -quiet");
                    Console.WriteLine("   Disables console output.");
                    Console.WriteLine(" -settings <settingsFile>");
                    Console.WriteLine("   Reads settings from a file.");
                    Console.WriteLine("   Extra arguments from the command line are also read.");
                    return;
                }
            }
            else
            {
                // A missing default file is not an error; the built-in defaults are used.
                if (File.Exists(defaultSettings))
                {
                    Console.WriteLine("SBSSender reading settings from " + defaultSettings);
                    if (!settings.GetFromFile(defaultSettings))
                    {
                        Console.WriteLine("Error reading sbssender.config file - exiting");
                        return;
                    }
                }
            }

            verbose = !settings.Quiet;
            if (verbose)
            {
                Console.WriteLine("Starting using:");
                Console.WriteLine(" SBS source: " + settings.sbsSourceHost + ":" + settings.sbsSourcePort.ToString());
                if (settings.StationId.HasValue)
                {
                    Console.WriteLine(" StationID: " + settings.StationId.Value.ToString());
                }
            }

            // capture source
            SBSReceiver receiver = new SBSReceiver();

            // FlightHub sender
            FlightHubSender sender = new FlightHubSender();

            // Handlers are assigned before BeginConnect so that the first connection's events are
            // not missed.
            receiver.Connected = () =>
                {
                    if (verbose)
                    {
                        Console.WriteLine("Connection to SBS source is up.");
                    }
                };

            receiver.Disconnected = () =>
                {
                    if (verbose)
                    {
                        Console.WriteLine("Connection to SBS source is down.");
                    }
                };

            // OnRecord checks this value for every record, so it must be set before records
            // arrive.
            receiver.NoTimestamps = settings.NoTimestamp;

            sender.Connected = () =>
                {
                    if (verbose)
                    {
                        Console.WriteLine("Connection to IxleVo FlightHub is up.");
                    }

                    if (settings.StationId.HasValue)
                    {
                        // Sent again on every reconnect as ASCII with no line terminator. For
                        // example, id 42 sends [42].
                        sender.TrySend(Encoding.ASCII.GetBytes("[" + settings.StationId.Value + "]"));
                    }
                };

            sender.Disconnected = () =>
            {
                if (verbose)
                {
                    Console.WriteLine("Connection to IxleVo FlightHub is down.");
                }
            };


            // Runs on the receiver's completion thread. Each valid record is written as one
            // CRLF-terminated line. If the destination is down, TrySend returns false and the
            // record is dropped.
            receiver.SBSRecordReceived = (record) =>
                {
                    string data = record.ToString();
                    sender.TrySend(Encoding.ASCII.GetBytes(data + "\r\n"));
                };

            // The two connections start independently. Records that arrive before the sender is
            // connected are dropped.
            sender.BeginConnect(
                settings.flightHubHost,
                settings.flightHubPort);

            receiver.BeginConnect(
                settings.sbsSourceHost,
                settings.sbsSourcePort);

            // Blocks forever. The process runs until it is killed, with all work on background
            // threads.
            Thread.Sleep(-1);
        }
    }
}
