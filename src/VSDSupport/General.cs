using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace VSDSupport
{
    public static class General
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool GetVolumeInformation(string rootPathName, StringBuilder volumeNameBuffer, int volumeNameSize,
                                                        out uint volumeSerialNumber, out uint maximumComponentLength,
                                                        out uint fileSystemFlags, StringBuilder fileSystemNameBuffer, int fileSystemNameSize);

        /*
         * The installation ID: the volume serial number of the system drive, or where there is no kernel32
         * (Mono on Linux) the first 8 hex digits of this machine's /etc/machine-id
         */
        public static uint GetHDSerialNumber()
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                uint serialNumber, maximumComponentLength, fileSystemFlags;
                // The root of the drive holding the system directory, e.g. C:\ from
                // C:\Windows\System32, as GetVolumeInformation takes a root path.
                string root = Path.GetPathRoot(Environment.SystemDirectory);
                // Name buffers are not wanted, so null with size 0 is passed.
                if (GetVolumeInformation(root, null, 0, out serialNumber, out maximumComponentLength, out fileSystemFlags, null, 0))
                {
                    return serialNumber;
                }
            }
            // Also reached on Windows when GetVolumeInformation fails. Eight hex digits fill a
            // uint exactly; a shorter file makes Substring throw.
            return Convert.ToUInt32(File.ReadAllText("/etc/machine-id").Substring(0, 8), 16);
        }
    }
}
