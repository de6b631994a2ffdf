using System;
using System.Diagnostics;
using System.IO;
using System.Xml;

namespace Pieces.Tests
{
    /// <summary>
    /// A unit in a temp folder: HOME (whose .config/Hotwire/Bits is the bits root, with
    /// edition.edd, edition.ecd and the repository) and the run folder that receives the edition.
    /// </summary>
    public class Unit : IDisposable
    {
        /// <summary>
        /// The time written in the catalog below; tests compare write times against it.
        /// </summary>
        public static readonly DateTime CatalogTime = new DateTime(2026, 12, 1, 10, 0, 0);
        public string Root, Home, Bits, Run, Edition;

        public Unit()
        {
            Root = Path.Combine(Path.GetTempPath(), "pieces-" + Guid.NewGuid().ToString("N"));
            Home = Path.Combine(Root, "home");
            // Start points HOME here and drops XDG_CONFIG_HOME, so the run finds .config under
            // this Home and not the user's.
            Bits = Path.Combine(Home, ".config", "Hotwire", "Bits");
            Run = Path.Combine(Root, "run");
            Edition = Path.Combine(Run, "Edition");
            Directory.CreateDirectory(Path.Combine(Bits, "Repo", "sub"));
            Directory.CreateDirectory(Run);
            File.WriteAllText(Path.Combine(Bits, "Repo", "a.txt"), "hello");
            File.WriteAllText(Path.Combine(Bits, "Repo", "sub", "b.txt"), "world!");
            // Sizes 5 and 6 are the lengths of "hello" and "world!".
            File.WriteAllText(Path.Combine(Bits, "edition.ecd"),
                "VERSION\t1\nSYNC\ta.txt\t5\t2026-12-01 10:00:00\nSYNC\tsub/b.txt\t6\t2026-12-01 10:00:00\n");
            // The configuration paths use backslashes; MONO_IOMAP=all in Start lets them resolve
            // under mono.
            File.WriteAllText(Path.Combine(Bits, "edition.edd"),
                "<OpenHubPlatform><LocalRepositoryRoot>Repo</LocalRepositoryRoot><LocalEditionRoot>Edition</LocalEditionRoot><Configuration>" +
                "<IniSetting file=\"$(BootIni)\" section=\"Boot\" name=\"Edition\" value=\"1.0\" />" +
                "<ConfigSetting file=\"Shell.exe.config\" section=\"appSettings\" name=\"DataRoot\" value=\"$(LocalEditionRoot)\\data\" />" +
                "<FileCopy source=\"$(LocalEditionRoot)\\a.txt\" target=\"$(LocalEditionRoot)\\sub\\copy.txt\" />" +
                "</Configuration></OpenHubPlatform>");
            // Read from the run folder, the working directory of Start; the ConfigSetting fills
            // the empty DataRoot.
            File.WriteAllText(Path.Combine(Run, "Shell.exe.config"),
                "<configuration><appSettings><add key=\"DataRoot\" value=\"\" /></appSettings></configuration>");
        }

        public static string Exe
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Pieces.exe"); }
        }

        /// <summary>
        /// Sets the appSettings of the Pieces.exe.config that the runs use.
        /// </summary>
        public static void Configure(bool kioskMode, string besUrl)
        {
            XmlDocument config = new XmlDocument();
            config.Load(Exe + ".config");
            // Both keys must already be in Pieces.exe.config, or SelectSingleNode gives null and
            // this throws.
            config.SelectSingleNode("//add[@key='KioskMode']").Attributes["value"].Value = kioskMode ? "true" : "false";
            config.SelectSingleNode("//add[@key='BESURL']").Attributes["value"].Value = besUrl;
            config.Save(Exe + ".config");
        }

        public Process Start(string arguments)
        {
            // The exe path is quoted for spaces; arguments pass as given.
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Exe + "\" " + arguments);
            info.UseShellExecute = false;
            info.WorkingDirectory = Run;
            info.EnvironmentVariables["HOME"] = Home;
            info.EnvironmentVariables.Remove("XDG_CONFIG_HOME");
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            return Process.Start(info);
        }

        /// <summary>
        /// Runs Pieces in kiosk mode, its back end at a closed port unless one is given, and
        /// returns its exit code.
        /// </summary>
        public int Update(string arguments, string besUrl = "http://127.0.0.1:9/OpenHubWS/UIF.asmx")
        {
            Configure(true, besUrl);
            Process p = Start(arguments);
            // Killed after 60 s so a hung run fails the test instead of lingering.
            if (p.WaitForExit(60000) == false)
            {
                p.Kill();
                throw new TimeoutException("Pieces did not exit");
            }
            return p.ExitCode;
        }

        public string Log
        {
            get { return File.ReadAllText(Path.Combine(Run, "Pieces.log")); }
        }

        public void Dispose()
        {
            try
            {
                // A failed delete is ignored so it cannot replace the test's own result.
                Directory.Delete(Root, true);
            }
            catch
            {
            }
        }
    }
}
