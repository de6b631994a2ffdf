using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Hotwire.Unit.Library
{
    public class Computer
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool GetVolumeInformation(string rootPathName, StringBuilder volumeNameBuffer, int volumeNameSize,
            out uint volumeSerialNumber, out uint maximumComponentLength, out uint fileSystemFlags,
            StringBuilder fileSystemNameBuffer, int nFileSystemNameSize);

        /// <summary>
        /// The serial of the volume holding rootPath, as text, or "" where the system has none
        /// (under Mono on Linux there is no kernel32).
        /// </summary>
        public string GetVolumeSerialNumber(string rootPath)
        {
            try
            {
                uint serial, maxLength, flags;
                if (GetVolumeInformation(rootPath, null, 0, out serial, out maxLength, out flags, null, 0))
                    return serial.ToString();
            }
            catch (DllNotFoundException)
            {
            }
            catch (EntryPointNotFoundException)
            {
            }
            return "";
        }
    }
}
