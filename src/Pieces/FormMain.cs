using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Ini;
using Platform.Common.CommandLine;
using Hotwire.Unit.Library;
using IO=System.IO;

namespace Pieces
{
    public class FormMain : Form
    {
        private string _JobId;
        private bool _OneHourFix = true;
        private string _CleanInstall;
        private string _FactoryReset;
        private string _scCode;
        private string _executingAssembly;
        private string ApplicationDataRoot;
        private int _Errors = 0;
        private string _ErrorString;
        private string _UnitId = null;
        private bool _LoggedIn = false;
        /// <summary>
        /// This is -1 until a run finishes, then 0 on success.
        /// </summary>
        public int _ReturnCode = -1;
        private string _ConfigFileVersion;
        private string _BESURL = "https://updates.example:8443/OpenHubWS/UIF.asmx";
        private string _AuthKey = "YOUR_AUTH_KEY";
        private string _LocalConfigFingerprint;
        private string _RemoteUpdateStatus;
        private string _RemoteConfigFingerprint;
        private string _RemoteConfigFileURL;
        private string _RemoteConfigFileXML;
        private XmlDocument _xmlVars;
        private XmlDocument _xmlConfig;
        private string _ConfigVersionRequired = "1.0";
        /// <summary>
        /// This is set on the UI thread and polled by the worker between catalog lines.
        /// </summary>
        private bool _Closing = false;
        private bool _KioskMode = true;
        private bool _AutoExit = true;
        private bool _SynchronizeSoftware = true;
        Downloader _Downloader;
        private Registry registry;

        /// <summary>
        /// Paths
        /// </summary>
        private string _BaseRemoteRoot;
        private string _BaseCatalog;
        private string _LocalEditionRoot;
        private string _CDROM;

        /// <summary>
        /// Update speed tracking
        /// </summary>
        private DateTime downloadStartTime;
        private DateTime downloadEndTime;

        private Thread _threadMain = null;

        [DllImport("Tid.dll", EntryPoint = "_DiskId")]
        private static extern string _DiskId();


        private bool ConfigLoad(string fileName)
        {
            bool success = false;
            try
            {
                _xmlConfig = new XmlDocument();
                // A null resolver stops DTDs and external entities from being fetched while
                // loading.
                _xmlConfig.XmlResolver = null;
                _xmlConfig.Load(fileName);
                success = true;
            }
            catch (Exception Ex)
            {
                Global.LogException("ConfigLoad", Ex);
            }
            return success;
        }
        private void ConfigSave()
        {
            _xmlConfig.Save("config.xml");
        }

        private void VarsLoad()
        {
            _xmlVars = new XmlDocument();
            _xmlVars.XmlResolver = null;
            _xmlVars.Load("vars.xml");
        }
        private void VarsSave()
        {
            _xmlVars.Save("vars.xml");
        }

        /// ////////////////////////////////////////////////////////////////////
        ///  
        private int SynchronizeEdition(string catalogFileName, string remoteRoot, string localRoot)
        {
            int returnCode = 0;
            int lineNo = 0;
            try
            {


                StreamReader stream = new StreamReader(catalogFileName, Encoding.Default);
                // Reading stops at end of file, when the form is closing, or after the first
                // failing line. Once returnCode is -1 the remaining catalog lines are not
                // processed.
                while ((_Closing == false) && (stream.EndOfStream == false) && (returnCode >= 0))
                {
                    try
                    {
                        string line = stream.ReadLine();
                        lineNo += 1;
                        char[] delimiterChars = { '\t' };
                        string[] words = line.Split(delimiterChars);
                        // Fields are tab-separated as SYNC, relative path, length, date. Lines
                        // with any other first field, matched case-sensitively, are skipped
                        // without error.
                        if ((words.Length >= 1) && (words[0] == "SYNC"))
                        {
                            if (words.Length >= 4)
                            {
                                string source = remoteRoot + "/" + words[1];
                                string target = System.IO.Path.Combine(localRoot, words[1]);
                                // This check runs after Path.Combine. A rooted catalog path makes
                                // Combine return that path unchanged, and the check then rejects
                                // it before any folder is created.
                                if (IsPathInsideFolder(localRoot, target) == false)
                                    throw new Exception("Catalog entry outside edition root - " + words[1]);


                                if (source.Contains("CM_Add_"))
                                    System.Console.WriteLine("File contains £ sign");
                                Directory.CreateDirectory(Path.GetDirectoryName(target));
                                // Both conversions use the current culture. A malformed value
                                // throws, the line's catch records one error, and the loop stops.
                                DateTime remoteDate = Convert.ToDateTime(words[3]);
                                long remoteLength = Convert.ToInt64(words[2]);
                                FileInfo localFileInfo = new FileInfo(target);

                                Boolean update = false;
                                if (localFileInfo.Exists == true)
                                {
                                    // The catalog time is compared with the local UTC write time.
                                    // A gap of up to 2 seconds counts as equal. Example: local
                                    // 10:00:01 against catalog 10:00:00 gives 1 s, so there is no
                                    // update on time alone.
                                    TimeSpan diff = localFileInfo.LastWriteTimeUtc - remoteDate;
                                    double dsec = Math.Abs(diff.TotalSeconds);
                                    if (dsec > 2)
                                    {
                                        //diff is more than 2 seconds, is it an exact 1 hour lag ?
                                        if ((_OneHourFix == true) && (dsec == 3600))  // one hour (no seconds)
                                        {
                                            // something has mucked about with the clock time (DST suspect)
                                        }
                                        else
                                            update = true;
                                    }

                                    if (localFileInfo.Length != remoteLength)
                                        update = true;
                                }
                                else
                                    update = true;

                                if (update == true)
                                {
                                    UpdateStatus("Updating " + Path.Combine(localRoot, words[1]));

                                    // A null sender makes the progress handler clear the progress
                                    // box rather than compute a percentage.
                                    _Downloader_DownloadProgress(null, EventArgs.Empty);

                                    // Only the download path can return a negative value. Local
                                    // copies throw instead, and both cases end up in the catch
                                    // below.
                                    if (CopyRepositoryFile(source, target) < 0)
                                        throw new Exception("Failed to copy - " + source);
                                    FileInfo fi = new FileInfo(target);
                                    // The copy is stamped with the catalog time, whatever time the
                                    // copy or download left on it. Without this the next run would
                                    // see a time gap and copy the file again.
                                    fi.LastWriteTimeUtc = remoteDate;
                                }
                                else
                                {
                                    // An unchanged file still gets the catalog time written back.
                                    // A file inside the 2 s or one-hour tolerance then compares
                                    // exactly on the next run.
                                    if (localFileInfo.Exists == true) // fudge time up to date
                                    {
                                        FileInfo fi = new FileInfo(target);
                                        fi.LastWriteTimeUtc = remoteDate;
                                    }
                                    UpdateStatus("Up to date..." + Path.Combine(localRoot, words[1]));
                                }
                            }
                            else
                                throw new Exception("Insufficient parameters in SYNC command");
                        }
                    }
                    catch (Exception Ex)
                    {
                        Global.LogException("SynchronizeSoftware", Ex);
                        AddError(Ex.Message);
                        returnCode = -1;
                    }
                }
                if ((_Closing == true) && (stream.EndOfStream == false))
                {
                    AddError("Synchronization stopped by closing");
                    returnCode = -1;
                }
                stream.Close();
            }
            catch (Exception Ex)
            {
                Global.LogException("SynchronizeSoftware", Ex);
                AddError(Ex.Message);
                returnCode = -1;
            }
            return returnCode;
        }
        private static bool IsPathInsideFolder(string folder, string path)
        {
            string fullFolder = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
            // The trailing separator stops a sibling with the same prefix from passing. Example:
            // folder C:\ed must not accept C:\edition\a.dll. An empty folder means the current
            // directory.
            if (!fullFolder.EndsWith(Path.DirectorySeparatorChar.ToString()))
                fullFolder += Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(fullFolder, StringComparison.OrdinalIgnoreCase);
        }
        private int DownloadFile(string Url, string LocalFilename)
        {
            Global.LogMessage("Downloading " + Url);
            downloadStartTime = DateTime.Now;
            // The handler is attached only for this download. Removing it with a new delegate
            // works because delegates compare by target and method. downloadStartTime is the base
            // for the speed figure.
            _Downloader.DownloadProgress += new EventHandler(_Downloader_DownloadProgress);
            int ret = _Downloader.DownloadFile(Url, LocalFilename);
            _Downloader.DownloadProgress -= new EventHandler(_Downloader_DownloadProgress);
            return ret;
        }
        // Downloader event handler
        void _Downloader_DownloadProgress(object sender, EventArgs e)
        {
            // Downloads and sync run on the worker thread, so control updates are marshalled to
            // the UI thread here.
            if (this.InvokeRequired)
            {
                this.Invoke(new EventHandler(_Downloader_DownloadProgress), new object[] { sender, e });
            }
            else
            {
                if (sender == null)
                {
                    textBoxProgress.Text = "";
                }
                else
                {
                    if (_Downloader.TotalSize > 0)
                    {
                        TimeSpan timeDiff = DateTime.Now - downloadStartTime;

                        // TotalSize above zero guards the division. Example: 512,000 of 1,024,000
                        // bytes after 10 s shows 50.00% and 50.00KB/s.
                        double percentDone = _Downloader.SoFar * 100d / _Downloader.TotalSize;
                        double speed = (_Downloader.SoFar / 1024) / timeDiff.TotalSeconds;
                        textBoxProgress.Text = string.Format("{0:f2}% - {1:n0} / {2:n0} - {3:f2}KB/s",
                                                             percentDone,
                                                             _Downloader.SoFar,
                                                             _Downloader.TotalSize, speed);
                    }
                    else
                    {
                        textBoxProgress.Text = "";
                    }
                }
            }
        }

        /// ////////////////////////////////////////////////////////////////////
        private delegate void delegateStringParameter(string parm);
        private void UpdateStatus(string newStatus)
        {
            if (this.InvokeRequired)
            {
                Invoke(new delegateStringParameter(UpdateStatus), new object[] 
                { 
                    newStatus
                });
                return;
            }
            textBoxStatus.Text = newStatus;
        }
        private void ClearStatus()
        {
            textBoxStatus.Text = "";
            textBoxProgress.Text = "";
        }

        private string SubstituteVars(string msg)
        {
            string result = Regex.Replace(msg, @"\$\(LocalEditionRoot\)", _LocalEditionRoot);
            result = Regex.Replace(result, @"\$\(CDROM\)", _CDROM);
            return result;
        }
        /// <summary>
        /// Each child of OpenHubPlatform/Configuration is handled on its own. A missing attribute
        /// or a failed write throws inside the per-node catch, which logs it, adds to _Errors and
        /// goes on to the next node.
        /// </summary>
        private void ApplyConfiguration(Hotwire.Unit.Library.Edd edd)
        {
            try
            {
                foreach (XmlNode node in edd.EddDocument.SelectSingleNode("OpenHubPlatform").SelectSingleNode("Configuration"))
                {
                    try
                    {
                        if (node.Name == "IniSetting")
                        {
                            string sectionName = node.Attributes["section"].InnerText;
                            string settingName = node.Attributes["name"].InnerText;
                            string settingValue = node.Attributes["value"].InnerText;

                            // Entries for $(ShellIni) are skipped entirely. $(BootIni) maps to
                            // boot.ini in the current directory. Any other file value is used as a
                            // path as given, without SubstituteVars.
                            if (node.Attributes["file"].InnerText != "$(ShellIni)")
                            {
                                if (node.Attributes["file"].InnerText == "$(BootIni)")
                                {
                                    string fileName = System.Environment.CurrentDirectory + @"\boot.ini";
                                    IniFile ini = new IniFile(fileName);
                                    if (ini.IniReadString(sectionName, settingName, "") != settingValue)
                                        ini.IniWriteString(sectionName, settingName, settingValue);
                                }
                                else
                                {
                                    IniFile ini = new IniFile(node.Attributes["file"].InnerText);
                                    if (ini.IniReadString(sectionName, settingName, "") != settingValue)
                                        ini.IniWriteString(sectionName, settingName, settingValue);
                                }
                            }
                        }
                        else if (node.Name == "ConfigSetting")
                        {
                            string sectionName = node.Attributes["section"].InnerText;
                            string settingName = node.Attributes["name"].InnerText;
                            string settingValue = node.Attributes["value"].InnerText;
                            settingValue = SubstituteVars(settingValue);
                            string filename = node.Attributes["file"].InnerText;


                            AMS.Profile.Config config = new AMS.Profile.Config(filename);
                            config.GroupName = null;
                            string currentValue = "";
                            // If reading the current value fails, an error is recorded.
                            // currentValue stays "" and the value is still written, unless the
                            // new value is itself "".
                            try
                            {
                                currentValue = config.GetValue(sectionName, settingName).ToString();
                            }
                            catch (Exception Ex)
                            {
                                string msg = "ApplyConfiguration.ConfigSetting[" + sectionName + "][" + settingName + "][" + settingValue + "]: " + Path.GetFileName(filename);
                                AddError(msg);
                                Global.LogException(msg, Ex);
                            }
                            if (currentValue != settingValue)
                                config.SetValue(sectionName, settingName, settingValue);
                        }
                        else if (node.Name == "FileCopy")
                        {
                            string source = node.Attributes["source"].InnerText;
                            string target = node.Attributes["target"].InnerText;
                            source = SubstituteVars(source);
                            target = SubstituteVars(target);

                            // FileCopy always goes through the Downloader, whatever the source
                            // scheme. A negative result counts as an error.
                            if (DownloadFile(source, target) < 0)
                            {
                                AddError("Failed to download " + source + "-->" + target);
                            }
                        }
                    }
                    catch (Exception Ex)
                    {
                        Global.LogException("ApplyConfiguration", Ex);
                        AddError(Ex.Message);
                    }
                }
            }
            catch (Exception Ex)
            {
                Global.LogException("ApplyConfiguration", Ex);
            }
        }

        /// <summary>
        /// This changes only the in-memory document. ConfigSave is needed to write it to
        /// config.xml.
        /// </summary>
        private void FingerprintConfiguration(string fingerprint)
        {
            _xmlConfig.SelectSingleNode("OpenHubPlatform").SelectSingleNode("Fingerprint").InnerText = fingerprint;
            _LocalConfigFingerprint = fingerprint;
        }


        private Pieces.WS_UIF.UIF _MC;
        private bool BESLogIn()
        {
            bool success = false;

            if (_MC == null)
            {
                try
                {
                    _MC = new Pieces.WS_UIF.UIF();
                    _MC.Url = _BESURL;
                    XmlNode result = _MC.SignIn(_AuthKey, _UnitId);
                    if (result != null)
                    {
                        XmlNode methodResult = result.SelectSingleNode("/methodResult");
                        // Sign-in counts as done only when the methodResult text starts with "OK".
                        // A missing node throws and is logged.
                        if (methodResult.InnerText.StartsWith("OK"))
                        {
                            _LoggedIn = true;
                            success = true;
                        }
                    }
                }
                catch (Exception Ex)
                {
                    Global.LogException("BESLogin", Ex);
                }
                // A failed or refused sign-in leaves no client.
                if (success == false)
                    _MC = null;
            }
            else
                success = true;
            return success;
        }
        /// <summary>
        /// This produces Data/Jobs/Job with JobID, State, StatusCode and StatusInfo. No XML
        /// declaration is written. MainThread sends state 1 while processing and 2 at the end.
        /// </summary>
        private string CreateHeartbeatPayload(int state, int statusCode, string statusText)
        {
            System.IO.StringWriter sw = new System.IO.StringWriter();
            XmlTextWriter dataXml = new XmlTextWriter(sw);
            dataXml.WriteStartElement("Data");
            dataXml.WriteStartElement("Jobs");
            dataXml.WriteStartElement("Job");
            dataXml.WriteElementString("JobID", _JobId);
            dataXml.WriteElementString("State", state.ToString());
            dataXml.WriteElementString("StatusCode", statusCode.ToString());
            dataXml.WriteElementString("StatusInfo", statusText);
            dataXml.WriteEndElement();
            dataXml.WriteEndElement();
            dataXml.WriteEndElement();
            return sw.ToString();
        }
        /// <summary>
        /// This returns false without contacting the service when no client exists. Exceptions from
        /// the Heartbeat call are not caught here.
        /// </summary>
        public bool BESSetUpdateStatus(int state, int statusCode, string statusText)
        {
            bool success = false;
            if (_MC != null)
            {
                string payload = CreateHeartbeatPayload(state, statusCode, statusText);
                XmlNode result = _MC.Heartbeat(_AuthKey, _UnitId, 0, 0, payload);
                if (result != null)
                {
                    XmlNode methodResult = result.SelectSingleNode("/methodResult");
                    if (methodResult.InnerText.StartsWith("OK"))
                        success = true;
                }
            }
            return success;
        }
        private void MainThreadComplete(string newStatus)
        {
            if (this.InvokeRequired)
            {
                Invoke(new delegateStringParameter(MainThreadComplete), new object[] 
                { 
                    newStatus
                });
                return;
            }
            // _threadMain must be cleared before Application.Exit. FormClosing cancels the close
            // while it is set, so clearing it later would keep the form open.
            _threadMain = null;
            labelTitle.Text = newStatus;
            if (_KioskMode == false)
                buttonStart.Enabled = true;
            if (_AutoExit == true)
                Application.Exit();
        }

        /// <summary>
        /// The result is the drive letter only, without a colon, or "" when there is no CD drive.
        /// With several CD drives the last one listed wins.
        /// </summary>
        private string WhatDriveIsCDROM()
        {
            string retVal = "";
            bool found = false;
            bool more = false;
            foreach (DriveInfo d in IO.DriveInfo.GetDrives())
            {
                if (d.DriveType == DriveType.CDRom)
                {
                    found = true;
                    retVal = d.Name.Substring(0, 1);
                    if (more == true)
                        break;
                }
            }
            if (found == false)
                retVal = "";
            return retVal;
        }
        /// <summary>
        /// _Errors decides overall failure in MainThread, and a non-zero count before the catalog
        /// step skips the whole update.
        /// </summary>
        private void AddError(string msg)
        {
            _Errors++;
            _ErrorString += "ERROR - " + msg + "\r\n";
            Global.LogMessage("ERROR - " + msg + "\r\n");
        }
        /// <summary>
        /// This is a prefix match, case-insensitive in the current culture. A folder is kept if any
        /// catalog entry starts with its relative path, e.g. "data" is kept when "data\a.txt" is
        /// listed.
        /// </summary>
        private bool FolderExistsInCatalog(List<string> files, string folderName)
        {
            foreach (string file in files)
            {
                if (file.StartsWith(folderName, StringComparison.CurrentCultureIgnoreCase))
                    return true;
            }
            return false;
        }
        /// <summary>
        /// Files need a whole-path match, case-insensitive, relative to the edition root.
        /// </summary>
        private bool FileExistsInCatalog(List<string> files, string fileName)
        {
            foreach (string file in files)
            {
                if (string.Compare(file, fileName, true) == 0)
                    return true;
            }
            return false;
        }
        /// <summary>
        /// With delete false this only reports to tw. Unlisted folders are removed with all their
        /// contents. A failed delete is logged and the scan continues. Top-level names carry no
        /// leading separator because folder starts as "".
        /// </summary>
        private void CleanFolder(bool delete, string root, string folder, List<string> names, TextWriter tw)
        {
            tw.WriteLine("Scanning Folder: " + folder);
            IO.DirectoryInfo parentDir = new IO.DirectoryInfo(Path.Combine(root, folder));
            foreach (IO.DirectoryInfo dir in parentDir.GetDirectories())
            {
                string relativePath = Path.Combine(folder, dir.Name);
                if (FolderExistsInCatalog(names, relativePath) == false)
                {   // folder not in cataolog
                    tw.WriteLine("Folder not in catalog: " + relativePath);
                    if (delete == true)
                    {
                        try
                        {
                            IO.Directory.Delete(dir.FullName, true);
                        }
                        catch (Exception Ex)
                        {
                            tw.WriteLine("EXCEPTION: " + Ex.Message + " - " + Ex.StackTrace);
                        }
                    }
                }
                else
                    CleanFolder(delete, root, relativePath, names, tw);
            }
            foreach (IO.FileInfo file in parentDir.GetFiles())
            {
                string relativeName = Path.Combine(folder, file.Name);
                if (FileExistsInCatalog(names, relativeName) == false)
                {   // file not in cataolog
                    tw.WriteLine("File not in catalog: " + relativeName);
                    if (delete == true)
                    {
                        try
                        {
                            IO.File.Delete(file.FullName);
                        }
                        catch (Exception Ex)
                        {
                            tw.WriteLine("EXCEPTION: " + Ex.Message + " - " + Ex.StackTrace);
                        }
                    }
                }
            }
        }
        private int ProcessUncatalogedFiles(bool delete, string localCatalog, string localEditionRoot)
        {
            int result = 0;
            List<String> names = new List<string>();
            string[] lines = File.ReadAllLines(localCatalog, Encoding.Default);
            foreach (string line in lines)
            {
                string[] words = line.Split(new char[] { '\t' });
                if ((words.Length >= 4) && (words[0] == "SYNC"))
                    names.Add(words[1]);
            }
            // These names are compared as whole relative paths, so they protect these files only
            // at the edition root, not in subfolders.
            names.Add(IO.Path.GetFileName(_executingAssembly));
            names.Add("Tid.dll");
            names.Add(Global.LogFileName);
            names.Add("Boot.exe");
            names.Add("Boot.ini");
            names.Add("Boot.log");
            names.Add("clean.txt");
            names.Add("edition.edd");
            names.Add("edition.ecd");

            // clean.txt is written to the current directory, and its name is in the keep list
            // above.
            TextWriter tw = new StreamWriter("clean.txt");
            // On a first run the edition root is not there yet, and scanning it would throw.
            try
            {
                IO.Directory.CreateDirectory(localEditionRoot);
                CleanFolder(delete, localEditionRoot, "", names, tw);
            }
            finally
            {
                tw.Close();
            }

            return result;
        }
        private void DoFactoryReset()
        {
        }
        private void StopProcess(string processName)
        {

            UpdateStatus("Stopping " + processName);
            Process[] processes = Process.GetProcessesByName(processName);
            if (processes.Length > 0)
            {
                foreach (Process process in processes)
                    process.CloseMainWindow();
                // The wait happens only if a matching process was found. Each process gets 5
                // seconds to close its window before being killed.
                Thread.Sleep(5000);
                foreach (Process process in processes)
                {
                    if (process.HasExited == false)
                        process.Kill();
                }
            }
        }
        private void MainThread()
        {
            _Errors = 0;
            _ErrorString = "";
            _ReturnCode = -1;
            UpdateStatus("Starting");
            // FIND OUR EXE ROOT
            _executingAssembly = Assembly.GetExecutingAssembly().Location;
            Global.LogMessage("ExecutingAssembly: " + _executingAssembly);

            UpdateStatus("Processing");
            registry = new Registry();
            registry.Init();

            // LETS PROCESS THE COMMAND LINE
            Platform.Common.CommandLine.Arguments CommandLine = new Platform.Common.CommandLine.Arguments(Environment.GetCommandLineArgs());
            _JobId = CommandLine["jobid"];
            Global.LogMessage("Processing jobId: " + _JobId);
            _CleanInstall = CommandLine["cleanInstall"];
            Global.LogMessage("CleanInstall: " + _CleanInstall);
            _FactoryReset = CommandLine["factoryReset"];
            Global.LogMessage("FactoryReset: " + _FactoryReset);
            _scCode = CommandLine["scCode"];
            Global.LogMessage("scCode: " + _scCode);
            // The unit applications are stopped before any file is touched, so their files can be
            // replaced.
            StopProcess("Shell");
            StopProcess("Hotwire.Unit.Shell");
            StopProcess("Paylink");

            /// CHECK VARS 
            Platform.Common.Paths paths = new Platform.Common.Paths();
            paths.Init(System.Windows.Forms.Application.ExecutablePath, null, "", "VARS", "HW1-BBM");
            Global.LogMessage("paths.bbmRoot: " + paths.BbmRoot);
            Global.LogMessage("paths.varsRoot: " + paths.VarsRoot);
            Global.LogMessage("paths.bitsRoot: " + paths.BitsRoot);

            /// GET UNIT INFORMATION
            if (string.IsNullOrEmpty(_UnitId))
            {
                try
                {
                    // The unit id comes from the volume serial of the BBM root's drive, or the
                    // VARS root's drive when there is no BBM root. An empty serial gives "HW1-0".
                    string path = paths.BbmRoot != null ? Path.GetPathRoot(paths.BbmRoot) : Path.GetPathRoot(paths.VarsRoot);
                    Hotwire.Unit.Library.Computer computer = new Hotwire.Unit.Library.Computer();
                    string volume = computer.GetVolumeSerialNumber(path);
                    if (string.IsNullOrEmpty(volume) == true)
                        volume = "0";
                    _UnitId = "HW1-" + volume;
                }
                catch (Exception Ex)
                {
                    throw new Exception("Failed to get unitGuid from disk: ", Ex);
                }
            }
            Global.LogMessage("UnitID: " + _UnitId);
            UpdateStatus("UnitID:" + _UnitId);
            _CDROM = WhatDriveIsCDROM();
            // A failed login is not fatal. The update continues, and later status reports are
            // skipped because there is no client.
            if (BESLogIn() == true)
            {
                UpdateStatus("Logged In");
            }
            else
            {
                UpdateStatus("Login Failed");
                Thread.Sleep(2000);
            }

            string bitsRoot = paths.BitsRoot;
            Global.LogMessage("LocalBitsRoot: " + bitsRoot);
            string catalog = IO.Path.Combine(bitsRoot, "edition.edd");
            string catalogCatalog = IO.Path.Combine(bitsRoot, "edition.ecd");
            /// LOAD CATALOG
            if (_Errors == 0)
            {
                try
                {
                    string localFolder = Environment.CurrentDirectory;
                    Hotwire.Unit.Library.Edd edd = new Hotwire.Unit.Library.Edd();
                    edd.LoadFromFile(IO.Path.GetFullPath(catalog));
                    edd.RemoteRepositoryRoot = IO.Path.Combine(bitsRoot, edd.LocalRepositoryRoot);
                    edd.LocalEditionRoot = IO.Path.Combine(localFolder, edd.LocalEditionRoot);
                    _LocalEditionRoot = edd.LocalEditionRoot;

                    // edition.ecd must exist next to edition.edd. Otherwise the run records an error
                    // and does nothing else.
                    if (IO.File.Exists(catalogCatalog))
                    {
                        BESSetUpdateStatus(1, 0, "Processing");
                        UpdateStatus("Updating");
                        int result = 0;

                        string localCatalog = IO.Path.Combine(localFolder, "edition.edd");
                        string localCatalogCatalog = IO.Path.Combine(localFolder, "edition.ecd");
                        IO.File.Copy(catalog, localCatalog, true);
                        IO.File.Copy(catalogCatalog, localCatalogCatalog, true);

                        // A factory reset forces a clean with deletion. Any other non-null
                        // cleanInstall value only writes the clean.txt report.
                        if ((_FactoryReset != null) && (_FactoryReset == "yes"))
                        {
                            UpdateStatus("Factory Reset");
                            DoFactoryReset();
                            _CleanInstall = "yes"; // implied - no point doing this if a factory reset has cleaned it all up
                        }

                        if (_CleanInstall != null)
                        {
                            UpdateStatus("Cleaning");
                            if (_CleanInstall == "yes")
                                ProcessUncatalogedFiles(true, localCatalogCatalog, edd.LocalEditionRoot); // PASS IN THE EDITION DIRECTORY
                            else
                                ProcessUncatalogedFiles(false, localCatalogCatalog, edd.LocalEditionRoot); // PASS IN THE EDITION DIRECTORY
                        }

                        if (_SynchronizeSoftware == true)
                        {
                            result = SynchronizeEdition(catalogCatalog, edd.RemoteRepositoryRoot, edd.LocalEditionRoot);
                        }

                        // Configuration and ScCode are applied only when sync did not fail. With sync
                        // disabled, result stays 0 and they are still applied.
                        if (result >= 0)
                        {
                            ApplyConfiguration(edd);
                            if (_scCode != null)
                                registry.SetAppSetting("ScCode", _scCode);
                        }
                    }
                    else
                    {
                        string msg = "Catalog file not found";
                        AddError(msg);
                        UpdateStatus(msg);
                    }
                }
                catch (Exception Ex)
                {
                    // A missing edition.edd or a failed copy ends the update with an error.
                    Global.LogException("MainThread", Ex);
                    AddError(Ex.Message);
                }
            }

            /// UPDATE BES
            string displayresult;
            string bbmresult;
            // _ReturnCode is 0 only when no error was recorded during the run. The full error list
            // goes to the back end with state 2.
            if (_Errors > 0)
            {
                _ReturnCode = -1;
                displayresult = "Update Failed ... Please Wait";
                bbmresult = "Complete with " + _Errors + " errors" + " (" + _ErrorString + ")";
                UpdateStatus("Complete with " + _Errors + " errors");
            }
            else
            {
                _ReturnCode = 0;
                displayresult = "Update Complete ... Please Wait";
                bbmresult = "Complete";
                UpdateStatus("Complete");
            }
            BESSetUpdateStatus(2, _ReturnCode, bbmresult);
            MainThreadComplete(displayresult);
        }
        private int CopyRepositoryFile(string source, string destination)
        {
            if (source.StartsWith("http:"))
            {
                return DownloadFile(source, destination);
            }
            else
            {
                if (source.StartsWith("file:///"))
                {
                    File.Copy(source.Substring(8), destination, true);
                    return 1;
                }
                else
                {
                    File.Copy(source, destination, true);
                    return 1;
                }
            }
        }
        public FormMain()
        {
            InitializeComponent();
            _Downloader = new Downloader();
        }

        private void FormMain_Load(object sender, EventArgs e)
        {
            try
            {
                try
                {
                    // A missing or invalid setting throws and is ignored, so the default of true
                    // stays.
                    _KioskMode = bool.Parse(System.Configuration.ConfigurationSettings.AppSettings.Get("KioskMode"));
                }
                catch { }
                try
                {
                    _AutoExit = bool.Parse(System.Configuration.ConfigurationSettings.AppSettings.Get("AutoExit"));
                }
                catch { }
                _BESURL = System.Configuration.ConfigurationSettings.AppSettings.Get("BESURL") ?? _BESURL;
                if (_KioskMode == true)
                {
                    this.FormBorderStyle = FormBorderStyle.None;
                    this.Left = 0;
                    this.Top = 0;
                    this.Width = Screen.PrimaryScreen.Bounds.Width;
                    this.Height = Screen.PrimaryScreen.Bounds.Height;
                    buttonStart.Visible = false;

                }
                Global.LogFileName = Application.ProductName + ".log";
                // The log is restarted on every launch. File.Delete does not fail when the file is
                // missing.
                File.Delete(Global.LogFileName);

                labelTitle.Text = "Updating ... Please do not switch off";
                progressBarStatus.Width = 200;
                progressBarStatus.Left = this.Width / 2 - progressBarStatus.Width / 2;
                progressBarStatus.Top = textBoxStatus.Top + 80;
                progressBarStatus.Visible = false;
                if (_KioskMode == true)
                    DoUpdate();
            }
            catch (Exception Ex)
            {
                Global.LogException("FormMain_Load", Ex);
            }
        }
        private void DoUpdate()
        {
            buttonStart.Enabled = false;
            ClearStatus();
            // Only one worker runs at a time. A repeat start while one is running only clears the
            // status boxes.
            if (_threadMain == null)
            {
                _threadMain = new Thread(new ThreadStart(MainThread));
                _threadMain.Start();
            }
        }
        private void FormMain_FormClosing(object sender, FormClosingEventArgs e)
        {
            _Closing = true;
            if (_Downloader != null)
                _Downloader.Closing = true;


            // Closing is refused while the worker runs. _Closing makes SynchronizeEdition stop
            // after its current catalog line, and MainThreadComplete clears _threadMain when the
            // run ends.
            if (_threadMain != null)
                e.Cancel = true;
        }
        private int RegisterDLL(string fileName)
        {
            int result = -1;
            try
            {
                Process p = new Process();
                p.EnableRaisingEvents = false;
                p.StartInfo.FileName = @"regsvr32";
                p.StartInfo.Arguments = "/s \"" + fileName + "\"";
                p.Start();
                // If the process is still running after 10 s, reading ExitCode throws, and the
                // catch returns -1. Positive exit codes are mapped to -1.
                p.WaitForExit(10000);
                result = p.ExitCode;
                if (result > 0)
                    result = -1;
            }
            catch (Exception Ex)
            {
                Global.LogException("RegisterDLL", Ex);
            }
            return result;
        }
        private int RunRegFile(string fileName)
        {
            int result = -1;
            try
            {
                Process p = new Process();
                p.EnableRaisingEvents = false;
                p.StartInfo.FileName = @"regedit";
                p.StartInfo.Arguments = "/S \"" + fileName + "\"";
                p.Start();
                // The exit code is returned unchanged. A timeout lands in the catch and gives -1.
                p.WaitForExit(10000);
                result = p.ExitCode;
            }
            catch (Exception Ex)
            {
                Global.LogException("RunRegFile", Ex);
            }
            return result;
        }
        public static void ExtractResourceToFile(string resourceName, string filename)
        {
            // An existing file is never overwritten.
            if (!File.Exists(filename))
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
                using (FileStream fs = new FileStream(filename, FileMode.Create))
                {
                    byte[] b = new byte[s.Length];
                    s.Read(b, 0, b.Length);
                    fs.Write(b, 0, b.Length);
                }
        }

        private void buttonStart_Click(object sender, EventArgs e)
        {
            DoUpdate();
        }

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.ProgressBar progressBarStatus;
        private System.Windows.Forms.Label labelTitle;
        private System.Windows.Forms.Button buttonStart;
        private System.Windows.Forms.TextBox textBoxStatus;
        private System.Windows.Forms.TextBox textBoxProgress;
        private System.Windows.Forms.PictureBox pictureBox1;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormMain));
            this.progressBarStatus = new System.Windows.Forms.ProgressBar();
            this.labelTitle = new System.Windows.Forms.Label();
            this.buttonStart = new System.Windows.Forms.Button();
            this.textBoxStatus = new System.Windows.Forms.TextBox();
            this.textBoxProgress = new System.Windows.Forms.TextBox();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.SuspendLayout();
            // 
            // progressBarStatus
            // 
            this.progressBarStatus.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.progressBarStatus.BackColor = System.Drawing.Color.White;
            this.progressBarStatus.Enabled = false;
            this.progressBarStatus.Location = new System.Drawing.Point(435, 573);
            this.progressBarStatus.Name = "progressBarStatus";
            this.progressBarStatus.Size = new System.Drawing.Size(149, 18);
            this.progressBarStatus.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
            this.progressBarStatus.TabIndex = 10;
            // 
            // labelTitle
            // 
            this.labelTitle.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.labelTitle.BackColor = System.Drawing.Color.Transparent;
            this.labelTitle.Font = new System.Drawing.Font("HelveticaNeue", 15.75F, System.Drawing.FontStyle.Italic, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelTitle.ForeColor = System.Drawing.Color.White;
            this.labelTitle.Location = new System.Drawing.Point(6, 371);
            this.labelTitle.Name = "labelTitle";
            this.labelTitle.Size = new System.Drawing.Size(706, 33);
            this.labelTitle.TabIndex = 9;
            this.labelTitle.Text = "Hotwire";
            this.labelTitle.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // buttonStart
            // 
            this.buttonStart.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.buttonStart.ForeColor = System.Drawing.Color.Transparent;
            this.buttonStart.Location = new System.Drawing.Point(919, 705);
            this.buttonStart.Margin = new System.Windows.Forms.Padding(2);
            this.buttonStart.Name = "buttonStart";
            this.buttonStart.Size = new System.Drawing.Size(86, 25);
            this.buttonStart.TabIndex = 8;
            this.buttonStart.Text = "Start";
            this.buttonStart.UseVisualStyleBackColor = true;
            this.buttonStart.Click += new System.EventHandler(this.buttonStart_Click);
            // 
            // textBoxStatus
            // 
            this.textBoxStatus.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.textBoxStatus.BackColor = System.Drawing.Color.Black;
            this.textBoxStatus.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.textBoxStatus.Enabled = false;
            this.textBoxStatus.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Italic, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.textBoxStatus.ForeColor = System.Drawing.Color.White;
            this.textBoxStatus.Location = new System.Drawing.Point(2, 453);
            this.textBoxStatus.Margin = new System.Windows.Forms.Padding(2);
            this.textBoxStatus.Name = "textBoxStatus";
            this.textBoxStatus.ReadOnly = true;
            this.textBoxStatus.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.textBoxStatus.Size = new System.Drawing.Size(710, 14);
            this.textBoxStatus.TabIndex = 7;
            this.textBoxStatus.Text = "{textBoxStatus}";
            this.textBoxStatus.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this.textBoxStatus.WordWrap = false;
            // 
            // textBoxProgress
            // 
            this.textBoxProgress.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.textBoxProgress.BackColor = System.Drawing.Color.Black;
            this.textBoxProgress.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.textBoxProgress.Enabled = false;
            this.textBoxProgress.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Italic, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.textBoxProgress.ForeColor = System.Drawing.Color.White;
            this.textBoxProgress.Location = new System.Drawing.Point(2, 482);
            this.textBoxProgress.Margin = new System.Windows.Forms.Padding(2);
            this.textBoxProgress.Name = "textBoxProgress";
            this.textBoxProgress.ReadOnly = true;
            this.textBoxProgress.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.textBoxProgress.Size = new System.Drawing.Size(710, 14);
            this.textBoxProgress.TabIndex = 12;
            this.textBoxProgress.Text = "{textBoxProgress}";
            this.textBoxProgress.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this.textBoxProgress.WordWrap = false;
            // 
            // pictureBox1
            // 
            this.pictureBox1.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.pictureBox1.Image = Resource1.HotwireLogoLarge;
            this.pictureBox1.Location = new System.Drawing.Point(721, 198);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(205, 369);
            this.pictureBox1.TabIndex = 13;
            this.pictureBox1.TabStop = false;
            // 
            // FormMain
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.Black;
            this.ClientSize = new System.Drawing.Size(1016, 741);
            this.Controls.Add(this.pictureBox1);
            this.Controls.Add(this.textBoxProgress);
            this.Controls.Add(this.progressBarStatus);
            this.Controls.Add(this.labelTitle);
            this.Controls.Add(this.buttonStart);
            this.Controls.Add(this.textBoxStatus);
            this.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "FormMain";
            this.Text = "Pieces";
            this.Load += new System.EventHandler(this.FormMain_Load);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.FormMain_FormClosing);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
