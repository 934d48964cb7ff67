/*
 * Binds the native CLMLClient.dll media-library client through P/Invoke and mirrors the records it
 * returns as sequential structs. Commands such as Initialize, ScanFolder or MonitorFolder pass
 * their arguments straight through and return the native result unchanged. Each query gets back a
 * row count plus a pointer to a native array. ReadRows walks that array one Marshal.SizeOf(T) step
 * at a time and copies every element into a managed struct, so the returned lists hold managed
 * strings rather than native pointers. A negative count becomes null and zero becomes an empty
 * list; GetThumbnailByFilePath copies a byte buffer the same way.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace ExternalMusicLibrary
{
    // Called by the media-library service on each change; pCBEntry points to a MediaLib_CallbackEntry.
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate bool MediaLibCallbackDelegate(IntPtr pCBEntry);

    /// <summary>
    /// Field order, types and the sequential layout must match the native record exactly, because
    /// ReadRows reads each element by byte offset; each LPWStr field is a native pointer to a
    /// UTF-16 string that PtrToStructure turns into a managed string.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct MediaLib_RecordID
    {
        public int id;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string mediaFullPath;
    }

    /// <summary>
    /// Only position, not name, ties a field to the native data, so reordering these fields to
    /// match Song's properties would read each string from a neighbouring pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct MediaLib_MusicInfo
    {
        public int id;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string album;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string artist;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string mediaFullPath;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string title;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string albumArtist;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string byArtist;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string genre;
    }

    /// <summary>
    /// albumID sits between pointer fields, so in a 64-bit process the struct carries 4 padding
    /// bytes after it, and Marshal.SizeOf, which sets ReadRows' stride, counts them.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct MediaLib_GetAlbumListResult
    {
        [MarshalAs(UnmanagedType.LPWStr)]
        public string album;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string mediaAlbumArtist;
        public int albumID;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string mediaFullPath;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct MediaLib_GetTypeListResult
    {
        public int id;
        public int libraryType;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string name;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string mediaFullPath;
    }

    /// <summary>
    /// Holds just a string pointer, so the stride ReadRows uses for GetWatchingList equals the
    /// pointer size, 8 bytes in a 64-bit process.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct MediaLib_WatchFolder
    {
        [MarshalAs(UnmanagedType.LPWStr)]
        public string watchFolderPath;
    }

    /// <summary>
    /// The record behind the callback's pCBEntry; the examples pass its nContext to
    /// GetPathListByContext, and the tests expect nCommitted to be 3 after a recursive scan of
    /// three songs.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct MediaLib_CallbackEntry
    {
        [MarshalAs(UnmanagedType.LPWStr)]
        public string strEvent;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string strSubEvent;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string strType;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string strFilePath;
        public int nID;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string strIdList;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string strTypeList;
        public int nCommitted;
        public int nContext;
    }

    // The binding of the CLML media-library client. Queries hand back a row count (-1 when the call
    // fails) and the rows, which are copied here before the next call.
    public class CLMLCtrlNativeMethod
    {
        // Which songs of a path list GetSongListByPathList gives: those in the library, or all.
        public int InWatchingList_InLib = 0;
        /// <summary>
        /// These are instance fields, not constants, so a caller needs an instance to read them;
        /// the value goes unchanged into GetSongListByPathList's nWatchingType.
        /// </summary>
        public int InWatchingList_AllList = 1;

        /// <summary>
        /// The DLL is looked up by name on the first call to one of these functions, not when the
        /// class is created; if it cannot be found, that call throws DllNotFoundException.
        /// </summary>
        private const string Client = "CLMLClient.dll";

        /// <summary>
        /// The delegate is marshalled to a native function pointer that stays valid only while the
        /// delegate object is alive, so whoever calls Initialize must hold a reference to it for as
        /// long as the service may call back.
        /// </summary>
        [DllImport(Client)]
        private static extern bool CLML_Initialize(MediaLibCallbackDelegate callback);
        [DllImport(Client)]
        private static extern void CLML_UnInitialize();
        [DllImport(Client)]
        private static extern bool CLML_ConnectToCLMLSvc();
        [DllImport(Client)]
        private static extern void CLML_SetDatabaseID(int nID);
        [DllImport(Client)]
        private static extern bool CLML_ScanFolder([MarshalAs(UnmanagedType.LPWStr)] string folderPath, bool bRecursive, int nPriority, int nDatabaseID);
        [DllImport(Client)]
        private static extern bool CLML_MonitorFolder([MarshalAs(UnmanagedType.LPWStr)] string folderPath, int nDatabaseID, bool bRecursive);
        [DllImport(Client)]
        private static extern bool CLML_DiscardFolder([MarshalAs(UnmanagedType.LPWStr)] string folderPath);
        /// <summary>
        /// The string array goes across as an array of UTF-16 string pointers; count gives the
        /// native side its length, because a marshalled array carries none.
        /// </summary>
        [DllImport(Client)]
        private static extern bool CLML_SetInterestItems([MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr)] string[] paths, int count, int nDatabaseID,
            int bMiniThumb, int bSmallThumb, int bMediumThumb, int bLargeThumb);
        /// <summary>
        /// Like every row query below, this returns the number of rows and sets rows to the first
        /// element of a native array of structs.
        /// </summary>
        [DllImport(Client)]
        private static extern int CLML_GetWatchingList(out IntPtr rows);
        [DllImport(Client)]
        private static extern int CLML_GetPathListByContext(int nContext, int nIndex, out IntPtr rows);
        [DllImport(Client)]
        private static extern int CLML_GetSongListByQueryCmd([MarshalAs(UnmanagedType.LPWStr)] string cmd, [MarshalAs(UnmanagedType.LPWStr)] string param1,
            [MarshalAs(UnmanagedType.LPWStr)] string param2, [MarshalAs(UnmanagedType.LPWStr)] string param3, bool bPathCare, out IntPtr rows);
        [DllImport(Client)]
        private static extern int CLML_GetSongListByPathList([MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr)] string[] paths, int count,
            int nDatabaseID, int nWatchingType, out IntPtr rows);
        [DllImport(Client)]
        private static extern int CLML_GetRecordListByIDlist(int[] ids, int count, int nDatabaseID, out IntPtr rows);
        [DllImport(Client)]
        private static extern int CLML_GetAlbumListByQueryCmd([MarshalAs(UnmanagedType.LPWStr)] string cmd, [MarshalAs(UnmanagedType.LPWStr)] string param1,
            [MarshalAs(UnmanagedType.LPWStr)] string param2, [MarshalAs(UnmanagedType.LPWStr)] string param3, int nDatabaseID, out IntPtr rows);
        [DllImport(Client)]
        private static extern int CLML_GetTypeListByQueryCmd([MarshalAs(UnmanagedType.LPWStr)] string cmd, int nStart, int nCount, uint nID, int nDatabaseID,
            [MarshalAs(UnmanagedType.LPWStr)] string param1, [MarshalAs(UnmanagedType.LPWStr)] string param2, [MarshalAs(UnmanagedType.LPWStr)] string param3, out IntPtr rows);
        /// <summary>
        /// This is the only query that yields a bare number and no rows, so nothing is copied.
        /// </summary>
        [DllImport(Client)]
        private static extern int CLML_GetCountByQueryCmd([MarshalAs(UnmanagedType.LPWStr)] string cmd, int nStart, int nCount,
            [MarshalAs(UnmanagedType.LPWStr)] string param1, [MarshalAs(UnmanagedType.LPWStr)] string param2);
        [DllImport(Client)]
        private static extern int CLML_GetiTunesMusicListInPlaylist([MarshalAs(UnmanagedType.LPWStr)] string playlistName, int nStart, int nCount, out IntPtr rows);
        [DllImport(Client)]
        private static extern bool CLML_HasAlbumArt([MarshalAs(UnmanagedType.LPWStr)] string filePath);
        /// <summary>
        /// Returns the byte length of the picture and sets bytes to its first byte.
        /// </summary>
        [DllImport(Client)]
        private static extern int CLML_GetThumbnailByFilePath([MarshalAs(UnmanagedType.LPWStr)] string identifier, int thumbType, bool bAlbum, out IntPtr bytes);

        /// <summary>
        /// The delegate is handed over without being stored in this object, so keeping it alive is
        /// left to the caller.
        /// </summary>
        public bool Initialize(MediaLibCallbackDelegate callback)
        {
            return CLML_Initialize(callback);
        }

        public void UnInitialize()
        {
            CLML_UnInitialize();
        }

        public bool ConnectToCLMLSvc()
        {
            return CLML_ConnectToCLMLSvc();
        }

        public void SetDatabaseID(int nID)
        {
            CLML_SetDatabaseID(nID);
        }

        public bool ScanFolder(string folderPath, bool bRecursive, int nPriority, int nDatabaseID)
        {
            return CLML_ScanFolder(folderPath, bRecursive, nPriority, nDatabaseID);
        }

        public bool MonitorFolder(string folderPath, int nDatabaseID, bool bRecursive)
        {
            return CLML_MonitorFolder(folderPath, nDatabaseID, bRecursive);
        }

        public bool DiscardFolder(string folderPath)
        {
            return CLML_DiscardFolder(folderPath);
        }

        public bool SetInterestItems(List<string> pathList, int nDatabaseID, int bMiniThumb, int bSmallThumb, int bMediumThumb, int bLargeThumb)
        {
            // ToArray copies the list into the array the marshaller needs and Count gives its
            // length; a null list throws NullReferenceException before the native call.
            return CLML_SetInterestItems(pathList.ToArray(), pathList.Count, nDatabaseID, bMiniThumb, bSmallThumb, bMediumThumb, bLargeThumb);
        }

        public List<MediaLib_WatchFolder> GetWatchingList()
        {
            IntPtr rows;
            int count = CLML_GetWatchingList(out rows);
            return ReadRows<MediaLib_WatchFolder>(count, rows);
        }

        public List<MediaLib_RecordID> GetPathListByContext(int nContext, int nIndex)
        {
            IntPtr rows;
            int count = CLML_GetPathListByContext(nContext, nIndex, out rows);
            return ReadRows<MediaLib_RecordID>(count, rows);
        }

        public List<MediaLib_RecordID> GetSongListByQueryCmd(string cmd, string param1, string param2, string param3, bool bPathCare)
        {
            IntPtr rows;
            int count = CLML_GetSongListByQueryCmd(cmd, param1, param2, param3, bPathCare, out rows);
            return ReadRows<MediaLib_RecordID>(count, rows);
        }

        public List<MediaLib_RecordID> GetSongListByPathList(List<string> pathList, int nDatabaseID, int nWatchingType)
        {
            IntPtr rows;
            int count = CLML_GetSongListByPathList(pathList.ToArray(), pathList.Count, nDatabaseID, nWatchingType, out rows);
            return ReadRows<MediaLib_RecordID>(count, rows);
        }

        public List<MediaLib_MusicInfo> GetRecordListByIDlist(List<int> idList, int nDatabaseID)
        {
            IntPtr rows;
            int count = CLML_GetRecordListByIDlist(idList.ToArray(), idList.Count, nDatabaseID, out rows);
            return ReadRows<MediaLib_MusicInfo>(count, rows);
        }

        /// <summary>
        /// Only each LiteSong's RecordID is used, in list order, so Path plays no part, and a
        /// LiteSong whose RecordID was never set goes in as 0.
        /// </summary>
        public List<MediaLib_MusicInfo> GetRecordListByIDlist(List<LiteSong> liteSongList, int nDatabaseID)
        {
            return GetRecordListByIDlist(liteSongList.ConvertAll(song => song.RecordID), nDatabaseID);
        }

        public List<MediaLib_GetAlbumListResult> GetAlbumListByQueryCmd(string cmd, string param1, string param2, string param3, int nDatabaseID = -99)
        {
            IntPtr rows;
            int count = CLML_GetAlbumListByQueryCmd(cmd, param1, param2, param3, nDatabaseID, out rows);
            return ReadRows<MediaLib_GetAlbumListResult>(count, rows);
        }

        public List<MediaLib_GetTypeListResult> GetTypeListByQueryCmd(string cmd, int nStart, int nCount, uint nID, int nDatabaseID, string param1, string param2, string param3)
        {
            IntPtr rows;
            int count = CLML_GetTypeListByQueryCmd(cmd, nStart, nCount, nID, nDatabaseID, param1, param2, param3, out rows);
            return ReadRows<MediaLib_GetTypeListResult>(count, rows);
        }

        /// <summary>
        /// The native result is returned as it is, with no null mapping.
        /// </summary>
        public int GetCountByQueryCmd(string cmd, int nStart, int nCount, string param1, string param2)
        {
            return CLML_GetCountByQueryCmd(cmd, nStart, nCount, param1, param2);
        }

        public List<string> GetiTunesMusicListInPlaylist(string playlistName, int nStart, int nCount)
        {
            IntPtr rows;
            int count = CLML_GetiTunesMusicListInPlaylist(playlistName, nStart, nCount, out rows);
            List<MediaLib_RecordID> records = ReadRows<MediaLib_RecordID>(count, rows);
            // Keeps only each row's mediaFullPath, in row order; a failed call stays null instead
            // of becoming an empty list.
            return records == null ? null : records.ConvertAll(record => record.mediaFullPath);
        }

        public bool HasAlbumArt(string filePath)
        {
            return CLML_HasAlbumArt(filePath);
        }

        // thumbType 0 -> mini, 1 -> small, 2 -> medium, 3 -> large; null when there is no picture.
        public MemoryStream GetThumbnailByFilePath(string identifier, int thumbType, bool bAlbum)
        {
            IntPtr bytes;
            int length = CLML_GetThumbnailByFilePath(identifier, thumbType, bAlbum, out bytes);
            // Only a negative length means no picture; any other length, including zero, goes on
            // to the copy.
            if (length < 0)
                return null;
            byte[] data = new byte[length];
            // The bytes are copied into managed memory, so the returned stream does not depend on
            // the native buffer after this call.
            Marshal.Copy(bytes, data, 0, length);
            return new MemoryStream(data);
        }

        /// <summary>
        /// Reads count consecutive structs from rows, with element i at rows + i *
        /// Marshal.SizeOf(T). For MediaLib_RecordID in a 64-bit process the size is 16 (an int, 4
        /// padding bytes and a string pointer), so row 2 starts 32 bytes in. The pointer is widened
        /// to long before the addition, so the offset is computed in 64 bits.
        /// </summary>
        private static List<T> ReadRows<T>(int count, IntPtr rows)
        {
            // Failure is reported as null, not as an empty list, so callers must tell the two
            // apart; a count of 0 returns an empty list without touching rows.
            if (count < 0)
                return null;
            List<T> list = new List<T>(count);
            int size = Marshal.SizeOf(typeof(T));
            for (int i = 0; i < count; i++)
                list.Add((T)Marshal.PtrToStructure(new IntPtr(rows.ToInt64() + (long)i * size), typeof(T)));
            return list;
        }
    }
}
