using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Net.NetworkInformation;

namespace ExternalMusicLibrary
{
    public static class MusicUtility
    {
        // The music files the two engines play: WPF's MediaPlayer and the QuickTime one (".m4p").
        private static readonly HashSet<string> SupportedExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".mp3", ".wma", ".wav", ".mid", ".midi", ".m4a", ".aac", ".m4p"
        };

        // Keeps the entries with a supported music extension, in their order.
        public static List<string> FilterUnSupportedFiles(List<string> fileList)
        {
            List<string> retList = new List<string>();
            foreach (string file in fileList)
            {
                if (!string.IsNullOrEmpty(file) && SupportedExtensions.Contains(Path.GetExtension(file)))
                    retList.Add(file);
            }
            return retList;
        }

        // A path on a mapped network drive, e.g. Z:\Music, becomes \\server\share\Music; any other
        // path is returned as it is.
        public static string GetUNCPathFromNetworkPath(string path)
        {
            if (!IsOnNetworkDrive(path))
                return path;
            string drive = path.Substring(0, 2).ToUpper();
            using (ManagementObject disk = new ManagementObject(string.Format("Win32_LogicalDisk.DeviceID=\"{0}\"", drive)))
            {
                string share = disk["ProviderName"] as string;
                if (string.IsNullOrEmpty(share))
                    return path;
                return share.TrimEnd('\\') + path.Substring(2);
            }
        }

        // The root names (e.g. "C:\") of the ready fixed drives that are not on a USB bus.
        public static List<string> GetFixedDriveList()
        {
            List<string> driveList = new List<string>();
            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                if (drive.IsReady && drive.DriveType == DriveType.Fixed &&
                    Win32API_GetDriveBusType.GetDriveBusType(drive) != Win32API_GetDriveBusType.STORAGE_BUS_TYPE.BusTypeUsb)
                    driveList.Add(drive.Name);
            }
            return driveList;
        }

        public static bool PathIsNetworkPath(string path)
        {
            return !string.IsNullOrEmpty(path) && (path.StartsWith(@"\\") || IsOnNetworkDrive(path));
        }

        public static bool IsConnectedToInternet()
        {
            return NetworkInterface.GetIsNetworkAvailable();
        }

        private static bool IsOnNetworkDrive(string path)
        {
            return !string.IsNullOrEmpty(path) && path.Length >= 2 && path[1] == ':' &&
                new DriveInfo(path.Substring(0, 1)).DriveType == DriveType.Network;
        }
    }
}
