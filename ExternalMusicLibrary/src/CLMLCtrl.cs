/*
 * Wraps a native media library service in a managed API where almost every call runs under the
 * instance lock and turns native records into LiteSong, Song, Album and Playlist objects. A caller
 * constructs the object, calls Initialize to register the native callback, and then calls
 * AsyncConnectToCLMLSvc. That retries the service connection on a background worker and, on
 * success, sets the connected flag and raises CLMLConnectedEvent. The song queries return null
 * until that flag is set. Native notifications arrive through MediaLibCallbackFunc and are passed
 * asynchronously to every CallbackEvent subscriber. GetDBByPath routes each path to a database ID,
 * and UnInitialize drops the native wrapper, after which calls return null or false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Threading;
using System.ComponentModel;
using System.Net.NetworkInformation;
using System.Management;

namespace ExternalMusicLibrary
{
    /// <summary>
    /// Nearly every public member locks on the instance, and the lock is reentrant, so a locked
    /// method may call another locked method on the same thread.
    /// </summary>
    public class CLMLCtrl
    {
        // Content Lib Mangement Library
       
        public const int Database_ID_Main       = -1; // Local HD
        public const int Database_ID_iTunes     = -3;
        public const int Database_ID_NetDrive   = -4;
        public const int Database_ID_Playlist   = -5;
        
        /// <summary>
        /// Set to null by UnInitialize; every wrapper checks it and returns null or false once it
        /// is gone.
        /// </summary>
        private CLMLCtrlNativeMethod    _nativeMethod;
        /// <summary>
        /// Held for the whole life of the instance, because the native side keeps calling the
        /// delegate after Initialize returns.
        /// </summary>
        private MediaLibCallbackDelegate _cbDelegate;
        /// <summary>
        /// The one worker that runs connection attempts; it is wired once in the constructor and
        /// reused by each AsyncConnectToCLMLSvc call.
        /// </summary>
        private BackgroundWorker _ConnectToCLMLSvcWorker;
        /// <summary>
        /// Set only when a connection attempt completes successfully, and cleared by UnInitialize
        /// or by a later attempt that fails.
        /// </summary>
        private bool _IsCLMLConnected = false;

        // use to note monitored state
        public string SmartletMonitoredState = "";

        // Event
        public event EventHandler<CallbackEventArgs> CallbackEvent;
        /// <summary>
        /// Raised on a thread-pool thread for each subscriber, never on the thread that called
        /// AsyncConnectToCLMLSvc.
        /// </summary>
        public event EventHandler CLMLConnectedEvent;

        /// <summary>
        /// Only builds the wrapper and the worker; nothing talks to the native library until
        /// Initialize is called.
        /// </summary>
        public CLMLCtrl() 
        {
            // standard constructor
            _nativeMethod = new CLMLCtrlNativeMethod();

            _ConnectToCLMLSvcWorker = new BackgroundWorker();
            _ConnectToCLMLSvcWorker.WorkerSupportsCancellation = true;
            _ConnectToCLMLSvcWorker.DoWork += new DoWorkEventHandler(ConnectToCLMLSvcWorker_DoWork);
            _ConnectToCLMLSvcWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(ConnectToCLMLSvcWorker_RunWorkerCompleted);
        }

        /// <summary>
        /// Creates a new callback delegate, stores it in the field, and returns whatever the native
        /// Initialize reports. The connection itself is made later by AsyncConnectToCLMLSvc.
        /// </summary>
        public bool Initialize() // wrapper
        {
            lock (this)
            {
                _cbDelegate = new MediaLibCallbackDelegate(MediaLibCallbackFunc); // keep a reference, otherwise GC would release this
                return _nativeMethod.Initialize(_cbDelegate);

            }
        }

        /// <summary>
        /// Cancellation is requested before taking the lock. The worker takes the lock only during
        /// each attempt, so it stops at its next check, either on the pending flag or on the
        /// wrapper being null.
        /// </summary>
        public void UnInitialize()
        {
            CancelConnectToCLMLSvc();

            lock (this)
            {
                if (_nativeMethod != null)
                    _nativeMethod.UnInitialize();
                _nativeMethod = null;
                // Setting the event to null removes every subscriber at once, so callbacks still
                // queued afterwards find no handler.
                CallbackEvent = null;
                _IsCLMLConnected = false;
            }
        }

        public bool IsReady
        {
            get
            {
                lock (this)
                {
                    // True only after a successful connection and before UnInitialize.
                    return _nativeMethod != null && _IsCLMLConnected;
                }
            }
        }

        /// <summary>
        /// With the default of 30, the worker makes up to 31 attempts with a 200 ms pause after
        /// each failure, so it waits about six seconds plus the time of the native calls.
        /// </summary>
        public void AsyncConnectToCLMLSvc(int maxRetry=30)
        {
            // BackgroundWorker throws InvalidOperationException if it is still busy with an
            // earlier attempt.
            _ConnectToCLMLSvcWorker.RunWorkerAsync(maxRetry);
        }

        public void CancelConnectToCLMLSvc()
        {
            if (_ConnectToCLMLSvcWorker.IsBusy)
                _ConnectToCLMLSvcWorker.CancelAsync();
        }

        /// <summary>
        /// Each attempt holds the lock only around the checks and the native connect call. Other
        /// threads can therefore use the object during the sleeps between attempts.
        /// </summary>
        private void ConnectToCLMLSvcWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker worker = sender as BackgroundWorker;

            bool result = false;
            int maxRetry = 30;
            if (e.Argument != null) maxRetry = (int)e.Argument;
            // The bound is inclusive, so maxRetry 0 still makes one attempt and maxRetry 2 makes
            // three.
            for (int i = 0; i <= maxRetry; i++)
            {
                lock (this)
                {
                    // The wrapper is null after UnInitialize, so the loop ends with a false result
                    // instead of calling into a released library.
                    if (_nativeMethod == null) break;

                    if (worker.CancellationPending)
                    {
                        e.Cancel = true;
                        break;
                    }
                    if (_nativeMethod.ConnectToCLMLSvc())
                    {
                        result = true;
                        break;
                    }
                }
                // Runs outside the lock and is skipped after a success or cancel, because those
                // break out of the loop first.
                Thread.Sleep(200);
            }

            // False when every attempt failed or the wrapper vanished. On cancel the value is
            // never read.
            e.Result=result;
        }

        private void ConnectToCLMLSvcWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Cancelled)
            {
                Trace.WriteLineIf(ExternalMusicLibrary.RegKeyDumpMsg, "[CLMLCtrl.cs] ConnectToCLMLSvcWorker Canceled");
            }
            else if (e.Error != null)
            {
                Trace.WriteLineIf(ExternalMusicLibrary.RegKeyDumpMsg, "[CLMLCtrl.cs] ConnectToCLMLSvcWorker exception:" + e.Error.Message);
            }
            else
            {
                Trace.WriteLineIf(ExternalMusicLibrary.RegKeyDumpMsg, "[CLMLCtrl.cs] ConnectToCLMLSvcWorker Complete:" + e.Result);
            }

            lock (this)
            {
                // Cleared first, so a failed or cancelled reconnect also marks an earlier
                // connection as lost.
                _IsCLMLConnected = false;
                // e.Result is read only when the work completed: after a cancel or an error,
                // reading it throws.
                if (!e.Cancelled && e.Error == null && (bool)e.Result)
                {
                    _IsCLMLConnected = true;
                }

                // Raise the event by using the () operator.
                if (_IsCLMLConnected && CLMLConnectedEvent != null)
                    foreach (EventHandler handler in CLMLConnectedEvent.GetInvocationList())
                        handler.BeginInvoke(this, EventArgs.Empty, new AsyncCallback(AsyncCLMLConnectedEventCompleted), handler);
            }
        }

        /// <summary>
        /// Returns null when not connected, when the type is unknown or when the native query
        /// fails. Otherwise it returns one LiteSong per native record, in native order.
        /// </summary>
        public List<LiteSong> GetLiteSongList(string type, string param1, string param2, string param3)
        {
            System.Diagnostics.Trace.WriteLineIf(ExternalMusicLibrary.RegKeyDumpMsg, "[CLMLCtrl.cs] GetSongList(string type, string param1, string param2, string param3) Enter");
            lock (this)
            {
                if (_nativeMethod == null || !_IsCLMLConnected)
                {
                    return null;
                }
                // The two iTunes markers in param1 skip the query command. They fetch the
                // playlist's paths directly and then resolve them through the path-based overload.
                if (type == "Playlist")
                {
                    // for speed up iTunes playlist
                    if (param1 == "iTunes_NotInWatch" || param1 == "iTunes_InWatch")
                    {
                        // The count is used as the page size, so the whole playlist comes back in
                        // a single call starting at index 0.
                        int count = _nativeMethod.GetCountByQueryCmd("MusicSpecificPlaylist", 0, 0, param2, "");
                        List<string> pathList = _nativeMethod.GetiTunesMusicListInPlaylist(param2, 0, count);

                        if (pathList == null)
                            return null;
                        // This nested call takes the same lock again, which the reentrant Monitor
                        // allows. It also turns the fetched paths to upper case in place.
                        return GetLiteSongList(pathList);
                    }
                    // use normal route for Smartlet playlists
                }

                string cmd = null;
                bool bPathCare = false;
                string realParam1 = param1;

                switch (type)
                {
                    case "Album":
                        cmd = "MusicSpecificAlbumSortByName";
                        break;
                    case "Artist":
                        cmd = "MusicSpecificArtistSortByName";
                        break;
                    case "Genre":
                        cmd = "MusicSpecificGenreSortByName";
                        break;
                    case "Folder":
                        cmd = "MusicSpecificFolderSortByName";
                        bPathCare = true;
                        // Only Folder queries convert param1 to its UNC form and set bPathCare to
                        // true; the other types pass param1 unchanged.
                        realParam1 = MusicUtility.GetUNCPathFromNetworkPath(param1);
                        break;
                    default:
                        return null;
                }
                List<MediaLib_RecordID> records = _nativeMethod.GetSongListByQueryCmd(cmd, realParam1, param2, param3, bPathCare);
                if (records == null) return null;

                // Sized to the record count because each record gives exactly one LiteSong.
                List<LiteSong> retlist = new List<LiteSong>(records.Count);
                foreach (MediaLib_RecordID item in records)
                {
                    LiteSong song = ConvertRecordIDToLiteSong(item);
                    retlist.Add(song);
                }
                return retlist;
            }
        }

        /// <summary>
        /// Returns entries in the order of the input paths. This list is changed in place to upper
        /// case, so the caller sees upper-case paths afterwards.
        /// </summary>
        public List<LiteSong> GetLiteSongList(List<string> songPathList, bool keepNotInDBItem = true)
        {
            System.Diagnostics.Trace.WriteLineIf(ExternalMusicLibrary.RegKeyDumpMsg, "[CLMLCtrl.cs] GetSongList(List<string> songPathList) Enter");

            lock (this)
            {
                if (_nativeMethod == null || !_IsCLMLConnected)
                {
                    return null;
                }
                if (songPathList.Count == 0)
                {
                    return (new List<LiteSong>());
                }
                for (int i = 0; i < songPathList.Count; i++)
                {
                    // Keys are compared with the Dictionary's default case-sensitive comparer. A
                    // stored path whose case differs from the upper-cased input is therefore
                    // treated as not in the database.
                    songPathList[i] = songPathList[i].ToUpper();
                }

                // The watching-list mode passed to the native query depends on keepNotInDBItem:
                // InWatchingList_AllList when true, InWatchingList_InLib when false.
                int nwatchingType = _nativeMethod.InWatchingList_InLib;
                if (keepNotInDBItem)
                    nwatchingType = _nativeMethod.InWatchingList_AllList;

                List<MediaLib_RecordID> records = new List<MediaLib_RecordID>();
                // Paths are split by database so each native query covers one database. For
                // example, local and share paths go out as two separate calls.
                Dictionary<int, List<string>> retDic = GetGroupPathByDB(songPathList);
                // combined the result from each DB
                foreach (KeyValuePair<int, List<string>> pair in retDic)
                {
                    List<MediaLib_RecordID> rList = _nativeMethod.GetSongListByPathList(pair.Value, pair.Key, nwatchingType);
                    // A failure for any one database discards the results of every database and
                    // returns null.
                    if (rList == null) return null;
                    // A database that matched none of its paths gets those paths registered as
                    // interest items, with all four thumbnail flags set to 0.
                    if (rList.Count > 0)
                    {
                        records.AddRange(rList);
                    }
                    else
                    {
                        // set as interest Album art, for future scan
                        _nativeMethod.SetInterestItems(pair.Value, pair.Key, 0, 0, 0, 0);
                    }

                }

                if (records == null) return null;

                // Keyed by the record's path; if the database returns the same path twice, only
                // the first record is kept.
                Dictionary<string, LiteSong> songDic = new Dictionary<string, LiteSong>();
                foreach (MediaLib_RecordID item in records)
                {
                    // we can't trust the database
                    if (!songDic.ContainsKey(item.mediaFullPath))
                    {
                        songDic.Add(item.mediaFullPath, ConvertRecordIDToLiteSong(item));
                    }
                }

                // build returen list
                List<LiteSong> retList = new List<LiteSong>();
                // Each input path gives at most one output entry, and duplicates in the input give
                // duplicates in the output. For example, for [A, B] where only A is in the
                // database, the result is [A, Song(B)] when keepNotInDBItem is true and [A] when
                // it is false.
                for (int i = 0; i < songPathList.Count; i++)
                {
                    if (songDic.ContainsKey(songPathList[i]))
                    {
                        retList.Add(songDic[songPathList[i]]);
                    }
                    else if (keepNotInDBItem)
                    {
                        // add as file only song
                        retList.Add(new Song { Path = songPathList[i] });
                    }
                }
                return retList;
            }
        }

        // @prarm nDatabaseID: "-99" means accpet one from any
        public List<Song> GetSongList(List<int> idList, int nDatabaseID = -99)
        {
            System.Diagnostics.Trace.WriteLineIf(ExternalMusicLibrary.RegKeyDumpMsg, "[CLMLCtrl.cs] GetSongList(List<string> songPathList) Enter");

            lock (this)
            {
                if (_nativeMethod == null || !_IsCLMLConnected)
                {
                    return null;
                }
                if (idList.Count == 0)
                {
                    return (new List<Song>());
                }

                // The list of IDs and the database ID are passed to the native query as they are;
                // -99 is forwarded unchanged.
                List<MediaLib_MusicInfo> records = _nativeMethod.GetRecordListByIDlist(idList, nDatabaseID);
                if (records == null) return null;

                Dictionary<int, Song> songDic = new Dictionary<int, Song>();
                foreach (MediaLib_MusicInfo item in records)
                {
                    var value = ConvertMusicInfoToSong(item);
                    // Records are keyed by RecordID, and only the first record for each ID is
                    // kept.
                    if (!songDic.ContainsKey(value.RecordID))
                    {
                        songDic.Add(value.RecordID, value);
                    }
                }

                // build returen list
                List<Song> retList = new List<Song>();
                foreach (int id in idList)
                {
                    if (songDic.ContainsKey(id))
                    {
                        retList.Add(songDic[id]);
                    }
                }

                return retList;
            }
        }
 
        // for playlist get LiteSongList, use GetLiteSongList(string type, string param1, string param2, string param3)
        // because iTunes playlist can have speed optimization
        public List<Song> GetSongList(List<LiteSong> liteSongList, int nDatabaseID = -99)
        {
            System.Diagnostics.Trace.WriteLineIf(ExternalMusicLibrary.RegKeyDumpMsg, "[CLMLCtrl.cs] GetSongList(List<string> songPathList) Enter");

            lock (this)
            {
                // This overload checks only that the wrapper exists, not the connected flag.
                if (_nativeMethod == null)
                {
                    return null;
                }
                if (liteSongList.Count == 0)
                {
                    return (new List<Song>());
                }

                List<MediaLib_MusicInfo> records = _nativeMethod.GetRecordListByIDlist(liteSongList, nDatabaseID);
                if (records == null) return null;

                Dictionary<int, Song> songDic = new Dictionary<int, Song>();
                foreach (MediaLib_MusicInfo item in records)
                {
                    var value = ConvertMusicInfoToSong(item);
                    if (!songDic.ContainsKey(value.RecordID))
                    {
                        songDic.Add(value.RecordID, value);
                    }
                }

                // build returen list
                List<Song> retList = new List<Song>();
                foreach (LiteSong item in liteSongList)
                {
                    if (songDic.ContainsKey(item.RecordID))
                    {
                        retList.Add(songDic[item.RecordID]);
                    }
                    else
                    {
                        // for playlist add by item path, we can get file only items
                        // add as file only song
                        retList.Add(new Song { RecordID = item.RecordID, Path = item.Path });
                    }
                }
                return retList;
            }
        }

        /// <summary>
        /// Only Artist and Genre contexts are supported; any other type returns null.
        /// </summary>
        public List<Album> GetAlbumList(Context context)
        {
            lock (this)
            {
                if (_nativeMethod == null)
                {
                    return null;
                }

                string cmd, key;

                if (context.Type == "Artist")
                {
                    cmd = "MusicAlbumByArtistList";
                    // The key is wrapped in double quotes before it is sent, so Param1 Blue
                    // becomes "Blue" including the quote characters.
                    key = String.Format("\"{0}\"", context.Param1);
                }
                else if (context.Type == "Genre")
                {
                    cmd = "MusicAlbumByGenreList";
                    key = String.Format("\"{0}\"", context.Param1);
                }
                else
                {
                    return null;
                }

                List<MediaLib_GetAlbumListResult> records = _nativeMethod.GetAlbumListByQueryCmd(cmd, key, "", "");
                if (records == null) return null;

                List<Album> retlist = new List<Album>();

                foreach (MediaLib_GetAlbumListResult item in records)
                {
                    Album album = new Album();
                    album.AlbumName = item.album;
                    album.AlbumArtist = item.mediaAlbumArtist;
                    album.AlbumID = item.albumID;
                    retlist.Add(album);
                }
                return retlist;
            }
        }

        /// <summary>
        /// Queries by album name and album artist as plain strings, without the quoting that
        /// GetAlbumList adds, and passes -99 as the database ID. It returns one path for each
        /// record.
        /// </summary>
        public List<string> GetAlbumSongPathList(Album album)
        {
            lock (this)
            {
                if (_nativeMethod == null)
                {
                    return null;
                }

                List<MediaLib_GetAlbumListResult> records =
                    _nativeMethod.GetAlbumListByQueryCmd("MusicFullPathByAlbumAndAlbumArtist", album.AlbumName, album.AlbumArtist, "", -99);
                if (records == null) return null;
                List<string> retlist = new List<string>();

                foreach (MediaLib_GetAlbumListResult item in records)
                {
                    retlist.Add(item.mediaFullPath);
                }
                return retlist;
            }
        }

        /// <summary>
        /// Differs from GetThumbnailByFilePath only in passing true as the last native argument.
        /// Both request thumbType 0.
        /// </summary>
        public MemoryStream GetThumbnailByAlbum(string identifier)
        {
            lock (this)
            {
                if (_nativeMethod == null)
                {
                    return null;
                }

                // thumbType 0 -> mini, 1 -> small,  2 -> medium, 3  -> large

                return _nativeMethod.GetThumbnailByFilePath(identifier, 0, true);
            }
        }

        public MemoryStream GetThumbnailByFilePath(string filePath)
        {
            lock (this)
            {
                if (_nativeMethod == null)
                {
                    return null;
                }

                // thumbType 0 -> mini, 1 -> small,  2 -> medium, 3  -> large

                return _nativeMethod.GetThumbnailByFilePath(filePath, 0, false);
            }
        }

        public bool HasAlbumArt(string filePath)
        {
            lock (this)
            {
                Trace.WriteLineIf(ExternalMusicLibrary.RegKeyDumpMsg, "[CLMLCtrl.cs] HasAlbumArt: ");
                if (_nativeMethod == null)
                {
                    return false;
                }
                return (_nativeMethod.HasAlbumArt(filePath));
            }
        }

        /// <summary>
        /// Sends the path with an ID of 0, while GetPlaylistByID sends the ID with an empty path;
        /// both use the same query command. Only the first match is used, and null means no match
        /// or no wrapper.
        /// </summary>
        public Playlist GetPlaylistByPath(string path)
        {
            lock (this)
            {
                if (_nativeMethod == null)
                {
                    return null;
                }
                List<MediaLib_GetTypeListResult> retList = _nativeMethod.GetTypeListByQueryCmd("MusicSpecificTypeSortByPlaylist", 0, -1, 0, 0, path, "", "");
                if (retList != null && retList.Count > 0)
                {
                    Playlist playlist = new Playlist();
                    playlist.ID = retList[0].id;
                    playlist.LibraryType = retList[0].libraryType;
                    playlist.Name = retList[0].name;
                    playlist.Path = retList[0].mediaFullPath;
                    return playlist;
                }
                return null;
            }
        }

        public Playlist GetPlaylistByID(int id)
        {
            lock (this)
            {
                if (_nativeMethod == null)
                {
                    return null;
                }
                // The ID is cast to uint, so a negative ID is sent as a large unsigned value. For
                // example, -1 becomes 4294967295.
                List<MediaLib_GetTypeListResult> retList = _nativeMethod.GetTypeListByQueryCmd("MusicSpecificTypeSortByPlaylist", 0, -1, (uint)id, 0, "", "", "");
                if (retList != null && retList.Count > 0)
                {
                    Playlist playlist = new Playlist();
                    playlist.ID = retList[0].id;
                    playlist.LibraryType = retList[0].libraryType;
                    playlist.Name = retList[0].name;
                    playlist.Path = retList[0].mediaFullPath;
                    return playlist;
                }
                return null;
            }
        }

        /// <summary>
        /// The path's database is made current before the scan is started with the same ID. The
        /// result is always true whatever the native scan reports.
        /// </summary>
        public bool ScanFolder(string folderPath, bool bRescursive)
        {
            int id = GetDBByPath(folderPath);
            SetDatabaseID(id);

            _nativeMethod.ScanFolder(folderPath, bRescursive, 10, id);

            return true;
        }

        /// <summary>
        /// Returns Database_ID_Main for an empty path, in Monitored state, for a fixed drive, for a
        /// watched folder and for any path that is neither drive-letter nor UNC. An unwatched
        /// non-fixed drive gives its letter offset, and an unwatched share gives
        /// Database_ID_NetDrive. For example, E:\Music\a.mp3 on a removable E: gives 4.
        /// </summary>
        public int GetDBByPath(string path)
        {
            int id = Database_ID_Main;

            if (String.IsNullOrEmpty(path) || SmartletMonitoredState == "Monitored")
            {
                return id;
            }

            // for local disk letter in Windows
            if (path.Substring(1, 2) == @":\")
            {
                // GetPathRoot on a path like E:\x returns E:\, which is then matched as a
                // substring against each fixed drive's name.
                string rtName = System.IO.Path.GetPathRoot(path);
                List<string> driveList = MusicUtility.GetFixedDriveList();
                foreach (string item in driveList)
                {
                    if (rtName.Contains(item))
                        return id;
                }

                // The watch-folder list is loaded once, on first need, and is shared across all
                // instances through the static field. It changes only when GetMonitorMode runs
                // again.
                if (_WatchFolderList == null)
                {
                    lock (this)
                    {
                        GetMonitorMode();
                    }
                }

                // Matching uses case-sensitive substring containment, so a watch folder anywhere
                // inside the path counts as a match.
                foreach (string item in _WatchFolderList)
                {
                    if (path.Contains(item))
                        return Database_ID_Main;
                }

                if (@":\" == rtName.Substring(1, 2))
                {
                    // A removable drive's database ID is its letter's offset from 'A' in either
                    // case, e.g. "E:\" and "e:\" both give 69 - 65 = 4.
                    id = char.ToUpper(rtName[0]) - 65;
                }
            }
            // for client-host share style
            else if (path.Substring(0, 2) == @"\\")
            {
                // A share path is treated as local only when a watched folder appears in it; every
                // other share goes to the network-drive database.
                bool bLocalPath = false;
                if (_WatchFolderList == null)
                {
                    lock (this)
                    {
                        GetMonitorMode();
                    }
                }
                foreach (string item in _WatchFolderList)
                {
                    if (path.Contains(item))
                    {
                        bLocalPath = true;
                        break;
                    }
                }

                if (bLocalPath == true)
                    id = Database_ID_Main;
                else
                    id = Database_ID_NetDrive;
                
            }

            return id;
        }

        /// <summary>
        /// Called by the native library with a pointer to one entry. It always returns true to the
        /// native side, whether or not anyone is subscribed.
        /// </summary>
        public bool MediaLibCallbackFunc(IntPtr pCBEntry)
        {
            System.Diagnostics.Trace.WriteLineIf(ExternalMusicLibrary.RegKeyDumpMsg, "[CLMLCtrl.cs] MediaLibCallbackFunc");
            // PtrToStructure copies the native data into a managed struct. The handlers, which run
            // later on other threads, therefore read that copy rather than native memory.
            MediaLib_CallbackEntry cbStructure = (MediaLib_CallbackEntry)Marshal.PtrToStructure(pCBEntry, typeof(MediaLib_CallbackEntry));
            System.Diagnostics.Trace.WriteLineIf(ExternalMusicLibrary.RegKeyDumpMsg, string.Format("[CLMLCtrl.cs] MediaLibCallbackFunc event={0} subevent={1} type={2}", cbStructure.strEvent, cbStructure.strSubEvent, cbStructure.strType));

            // Read once, so an UnInitialize clearing the event between the check and the call
            // does not leave a null here.
            EventHandler<CallbackEventArgs> callbackEvent = CallbackEvent;
            if (callbackEvent != null)
            {
                // A single args object is shared by every subscriber, so a handler that changes it
                // affects what later handlers see.
                CallbackEventArgs args = new CallbackEventArgs();
                args.strEvent = cbStructure.strEvent;
                args.strSubEvent = cbStructure.strSubEvent;
                args.strType = cbStructure.strType;
                args.strFilePath = cbStructure.strFilePath;
                args.nID = cbStructure.nID;
                args.strIdList = cbStructure.strIdList;
                args.strTypeList = cbStructure.strTypeList;
                args.nCommitted = cbStructure.nCommitted;
                args.nContext = cbStructure.nContext;

                // BeginInvoke runs the handlers on a thread-pool thread, so the native callback
                // thread never waits on subscribers; it takes a single-cast delegate, so each
                // subscriber is invoked on its own.
                foreach (EventHandler<CallbackEventArgs> handler in callbackEvent.GetInvocationList())
                    handler.BeginInvoke(this, args, new AsyncCallback(AsyncCallbackEventCompleted), handler);
            }

            return true;
        }

        /// <summary>
        /// Each BeginInvoke is paired with this EndInvoke, which also rethrows any exception the
        /// handler threw, here on the thread-pool thread.
        /// </summary>
        private static void AsyncCallbackEventCompleted(IAsyncResult asyncResult)
        {
            // Retrieve the delegate.
            EventHandler<CallbackEventArgs> caller = (EventHandler<CallbackEventArgs>)asyncResult.AsyncState;
            // Call EndInvoke to complete the asynchronous call on the original thread.
            caller.EndInvoke(asyncResult);
        }

        /// <summary>
        /// Does the same for CLMLConnectedEvent handlers, which use the non-generic EventHandler
        /// type.
        /// </summary>
        private static void AsyncCLMLConnectedEventCompleted(IAsyncResult asyncResult)
        {
            // Retrieve the delegate.
            EventHandler caller = (EventHandler)asyncResult.AsyncState;
            // Call EndInvoke to complete the asynchronous call on the original thread.
            caller.EndInvoke(asyncResult);
        }

        /// <summary>
        /// Copies only the ID and the path; the other song fields need GetSongList.
        /// </summary>
        public LiteSong ConvertRecordIDToLiteSong(MediaLib_RecordID item)
        {
            LiteSong song = new LiteSong();
            song.RecordID=item.id;
            song.Path=item.mediaFullPath;
            return song;
        }

        /// <summary>
        /// Maps the native music record field by field onto a full Song, including AlbumArtist and
        /// byArtist.
        /// </summary>
        public Song ConvertMusicInfoToSong(MediaLib_MusicInfo value)
        {
            Song song = new Song();
            song.RecordID = value.id;
            song.Album = value.album;
            song.Artist = value.artist;
            song.Path = value.mediaFullPath;
            song.Title = value.title;
            song.AlbumArtist = value.albumArtist;
            song.byArtist = value.byArtist;
            song.Genre = value.genre;
            return song;
        }

        /// <summary>
        /// Returns null both when the native list is empty and when the call fails, so callers
        /// cannot tell those two cases apart. The default index of -1 is forwarded unchanged.
        /// </summary>
        public List<LiteSong> GetPathListByContext(int nContext, int nIndex = -1)
        {
            lock (this)
            {
                if (_nativeMethod == null)
                {
                    return null;
                }

                List<MediaLib_RecordID> retList = _nativeMethod.GetPathListByContext(nContext, nIndex);

                if (retList != null && retList.Count>0)
                {
                    List<LiteSong> ret = new List<LiteSong>();
                    foreach (MediaLib_RecordID item in retList)
                    {
                        LiteSong song = new LiteSong();
                        song.Path=item.mediaFullPath;
                        song.RecordID = item.id;
                        ret.Add(song);
                    }
                    return ret;
                }

                return null;
            }
        }

        /// <summary>
        /// Does nothing after UnInitialize. The call is not made under the instance lock.
        /// </summary>
        public void SetDatabaseID(int nID)
        {
            if (_nativeMethod == null) { return; }
            _nativeMethod.SetDatabaseID(nID);
        }

        /// <summary>
        /// Each group of paths is registered with the thumbnail flags given.
        /// </summary>
        public void SetInterestItems(List<string> strPathList, int nDatabaseID = Database_ID_Main, int bMiniThumb = 0, int bSmallThumb = 0, int bMediumThumb = 0, int bLargeThumb = 0, int bAlbumArt = 1, int bMetaData = 1, int bAppendFirst = 1, int bAppendLast = 0 )
        {
            // The paths are regrouped by GetDBByPath, and each group is sent with its own database
            // ID together with the four thumbnail flags.
            if (_nativeMethod == null) { return; }
            Dictionary<int, List<string>> retDic = GetGroupPathByDB(strPathList);
            // combined the result from each DB
            foreach (KeyValuePair<int, List<string>> pair in retDic)
            {
                _nativeMethod.SetInterestItems(pair.Value, pair.Key, bMiniThumb, bSmallThumb, bMediumThumb, bLargeThumb);
            }
        }

        /// <summary>
        /// Keeps the input order within each group and keeps duplicates. For example, [C:\a,
        /// \\srv\b, C:\c] with C: fixed and the share unwatched gives {-1: [C:\a, C:\c], -4:
        /// [\\srv\b]}.
        /// </summary>
        public Dictionary<int, List<string>> GetGroupPathByDB(List<string> pathList)
        {
            Dictionary<int, List<string>> retDic = new Dictionary<int, List<string>>();
            int nID = Database_ID_Main;
            foreach (string path in pathList)
            {
                // May load the watch-folder list on the first call, so the first grouping can cost
                // a native round trip.
                nID = GetDBByPath(path);
                if (retDic.ContainsKey(nID))
                {
                    retDic[nID].Add(path);
                }
                else
                {
                    List<string> tempList = new List<string>();
                    tempList.Add(path);
                    retDic.Add(nID, tempList);
                }
            }
            return retDic;
        }

        /// <summary>
        /// The folder is registered under the database that GetDBByPath picks for it. A removable
        /// folder is therefore monitored under its drive-letter ID.
        /// </summary>
        public bool MonitorFolder(string pszFolderPath, bool bRecursive = false)
        {
            if (_nativeMethod == null) return false;

            int nID = GetDBByPath(pszFolderPath);
            return _nativeMethod.MonitorFolder(pszFolderPath, nID, bRecursive);
        }

        public bool DiscardFolder(string pszFolderPath)
        {
            if (_nativeMethod == null) return false;
            // Forwards only the path; no database ID is resolved for the removal.
            return _nativeMethod.DiscardFolder(pszFolderPath);
        }

        /// <summary>
        /// Null until the first GetMonitorMode call; every instance reads and replaces this same
        /// list.
        /// </summary>
        public static List<string> _WatchFolderList;
        /// <summary>
        /// Rebuilds the static watch-folder list from the native watching list and returns false
        /// only when the wrapper is gone.
        /// </summary>
        public bool GetMonitorMode()
        {
            if (_nativeMethod == null) return false;
            List<MediaLib_WatchFolder> retList = _nativeMethod.GetWatchingList();
            // Filled before it is published, so another thread that finds the static list set
            // never sees it half built.
            List<string> watchFolderList = new List<string>();
            foreach (MediaLib_WatchFolder item in retList)
            {
                watchFolderList.Add(item.watchFolderPath);
            }
            _WatchFolderList = watchFolderList;
            return true;
        }
    }
}
