/*
 * Works out where this unit keeps its variables, bits and registration data, based on the drive
 * the executable runs from. Each static Get*Root method starts with a folder under the user's
 * ApplicationData. If the executable's drive has the volume label "HW1", it instead uses a folder
 * on the first ready drive with the matching label ("VARS", "BITS" or "REG"), or the same folder
 * on the executable's own drive when no such drive exists. Init stores the vars and bits roots and
 * looks up BbmRoot by label; the reg root is only available by calling GetRegRoot.
 */
using System;
using System.IO;

namespace Platform.Common
{
    public class Paths
    {
        /// <summary>
        /// Root of the drive labelled with Init's bbmLabel, for example "G:\", or null when no
        /// ready drive has that label.
        /// </summary>
        public string BbmRoot;
        /// <summary>
        /// Folder for this unit's variables, as returned by GetVarsRoot for the same exe path and
        /// unit ID.
        /// </summary>
        public string VarsRoot;
        /// <summary>
        /// Folder shared by all units for bits, as returned by GetBitsRoot.
        /// </summary>
        public string BitsRoot;

        /// <summary>
        /// Sets the roots for this unit. BbmRoot is the root folder of the ready drive labelled
        /// bbmLabel, or null when there is none.
        /// </summary>
        public void Init(string exePath, string unitID, string unused, string varsLabel, string bbmLabel)
        {
            VarsRoot = GetVarsRoot(exePath, unitID);
            BitsRoot = GetBitsRoot(exePath);
            // Cleared first, so a repeated Init that finds no matching drive leaves null rather
            // than the earlier root.
            BbmRoot = null;
            foreach (DriveInfo d in DriveInfo.GetDrives())
            {
                // Reading a drive's readiness or label can throw; the empty catch skips that drive
                // and keeps scanning.
                try
                {
                    if (d.IsReady && d.VolumeLabel == bbmLabel)
                    {
                        BbmRoot = d.RootDirectory.ToString();
                        // The first matching drive in GetDrives order wins.
                        break;
                    }
                }
                catch
                {
                }
            }
        }

        public static string GetVarsRoot(string exePath, string unitID)
        {
            string vars = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Hotwire\\" + unitID);

            string dir = Path.GetDirectoryName(exePath);

            // Only a drive-letter folder deeper than the root qualifies. "E:\App" (length 6)
            // passes. An executable at "E:\" (length 3) or on a UNC path keeps the ApplicationData
            // default.
            if (dir.Length > 3 && dir[1] == ':')
            {
                DriveInfo di = new DriveInfo(dir.Substring(0, 1));

                if (di.VolumeLabel == "HW1")
                {
                    // SD DRIVE
                    string sdVars = null;

                    foreach (DriveInfo d in DriveInfo.GetDrives())
                    {
                        try
                        {
                            if (d.IsReady && d.VolumeLabel == "VARS")
                            {
                                // For unit "U7" on a drive F: labelled VARS, this gives
                                // "F:\Vars\Hotwire\U7".
                                sdVars = Path.Combine(d.RootDirectory.ToString(), "Vars\\Hotwire\\" + unitID);
                                break;
                            }
                        }
                        catch
                        {
                        }
                    }

                    if (sdVars != null)
                    {
                        vars = sdVars;
                    }
                    else
                    {
                        // With no VARS drive, the same layout is used on the executable's drive,
                        // for example "E:\Vars\Hotwire\U7".
                        vars = Path.Combine(di.RootDirectory.ToString(), "Vars\\Hotwire\\" + unitID);
                    }
                }
            }
           
            return vars;
        }

        public static string GetBitsRoot(string exePath)
        {
            string bits = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Hotwire\\Bits");

            string dir = Path.GetDirectoryName(exePath);

            // Uses the same drive-letter test and "HW1" check as GetVarsRoot. Unlike the vars
            // path, the bits path has no unit ID in it.
            if (dir.Length > 3 && dir[1] == ':')
            {
                DriveInfo di = new DriveInfo(dir.Substring(0, 1));

                if (di.VolumeLabel == "HW1")
                {
                    // SD DRIVE
                    string sdBits = null;

                    foreach (DriveInfo d in DriveInfo.GetDrives())
                    {
                        try
                        {
                            // Drives that throw here are skipped by the catch below; the first
                            // ready "BITS" drive wins.
                            if (d.IsReady && d.VolumeLabel == "BITS")
                            {
                                sdBits = Path.Combine(d.RootDirectory.ToString(), "Bits");
                                break;
                            }
                        }
                        catch
                        {
                        }
                    }

                    if (sdBits != null)
                    {
                        bits = sdBits;
                    }
                    else
                    {
                        bits = Path.Combine(di.RootDirectory.ToString(), "Bits");
                    }
                }
            }

            return bits;
        }

        public static string GetRegRoot(string exePath)
        {
            string reg = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Hotwire\\Reg");

            string dir = Path.GetDirectoryName(exePath);

            if (dir.Length > 3 && dir[1] == ':')
            {
                DriveInfo di = new DriveInfo(dir.Substring(0, 1));

                if (di.VolumeLabel == "HW1")
                {
                    // SD DRIVE
                    string sdReg = null;

                    foreach (DriveInfo d in DriveInfo.GetDrives())
                    {
                        try
                        {
                            // Uses the same selection rule, matching on "REG", and falls back to
                            // "Reg" on the executable's drive.
                            if (d.IsReady && d.VolumeLabel == "REG")
                            {
                                sdReg = Path.Combine(d.RootDirectory.ToString(), "Reg");
                                break;
                            }
                        }
                        catch
                        {
                        }
                    }

                    if (sdReg != null)
                    {
                        reg = sdReg;
                    }
                    else
                    {
                        reg = Path.Combine(di.RootDirectory.ToString(), "Reg");
                    }
                }
            }

            return reg;
        }
    }
}
