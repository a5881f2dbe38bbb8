/*
 * Runs SBSSender.dll as a child process against two loopback listeners that play the SBS source
 * and the FlightHub, then checks the program's console output and the bytes it sends. The
 * constructor builds a fresh pair of listeners for each test. Start launches the program and
 * collects its standard output into a shared buffer, which WaitFor polls, while Accept, Read and
 * Write drive the TCP side. Dispose kills any process still running and stops both listeners, so
 * the next test starts clean.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace SBSSender.Tests
{
    // Starts the real SBSSender.dll; the named mutex lets one run at a time, so these tests share one class.
    public class ProgramProcessTests : IDisposable
    {
        /// <summary>
        /// A type 3 line with 2026 dates. Record is what the hub should receive for it under
        /// -noTime: the ID and date fields are gone, the third field is empty, and the line ends in
        /// CRLF.
        /// </summary>
        private const string Line = "MSG,3,1,1,40621D,1,2026/12/11,04:01:17.338,2026/12/11,04:01:17.340,,37025,,,51.72131,-0.33721,,,0,0,0,0";
        private const string Record = "MSG,3,,40621D,,37025,,,51.72131,-0.33721,,,0,0,0,0\r\n";

        /// <summary>
        /// Port 0 lets the OS pick a free port, which the constructor reads back from
        /// LocalEndpoint.
        /// </summary>
        private readonly TcpListener source = new TcpListener(IPAddress.Loopback, 0);
        private readonly TcpListener hub = new TcpListener(IPAddress.Loopback, 0);
        private readonly List<Process> started = new List<Process>();
        private readonly StringBuilder output = new StringBuilder();
        private readonly string endpoints;

        public ProgramProcessTests()
        {
            source.Start();
            hub.Start();
            // Used by every test that needs the program to connect; the config-file test writes
            // this same text into the file.
            endpoints = "-sbsAddress 127.0.0.1 -sbsPort " + ((IPEndPoint)source.LocalEndpoint).Port
                + " -flightHubAddress 127.0.0.1 -flightHubPort " + ((IPEndPoint)hub.LocalEndpoint).Port;
        }

        /// <summary>
        /// Processes that exit by themselves, such as the usage run and the second instance, are
        /// only waited for. WaitForExit after Kill keeps the next test from starting while a killed
        /// instance may still be running.
        /// </summary>
        public void Dispose()
        {
            foreach (Process process in started)
            {
                if (!process.HasExited)
                {
                    process.Kill();
                }
                process.WaitForExit();
            }
            source.Stop();
            hub.Stop();
        }

        private Process Start(string args)
        {
            // Standard output is redirected so the handler below can collect it. Splitting with
            // RemoveEmptyEntries means Start("") passes no parameters at all.
            ProcessStartInfo info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "SBSSender.dll"));
            foreach (string arg in args.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                info.ArgumentList.Add(arg);
            }
            Process process = Process.Start(info);
            started.Add(process);
            // The handler runs on another thread, so the buffer is locked. At end of stream e.Data
            // is null, which just appends an empty line.
            process.OutputDataReceived += (sender, e) =>
            {
                lock (output)
                {
                    output.AppendLine(e.Data);
                }
            };
            process.BeginOutputReadLine();
            return process;
        }

        private void WaitFor(string text)
        {
            // Polls 150 times at 100 ms, about 15 seconds, which matches the socket timeouts used
            // below.
            for (int i = 0; i < 150; i++)
            {
                lock (output)
                {
                    if (output.ToString().Contains(text))
                    {
                        return;
                    }
                }
                Thread.Sleep(100);
            }
            Assert.Fail("'" + text + "' not printed in:\n" + output);
        }

        private static TcpClient Accept(TcpListener listener)
        {
            // Fails instead of hanging if the program does not connect within 15 seconds. The
            // receive timeout makes a later Read throw instead of blocking forever.
            Task<TcpClient> accept = listener.AcceptTcpClientAsync();
            Assert.True(accept.Wait(15000), "SBSSender did not connect");
            accept.Result.ReceiveTimeout = 15000;
            return accept.Result;
        }

        private static string Read(TcpClient client, int length)
        {
            byte[] data = new byte[length];
            int read = 0;
            // A stream Read may return fewer bytes than asked for, so this loops until length
            // bytes have arrived. A count of 0 means the program closed the connection.
            while (read < length)
            {
                int count = client.GetStream().Read(data, read, length - read);
                Assert.True(count > 0, "connection closed");
                read += count;
            }
            return Encoding.ASCII.GetString(data);
        }

        private static void Write(TcpClient client, string text)
        {
            client.GetStream().Write(Encoding.ASCII.GetBytes(text));
        }

        [Fact]
        public void QuestionMarkPrintsTheUsage()
        {
            Start("-?");
            WaitFor("Usage: sbssender <parameters>");
            WaitFor(" -flightHubAddress <host|IP>");
        }

        [Fact]
        public void SecondInstanceStops()
        {
            Start(endpoints);
            // Waiting for the start banner makes sure the first instance is running before the
            // second one is launched.
            WaitFor("Starting using:");
            Process second = Start(endpoints);
            WaitFor("SBSSender already running - stopping");
            // The second instance must exit by itself, which leaves Dispose only the first one to
            // kill.
            Assert.True(second.WaitForExit(15000));
        }

        [Fact]
        public void NoParametersReadsSbssenderConfigBesideTheProgram()
        {
            string config = Path.Combine(AppContext.BaseDirectory, "sbssender.config");
            // The file holds two lines, with the station ID first; the test then looks for both
            // the source endpoint and the station ID in the printed settings.
            File.WriteAllText(config, "-stationId 77\n" + endpoints + "\n");
            try
            {
                Start("");
                WaitFor("Starting using:");
                WaitFor(" SBS source: 127.0.0.1:" + ((IPEndPoint)source.LocalEndpoint).Port);
                WaitFor(" StationID: 77");
            }
            finally
            {
                // Deleted even when the test fails, so the file does not stay beside the program
                // for later runs.
                File.Delete(config);
            }
        }

        [Fact]
        public void RelaysParsedLinesAfterTheStationId()
        {
            Start("-stationId 42 -noTime " + endpoints);
            using (TcpClient hubSide = Accept(hub))
            using (TcpClient sourceSide = Accept(source))
            {
                // The station ID in brackets is the first thing the hub receives, before any
                // record.
                Assert.Equal("[42]", Read(hubSide, 4));
                // The middle line cannot be parsed and must be dropped, and the last line ends
                // with a bare LF. The hub should therefore get exactly two records, each ending in
                // CRLF.
                Write(sourceSide, Line + "\r\nMSG,3,not,parseable\r\n" + Line.Replace("40621D", "4840D6") + "\n");
                Assert.Equal(Record + Record.Replace("40621D", "4840D6"), Read(hubSide, 2 * Record.Length));
            }
        }

        [Fact]
        public void BothConnectionsComeBackAndTheStationIdIsSentAgain()
        {
            Start("-stationId 42 -noTime " + endpoints);
            using (TcpClient hubSide = Accept(hub))
            {
                Assert.Equal("[42]", Read(hubSide, 4));
            }
            // Closing both test-side sockets should make the program report each connection as
            // down and then connect again.
            Accept(source).Dispose();
            WaitFor("Connection to IxleVo FlightHub is down.");
            WaitFor("Connection to SBS source is down.");
            using (TcpClient hubSide = Accept(hub))
            using (TcpClient sourceSide = Accept(source))
            {
                // After reconnecting, the station ID is sent again, ahead of the relayed record.
                Assert.Equal("[42]", Read(hubSide, 4));
                Write(sourceSide, Line + "\n");
                Assert.Equal(Record, Read(hubSide, Record.Length));
            }
        }
    }
}
