using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Hotwire.Unit.Library;
using Ini;
using Platform.Common.CommandLine;
using Xunit;

namespace Pieces.Tests
{
    /// <summary>
    /// xUnit makes a new instance per test, so each test gets its own temporary root and form.
    /// </summary>
    public class RulesTests : IDisposable
    {
        private string _Root = Path.Combine(Path.GetTempPath(), "pieces-" + Guid.NewGuid().ToString("N"));
        private FormMain _Form;

        public RulesTests()
        {
            Directory.CreateDirectory(Path.Combine(_Root, "repo"));
            Directory.CreateDirectory(Path.Combine(_Root, "edition"));
            Global.LogFileName = Path.Combine(Path.GetTempPath(), "pieces-rules.log");
            _Form = new FormMain();
        }

        public void Dispose()
        {
            _Form.Dispose();
            Directory.Delete(_Root, true);
        }

        private object Call(string method, params object[] args)
        {
            // Finds only non-public instance methods; a renamed or public one gives null here and
            // a NullReferenceException. Exceptions thrown by the method arrive wrapped in
            // TargetInvocationException.
            return typeof(FormMain).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(_Form, args);
        }

        private object Field(string name)
        {
            // Same lookup rule as Call, for private instance fields.
            return typeof(FormMain).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(_Form);
        }

        private void Repo(string name, string text)
        {
            File.WriteAllText(Path.Combine(_Root, "repo", name), text);
        }

        private string Local(string name, string text, DateTime time)
        {
            string path = Path.Combine(_Root, "edition", name);
            File.WriteAllText(path, text);
            File.SetLastWriteTimeUtc(path, time);
            return path;
        }

        private int Sync(params string[] lines)
        {
            string catalog = Path.Combine(_Root, "edition.ecd");
            File.WriteAllLines(catalog, lines);
            return (int)Call("SynchronizeEdition", catalog, Path.Combine(_Root, "repo"), Path.Combine(_Root, "edition"));
        }

        [Fact]
        public void Sync_copies_missing_and_changed_files_and_keeps_those_within_the_time_tolerance()
        {
            // Tolerance cases against the catalog time: near is 2 s later and kept, late is 3 s
            // later and replaced, hour is exactly 1 h later and kept. longer has the right time
            // but 3 bytes against 6, so it is replaced.
            DateTime time = Unit.CatalogTime;
            Repo("new.txt", "new");
            Repo("longer.txt", "longer");
            Repo("near.txt", "NEAR");
            Repo("hour.txt", "HOUR");
            Repo("late.txt", "LATE");
            string longer = Local("longer.txt", "old", time);
            string near = Local("near.txt", "near", time.AddSeconds(2));
            string hour = Local("hour.txt", "hour", time.AddHours(1));
            string late = Local("late.txt", "late", time.AddSeconds(3));

            // Neither the lowercase sync line nor the second entry for new.txt counts as an error.
            Assert.Equal(0, Sync("VERSION\t1", "sync\tnew.txt\t3\t2026-12-01 10:00:00",
                "SYNC\tnew.txt\t3\t2026-12-01 10:00:00", "SYNC\tlonger.txt\t6\t2026-12-01 10:00:00",
                "SYNC\tnear.txt\t4\t2026-12-01 10:00:00", "SYNC\thour.txt\t4\t2026-12-01 10:00:00",
                "SYNC\tlate.txt\t4\t2026-12-01 10:00:00"));

            Assert.Equal("new", File.ReadAllText(Path.Combine(_Root, "edition", "new.txt")));
            Assert.Equal("longer", File.ReadAllText(longer));
            Assert.Equal("near", File.ReadAllText(near));
            Assert.Equal("hour", File.ReadAllText(hour));
            Assert.Equal("LATE", File.ReadAllText(late));
            // Kept and replaced files alike end with the catalog time. DateTime equality ignores
            // Kind, so the Utc value read back equals CatalogTime.
            foreach (string file in new string[] { longer, near, hour, late })
                Assert.Equal(time, File.GetLastWriteTimeUtc(file));
            Assert.Equal(0, (int)Field("_Errors"));
        }

        [Fact]
        public void Sync_stops_at_the_first_bad_line()
        {
            Repo("a.txt", "a");
            // Each bad line comes before a good a.txt line, so a.txt never appearing shows the
            // rest is skipped. The bad lines are a path leaving the edition root, a missing time
            // field, and a file absent from the repository.
            Assert.Equal(-1, Sync("SYNC\t../outside.txt\t1\t2026-12-01 10:00:00", "SYNC\ta.txt\t1\t2026-12-01 10:00:00"));
            Assert.Equal(-1, Sync("SYNC\ta.txt\t1", "SYNC\ta.txt\t1\t2026-12-01 10:00:00"));
            Assert.Equal(-1, Sync("SYNC\tmissing.txt\t1\t2026-12-01 10:00:00", "SYNC\ta.txt\t1\t2026-12-01 10:00:00"));

            // ../outside.txt taken from the edition folder would land directly in _Root.
            Assert.False(File.Exists(Path.Combine(_Root, "outside.txt")));
            Assert.False(File.Exists(Path.Combine(_Root, "edition", "a.txt")));
            string errors = (string)Field("_ErrorString");
            Assert.Contains("ERROR - Catalog entry outside edition root - ../outside.txt", errors);
            Assert.Contains("ERROR - Insufficient parameters in SYNC command", errors);
            // The count is not reset between calls: one error per catalog.
            Assert.Equal(3, (int)Field("_Errors"));
        }

        [Fact]
        public void Clean_keeps_catalogued_files_and_the_folders_that_hold_them()
        {
            string edition = Path.Combine(_Root, "edition");
            Directory.CreateDirectory(Path.Combine(edition, "data"));
            Directory.CreateDirectory(Path.Combine(edition, "other"));
            File.WriteAllText(Path.Combine(edition, "data", "a.txt"), "");
            File.WriteAllText(Path.Combine(edition, "data", "b.txt"), "");
            File.WriteAllText(Path.Combine(edition, "other", "c.txt"), "");
            File.WriteAllText(Path.Combine(edition, "x.txt"), "");
            // The catalog name differs in case from the files on disk and still matches.
            List<string> names = new List<string>(new string[] { Path.Combine("Data", "A.txt") });

            StringWriter report = new StringWriter();
            // false only reports, with paths relative to the edition root.
            Call("CleanFolder", false, edition, "", names, report);
            Assert.Contains("Folder not in catalog: other", report.ToString());
            Assert.Contains("File not in catalog: " + Path.Combine("data", "b.txt"), report.ToString());
            Assert.Contains("File not in catalog: x.txt", report.ToString());
            Assert.DoesNotContain("a.txt", report.ToString());
            Assert.True(File.Exists(Path.Combine(edition, "x.txt")));

            // true deletes what was reported; data stays because it holds a catalogued file, and
            // other goes as a whole.
            Call("CleanFolder", true, edition, "", names, new StringWriter());
            Assert.True(File.Exists(Path.Combine(edition, "data", "a.txt")));
            Assert.False(File.Exists(Path.Combine(edition, "data", "b.txt")));
            Assert.False(Directory.Exists(Path.Combine(edition, "other")));
            Assert.False(File.Exists(Path.Combine(edition, "x.txt")));
        }

        [Fact]
        public void Closing_is_refused_while_a_run_is_working()
        {
            // The thread is never started, so the refusal does not depend on it running.
            typeof(FormMain).GetField("_threadMain", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(_Form, new Thread(() => { }));
            FormClosingEventArgs e = new FormClosingEventArgs(CloseReason.UserClosing, false);
            Call("FormMain_FormClosing", _Form, e);
            Assert.True(e.Cancel);
            // The request is recorded even though the close is cancelled.
            Assert.True((bool)Field("_Closing"));
        }

        [Fact]
        public void Arguments_read_both_switch_forms()
        {
            // Covers -name value, /name:value, and a bare switch followed by another switch, which
            // reads as "true". Absent names give null.
            Arguments args = new Arguments(new string[] { "/opt/Pieces.exe", "-jobid", "7", "/scCode:1234", "-cleanInstall", "-factoryReset", "yes" });
            Assert.Equal("7", args["jobid"]);
            Assert.Equal("1234", args["scCode"]);
            Assert.Equal("true", args["cleanInstall"]);
            Assert.Equal("yes", args["factoryReset"]);
            Assert.Null(args["missing"]);
        }

        [Fact]
        public void IniFile_reads_defaults_and_writes_in_place()
        {
            string path = Path.Combine(_Root, "boot.ini");
            IniFile ini = new IniFile(path);
            Assert.Equal("none", ini.IniReadString("Boot", "Edition", "none"));

            File.WriteAllLines(path, new string[] { "; kept", "[Boot]", "Edition=1.0", "Other = x", "", "[Shell]", "Edition=9" });
            // The file is read at each call, after the IniFile was made. Sections and keys match
            // ignoring case, and spaces around = are trimmed.
            Assert.Equal("x", ini.IniReadString("boot", "other", ""));
            Assert.Equal("none", ini.IniReadString("Missing", "Edition", "none"));
            ini.IniWriteString("Boot", "Edition", "2.0");
            ini.IniWriteString("Boot", "New", "n");
            ini.IniWriteString("Added", "Key", "k");
            // The existing key is replaced in its own line. A new key goes at the end of its
            // section, before the blank line, and a new section goes at the end of the file.
            // Shell's Edition is untouched.
            Assert.Equal(new string[] { "; kept", "[Boot]", "Edition=2.0", "Other = x", "New=n", "", "[Shell]", "Edition=9", "[Added]", "Key=k" },
                File.ReadAllLines(path));
        }
    }
}
