/*
 * Drives playback of a caller-supplied song list through one of two player back ends, picked per
 * song by file extension. Play resolves the index, gets or swaps the player, opens and starts the
 * file, and records the playing song. A failed open, or a back-end failure, moves on through Next
 * until a song opens or a song fails a second time; _failedSongs keeps track of the failures. Next
 * and Previous stop first, then wrap the index with AdjustIndex. Player state changes are relayed
 * as PlayStateChanged, and the end of a song advances to the next one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace ExternalMusicLibrary.MusicPlayer {
    // Provides a user controller for external music library
    public class MusicCtrl {
        // Events for all music player features

        public event EventHandler PlayStateChanged;

        /// <summary>
        /// Raised by the PlayingSong setter only when the reference changes, which includes Stop
        /// setting it to null.
        /// </summary>
        public event EventHandler PlaySongChanged;

        /// <summary>
        /// Carries a text message; the only message raised in this class is "No Available Song".
        /// </summary>
        public event EventHandler<PlaybackErrorEventArgs> PlaybackError;

        /// <summary>
        /// Raised on every failed open before playback moves on; attaching a handler also changes
        /// which index Next goes to, as OpenFileFail describes.
        /// </summary>
        public event EventHandler OpenFileFailEvent;

        // Construct a new MusicCtrl instance
        public MusicCtrl() {
            Trace.WriteLineIf(ExternalMusicLibrary.RegKeyDumpMsg, "[MusicCtrl.cs] Constructor: ");
        }

        /// <summary>
        /// An index of -1 means replay the song at the current PlayIndex, or resume it when paused.
        /// Returns false when nothing could be tried, and true once an open was attempted, whether
        /// it opened or playback moved on.
        /// </summary>
        public bool Play(int index = -1, bool isClick = false) {
            Trace.WriteLineIf(ExternalMusicLibrary.RegKeyDumpMsg, "[MusicCtrl.cs] Play");
            // Resume path: the paused song continues from its position instead of being reopened.
            if (index == -1 && PlayState == MusicState.Pause)
                return PlayPause();

            // The setter maps an out-of-range index to -1, which the bounds check below then
            // rejects.
            if (index != -1)
                PlayIndex = index;

            if (_playingList.Count == 0) {
                InvokeErrorMessage("No Available Song");
                return false;
            }

            // The list is the caller's, so it may have shrunk since PlayIndex was set.
            if (PlayIndex < 0 || PlayIndex >= _playingList.Count)
                return false;

            _isClick = isClick;

            // May release the old back end and create the other one when this song's extension
            // needs a different type.
            IMusicPlayer player = GetPlayer();
            if (player == null) {
                Trace.WriteLineIf(ExternalMusicLibrary.RegKeyDumpMsg, "[MusicCtrl.cs] Play: get player failed");
                return false;
            }

            Song song = _playingList[PlayIndex];

            // if can not connect to Internet, do not play a network file
            if (MusicUtility.PathIsNetworkPath(song.Path) && !MusicUtility.IsConnectedToInternet()) {
                OpenFileFail();
            } else if (File.Exists(song.Path) && player.Open(song.Path)) {
                // file exists and successfully open
                player.Position = TimeSpan.Zero;
                player.Play();
                // A successful open ends the failure run, so earlier failures no longer count as
                // repeats.
                _failedSongs.Clear();
                // PlayingSong changes here only after a successful open, raising PlaySongChanged;
                // CurrentSong already pointed to this song.
                PlayingSong = song;
            } else {
                OpenFileFail();
            }

            return true;
        }

        /// <summary>
        /// Skips to the next song after a failed open. InvokeOpenFileFail first lowers PlayIndex by
        /// one when a handler is attached, so Next then comes back to the same index. A song that
        /// fails again before any song has opened means that none left can play, and playback stops.
        /// </summary>
        private void OpenFileFail() {
            Trace.WriteLineIf(ExternalMusicLibrary.RegKeyDumpMsg, "[MusicCtrl.cs] OpenFileFail");
            // HashSet.Add returns false for a song already in the set; CurrentSong is read before
            // InvokeOpenFileFail lowers the index.
            bool failedBefore = !_failedSongs.Add(CurrentSong);
            InvokeOpenFileFail();
            if (_playingList.Count == 0 || failedBefore) {
                _failedSongs.Clear();
                InvokeErrorMessage("No Available Song");
                Stop();
                return;
            }
            // Recurses through Next and Play: with no handler and three songs that all fail,
            // starting at 0 the chain tries 0, 1, 2, then 0 again, finds it in the set and stops.
            Next(false);
        }

        // Pause the currently playing song
        public bool Pause() {
            Trace.WriteLineIf(ExternalMusicLibrary.RegKeyDumpMsg, "[MusicCtrl.cs] Pause: ");
            // Works on the player already chosen and never chooses a new one; returns false when
            // none exists yet.
            IMusicPlayer player = GetCurrentPlayer();
            if (player == null)
                return false;

            player.Pause();
            return true;
        }

        // Stop the currently playing song
        public bool Stop() {
            Trace.WriteLineIf(ExternalMusicLibrary.RegKeyDumpMsg, "[MusicCtrl.cs] Stop: ");
            IMusicPlayer player = GetCurrentPlayer();
            // Skips the back-end stop when nothing is open, but PlayingSong is cleared either way.
            if (player != null && player.PlayState != MusicState.Closed)
                player.Stop();

            PlayingSong = null; // reset to null
            return true;
        }

        // For user play next song.
        public void Next(bool isClick = false) {
            Trace.WriteLineIf(ExternalMusicLibrary.RegKeyDumpMsg, "[MusicCtrl.cs] Next: ");
            // Stopping first clears PlayingSong, so the next successful Play raises
            // PlaySongChanged even when the same song plays again, as in a one-song list.
            Stop();
            // Wraps past the end: in a list of 4, PlayIndex 3 gives 0, and PlayIndex -1 gives 0.
            int index = AdjustIndex(PlayIndex + 1);
            Play(index, isClick);
        }

        // For user play previous song.
        public void Previous(bool isClick = false) {
            Trace.WriteLineIf(ExternalMusicLibrary.RegKeyDumpMsg, "[MusicCtrl.cs] Previous: ");
            Stop();
            // In a list of 4, PlayIndex 0 wraps to 3.
            int index = AdjustIndex(PlayIndex - 1);
            Play(index, isClick);
        }

        // Play/pause the currently selected song
        public bool PlayPause() {
            Trace.WriteLineIf(ExternalMusicLibrary.RegKeyDumpMsg, "[MusicCtrl.cs] PlayPause: ");
            IMusicPlayer player = GetCurrentPlayer();
            if (player == null)
                return false;

            // Toggles the back end; Play's resume path relies on this to continue a paused song.
            player.PlayPause();
            return true;
        }

        // The play method for media end event
        public void PlayNextSong() {
            // Same as Next without a click; used when a song ends.
            Next(false);
        }

        // Sets the list which this controller plays.  
        // If index is 0 or more, it becomes the play index.  
        // The PlayState is still the same after this method called. 
        public bool SetPlaybackList(List<Song> songList, int index = -1) {
            Trace.WriteLineIf(ExternalMusicLibrary.RegKeyDumpMsg, "[MusicCtrl.cs] SetSongList: ");
            // The caller's list is kept by reference, not copied, so later changes to it show up
            // here; this is why Play checks the bounds again.
            _playingList = songList;

            // Need to modify the play index, so the special song can be played.
            if (index >= 0) {
                // The setter turns an index past the end into -1, and the wrap below then turns
                // that into the last song: index 7 with three songs ends as 2.
                PlayIndex = index;
            } else if (PlayingSong != null) {
                // get play index for PlaylistSong change or menu change
                for (int i = 0; i < songList.Count; i++) {
                    // Paths are compared ignoring case; a match sets the field directly, so
                    // PlaySongChanged is not raised when the Song object is swapped for the one in
                    // the new list.
                    if (string.Compare(PlayingSong.Path, songList[i].Path, true) == 0) {
                        PlayIndex = i;
                        _playingSong = songList[i];
                        break;
                    }
                }
            }
            // A PlayIndex of -1 wraps too, so with no match and three songs the index becomes 2;
            // with an empty list the setter stores 0.
            PlayIndex = AdjustIndex(PlayIndex);
            if (_playingList != null)
                Trace.WriteLineIf(ExternalMusicLibrary.RegKeyDumpMsg, string.Format("[MusicCtrl.cs] SongList count = {0}", _playingList.Count));
            return true;
        }

        // Clear all the playback data, includes song list, playing song and index
        public void ClearPlaybackList() {
            Stop();
            // A fresh empty list replaces the reference, leaving the caller's list untouched.
            _playingList = new List<Song>();
            PlayIndex = -1;
        }

        public List<Song> SongList {
            get { return _playingList; }
        }

        public Song PlayingSong {
            get { return _playingSong; }
            set {
                // Compares references, so assigning the same Song object raises nothing.
                if (_playingSong != value) {
                    _playingSong = value;
                    if (PlaySongChanged != null)
                        PlaySongChanged(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Follows PlayIndex, so it can differ from PlayingSong, which changes only on a successful
        /// open, on Stop, or on a path match in SetPlaybackList.
        /// </summary>
        public Song CurrentSong {
            get {
                if (PlayIndex >= 0 && PlayIndex < _playingList.Count)
                    return _playingList[PlayIndex];
                else
                    return null;
            }
        }

        /// <summary>
        /// Wraps the same way as Next: with PlayIndex -1 this is the first song.
        /// </summary>
        public Song NextSong {
            get {
                if (_playingList != null && _playingList.Count > 0)
                    return _playingList[AdjustIndex(PlayIndex + 1)];
                else
                    return null;
            }
        }

        public Song PreviousSong {
            get {
                if (_playingList != null && _playingList.Count > 0)
                    return _playingList[AdjustIndex(PlayIndex - 1)];
                else
                    return null;
            }
        }

        public Song this[int index] {
            get {
                // Request a song by a particular index. It wraps the index around the list.
                if (_playingList != null && _playingList.Count > 0)
                    return _playingList[AdjustIndex(index)];
                else
                    return null;
            }
        }

        public MusicState PlayState {
            get {
                Trace.WriteLineIf(ExternalMusicLibrary.RegKeyDumpMsg, "[MusicCtrl.cs] get_PlayState: ");
                // Reports Stop when the active type has no player object yet.
                MusicState retval = MusicState.Stop;
                switch (_curPlayerType) {
                    case PlayerType.WMP:
                        if (_playerWMP != null)
                            retval = _playerWMP.PlayState;
                        break;
                    case PlayerType.QT:
                        if (_playerQT != null)
                            retval = _playerQT.PlayState;
                        break;
                }
                return retval;
            }
        }

        public int PlayIndex {
            get { return _playingIndex; }
            private set {
                Trace.WriteLineIf(ExternalMusicLibrary.RegKeyDumpMsg, "[MusicCtrl.cs] Set_PlayIndex: ");
                // Keeps 0 for an empty list, the value AdjustIndex returns then; any other
                // out-of-range value, negative or too large, becomes -1, meaning no selection.
                if (value == 0 && _playingList.Count == 0) {
                    _playingIndex = 0;
                    return;
                }

                if (value < 0 || value >= _playingList.Count) {
                    _playingIndex = -1;
                    return;
                }

                _playingIndex = value;
            }
        }

        /// <summary>
        /// Unlike GetPlayer, never creates or swaps a back end.
        /// </summary>
        private IMusicPlayer GetCurrentPlayer() {
            if (_curPlayerType == PlayerType.QT && _playerQT != null)
                return _playerQT;

            if (_curPlayerType == PlayerType.WMP && _playerWMP != null)
                return _playerWMP;

            return null;
        }

        private IMusicPlayer GetPlayer() {
            Trace.WriteLineIf(ExternalMusicLibrary.RegKeyDumpMsg, "[MusicCtrl.cs] GetPlayer: ");
            if (PlayIndex == -1)
                return null;

            PlayerType newType = PlayerType.NULL;
            // Only the extension picks the back end: "x.m4p" or "X.M4P" gives QT, while "x.mp3" or
            // a name with no extension gives WMP.
            string ext = System.IO.Path.GetExtension(_playingList[PlayIndex].Path);
            switch (ext.ToUpper()) {
                case ".M4P":
                    newType = PlayerType.QT;
                    break;
                default:
                    newType = PlayerType.WMP;
                    break;
            }
            // The old type is released before the new one is created, so at most one back-end
            // object exists at a time.
            if (newType != _curPlayerType) {
                ReleaseCurrentPlayer();

                _curPlayerType = newType;
                InitialCurrentPlayer();
            }

            if (_curPlayerType == PlayerType.QT && _playerQT != null)
                return _playerQT;

            // Player Type will be assigned to WMP type by default 
            if (_curPlayerType == PlayerType.WMP && _playerWMP != null)
                return _playerWMP;

            return null;
        }

        private void InitialCurrentPlayer() {
            Trace.WriteLineIf(ExternalMusicLibrary.RegKeyDumpMsg, "[MusicCtrl.cs] InitialCurrentPlayer: ");
            switch (_curPlayerType) {
                case PlayerType.WMP:
                    if (_playerWMP == null) {
                        _playerWMP = new MusicWMPlayer();
                        _playerWMP.Initialize();

                        // Handlers are attached once, when the object is created.
                        _playerWMP.PlayStateChanged += new EventHandler(_Player_PlayState);
                        _playerWMP.MediaEnded += new EventHandler(_Player_MediaEnded);
                        _playerWMP.MediaFailed += new EventHandler(_Player_MediaFailed);
                    }
                    break;
                case PlayerType.QT:
                    if (_playerQT == null) {
                        _playerQT = new MusicQTPlayer();
                        _playerQT.Initialize();

                        _playerQT.PlayStateChanged += new EventHandler(_Player_PlayState);
                        _playerQT.MediaEnded += new EventHandler(_Player_MediaEnded);
                        _playerQT.MediaFailed += new EventHandler(_Player_MediaFailed);
                    }
                    break;
            }
        }

        private void ReleaseCurrentPlayer() {
            Trace.WriteLineIf(ExternalMusicLibrary.RegKeyDumpMsg, "[MusicCtrl.cs] ReleaseCurrentPlayer: ");
            switch (_curPlayerType) {
                case PlayerType.WMP:
                    if (_playerWMP != null) {
                        _playerWMP.Uninitialize();
                        _playerWMP = null;
                    }
                    break;
                case PlayerType.QT:
                    if (_playerQT != null) {
                        _playerQT.Uninitialize();
                        _playerQT = null;
                    }
                    break;
            }
        }

        /// <summary>
        /// Wraps by repeatedly subtracting or adding Count: with 5 songs, 5 gives 0, 12 gives 2, -1
        /// gives 4 and -6 gives 4; an empty list gives 0.
        /// </summary>
        private int AdjustIndex(int songIndex) {
            if (_playingList.Count > 0) {
                while (songIndex > _playingList.Count - 1) {
                    songIndex -= _playingList.Count;
                }

                while (songIndex < 0) {
                    songIndex += _playingList.Count;
                }

                return songIndex;
            } else
                return 0;
        }

        private void InvokeErrorMessage(string error) {
            Trace.WriteLineIf(ExternalMusicLibrary.RegKeyDumpMsg, "[MusicCtrl.cs] InvokeErrorMessage");
            if (PlaybackError != null) {
                PlaybackErrorEventArgs e = new PlaybackErrorEventArgs() { _errorMsg = error };
                PlaybackError(this, e);
            }
        }

        private void InvokeOpenFileFail() {
            Trace.WriteLineIf(ExternalMusicLibrary.RegKeyDumpMsg, "[MusicCtrl.cs] InvokeOpenFileFail");
            if (OpenFileFailEvent != null) {
                OpenFileFailEvent(this, EventArgs.Empty);
                PlayIndex -= 1;
            }
        }

        void _Player_PlayState(object sender, EventArgs e) {
            IMusicPlayer player = GetCurrentPlayer();
            // Events from a player that is no longer current are dropped; the comparison is by
            // reference.
            if (player != null && player == sender) {
                Trace.WriteLineIf(ExternalMusicLibrary.RegKeyDumpMsg, "[MusicCtrl.cs] PlayStateChanged event: ");

                if (PlayStateChanged != null)
                    PlayStateChanged(this, EventArgs.Empty);
            }

        }

        /// <summary>
        /// End of media always advances, wrapping to the first song after the last.
        /// </summary>
        void _Player_MediaEnded(object sender, EventArgs e) {
            Trace.WriteLineIf(ExternalMusicLibrary.RegKeyDumpMsg, "[MusicCtrl.cs] MediaEnded event: ");
            PlayNextSong();
        }

        /// <summary>
        /// A back-end failure during playback takes the same skip-or-stop path as a failed open.
        /// </summary>
        void _Player_MediaFailed(object sender, EventArgs e) {
            Trace.WriteLineIf(ExternalMusicLibrary.RegKeyDumpMsg, "[MusicCtrl.cs] MediaFailed event: ");
            OpenFileFail();
        }

        // private member.
        private List<Song> _playingList = new List<Song>();
        private Song _playingSong;
        /// <summary>
        /// -1 means no song is selected; the PlayIndex setter limits which values this can hold.
        /// </summary>
        private int _playingIndex = -1;
        // The songs that failed to open since the last one that opened.
        private HashSet<Song> _failedSongs = new HashSet<Song>();

        private bool _isClick;

        // The current player type and player objects.
        private PlayerType _curPlayerType;
        private MusicQTPlayer _playerQT;
        private MusicWMPlayer _playerWMP;
    }
}
