using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace Pieces.Tests
{
    /// <summary>
    /// Pieces.exe run as a process under Xvfb. The runs share the Pieces.exe.config of the test
    /// folder, so they run one at a time.
    /// </summary>
    [Collection("Pieces.exe")]
    public class UpdateRunTests
    {
        [Fact]
        public void Update_copies_the_edition_applies_its_configuration_and_stores_scCode()
        {
            using (Unit unit = new Unit())
            {
                Directory.CreateDirectory(unit.Edition);
                // An uncatalogued file that -cleanInstall yes must remove.
                File.WriteAllText(Path.Combine(unit.Edition, "extra.txt"), "not in the catalog");

                Assert.Equal(0, unit.Update("-jobid 7 -cleanInstall yes -scCode 1234"));

                Assert.Equal("hello", File.ReadAllText(Path.Combine(unit.Edition, "a.txt")));
                Assert.Equal("world!", File.ReadAllText(Path.Combine(unit.Edition, "sub", "b.txt")));
                Assert.Equal(Unit.CatalogTime, File.GetLastWriteTimeUtc(Path.Combine(unit.Edition, "a.txt")));
                Assert.Equal(Unit.CatalogTime, File.GetLastWriteTimeUtc(Path.Combine(unit.Edition, "sub", "b.txt")));
                Assert.False(File.Exists(Path.Combine(unit.Edition, "extra.txt")));
                Assert.True(File.Exists(Path.Combine(unit.Run, "edition.ecd")));
                Assert.Contains("Edition=1.0", File.ReadAllText(Path.Combine(unit.Run, "boot.ini")));
                // $(LocalEditionRoot) expands to the full edition path, and the backslash after it
                // stays as written.
                Assert.Contains("value=\"" + unit.Edition + "\\data\"", File.ReadAllText(Path.Combine(unit.Run, "Shell.exe.config")));
                // The FileCopy runs after the sync, since the edition held no a.txt before.
                Assert.Equal("hello", File.ReadAllText(Path.Combine(unit.Edition, "sub", "copy.txt")));
                Assert.Contains("ScCode=1234", File.ReadAllText(Path.Combine(unit.Home, ".config", "Hotwire", "Reg", "Registry.ini")));
                string log = unit.Log;
                Assert.Contains("Processing jobId: 7", log);
                Assert.Contains("CleanInstall: yes", log);
                Assert.Contains("scCode: 1234", log);
                Assert.Contains("UnitID: HW1-0", log);
                // The unreachable back end is logged but raises no ERROR, and the run still exits
                // 0.
                Assert.Contains("EXCEPTION in BESLogin", log);
                Assert.DoesNotContain("ERROR", log);
            }
        }

        [Fact]
        public void Missing_catalog_fails_the_run()
        {
            using (Unit unit = new Unit())
            {
                File.Delete(Path.Combine(unit.Bits, "edition.ecd"));
                // The exit code -1 reaches the parent as 255.
                Assert.Equal(255, unit.Update("-jobid 7"));
                Assert.Contains("ERROR - Catalog file not found", unit.Log);
                // The run fails before the edition folder is created.
                Assert.False(Directory.Exists(unit.Edition));
            }
            using (Unit unit = new Unit())
            {
                File.Delete(Path.Combine(unit.Bits, "edition.edd"));
                Assert.Equal(255, unit.Update("-jobid 7"));
                Assert.Contains("ERROR - Could not find file", unit.Log);
            }
        }

        [Fact]
        public void Clean_report_keeps_uncatalogued_files_and_factory_reset_deletes_them()
        {
            using (Unit unit = new Unit())
            {
                string extra = Path.Combine(unit.Edition, "extra.txt");
                Directory.CreateDirectory(unit.Edition);
                File.WriteAllText(extra, "not in the catalog");

                Assert.Equal(0, unit.Update("-cleanInstall report"));
                // report writes clean.txt to the run folder and deletes nothing.
                Assert.Contains("File not in catalog: extra.txt", File.ReadAllText(Path.Combine(unit.Run, "clean.txt")));
                Assert.True(File.Exists(extra));

                Assert.Equal(0, unit.Update("-factoryReset yes"));
                Assert.False(File.Exists(extra));
                Assert.True(File.Exists(Path.Combine(unit.Edition, "a.txt")));
            }
        }

        [Fact]
        public void Unit_programs_are_stopped_before_the_update()
        {
            using (Unit unit = new Unit())
            {
                // Named Paylink so the run takes it for a unit program; sleep 60 would otherwise
                // outlast the run.
                string paylink = Path.Combine(unit.Root, "Paylink");
                File.Copy("/bin/sleep", paylink);
                Process.Start("chmod", "+x \"" + paylink + "\"").WaitForExit();
                Process program = Process.Start(paylink, "60");

                Assert.Equal(0, unit.Update("-jobid 7"));
                // The program must be gone by the time the update exits, with one second of slack.
                Assert.True(program.WaitForExit(1000));
            }
        }

        [Fact]
        public void Without_kiosk_mode_the_update_waits_for_Start()
        {
            using (Unit unit = new Unit())
            {
                Unit.Configure(false, "http://127.0.0.1:9/OpenHubWS/UIF.asmx");
                Process pieces = unit.Start("-jobid 7");
                try
                {
                    // --sync waits for a window titled exactly Pieces, capped at 30 s by timeout.
                    // The first id is used if several match.
                    string window = Xdotool("search --sync --name ^Pieces$").Trim().Split('\n')[0];
                    // After a second the run is still up with no edition folder, so it is waiting
                    // rather than slow.
                    Thread.Sleep(1000);
                    Assert.False(pieces.HasExited);
                    Assert.False(Directory.Exists(unit.Edition));

                    // The Start button is the only control that takes the focus.
                    Xdotool("windowfocus --sync " + window + " key Return");
                    Assert.True(pieces.WaitForExit(60000));
                    Assert.Equal(0, pieces.ExitCode);
                    Assert.True(File.Exists(Path.Combine(unit.Edition, "a.txt")));
                }
                finally
                {
                    // Kill so a failed assertion leaves no window behind.
                    if (pieces.HasExited == false)
                        pieces.Kill();
                }
            }
        }

        [Fact]
        public void Sign_in_and_heartbeats_reach_the_back_end()
        {
            List<string> calls = BackEnd("");
            // calls[0] is the line awaited before the update. With no units given, the sign-in is
            // accepted, and job 42 then reports state 1 Processing and state 2 Complete.
            Assert.Equal("SignIn unitID=HW1-0", calls[1]);
            Assert.Contains("<JobID>42</JobID><State>1</State><StatusCode>0</StatusCode><StatusInfo>Processing</StatusInfo>", calls[2]);
            Assert.Contains("<JobID>42</JobID><State>2</State><StatusCode>0</StatusCode><StatusInfo>Complete</StatusInfo>", calls[3]);

            // A refused sign-in leaves no client, so no heartbeat follows.
            calls = BackEnd("HW1-1");
            // Only HW1-1 is known, so HW1-0 is refused.
            Assert.Equal(2, calls.Count);
            Assert.Equal("SignIn unitID=HW1-0", calls[1]);
        }

        /// <summary>
        /// Runs the update with the back end's stand-in, which knows the given units, and returns
        /// the lines it printed.
        /// </summary>
        private static List<string> BackEnd(string units)
        {
            // Port 0 makes the OS pick a free port. It is released at once for the back end, and
            // another process could take it in between.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "OpenHubWS.exe") + "\" " + port + " " + units);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            List<string> calls = new List<string>();
            using (Unit unit = new Unit())
            using (Process backEnd = Process.Start(info))
            {
                try
                {
                    ManualResetEvent listening = new ManualResetEvent(false);
                    // The handler runs on another thread, hence the lock. listening is set for
                    // every line, end of output included, so a back end that dies early does not
                    // stall the wait.
                    backEnd.OutputDataReceived += (sender, e) => { if (e.Data != null) lock (calls) calls.Add(e.Data); listening.Set(); };
                    backEnd.BeginOutputReadLine();
                    Assert.True(listening.WaitOne(30000));

                    Assert.Equal(0, unit.Update("-jobid 42", "http://127.0.0.1:" + port + "/OpenHubWS/UIF.asmx"));
                }
                finally
                {
                    // WaitForExit without a timeout also waits for the redirected output to drain,
                    // so calls is complete on return.
                    backEnd.Kill();
                    backEnd.WaitForExit();
                }
            }
            return calls;
        }

        private static string Xdotool(string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo("timeout", "30 xdotool " + arguments);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            using (Process p = Process.Start(info))
            {
                // Output is read to the end before waiting, so a full pipe cannot block xdotool.
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output;
            }
        }
    }
}
