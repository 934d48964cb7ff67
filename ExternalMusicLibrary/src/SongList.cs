/*
 * Keeps an ordered list of songs together with a map from RecordID to song, both guarded by a lock
 * on the instance. Mutators change the list and the map under the lock, then raise ItemChanged
 * after the lock is released. Remove, RemoveAt and the indexer drop a map entry only when it
 * belongs to the removed song, so another song with the same id keeps its mapping. Each read takes
 * the lock for that one call only, so reading Count and then the indexer is not one atomic step.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
namespace ExternalMusicLibrary {
    internal class SongList : IEnumerable {
        /// <summary>
        /// Holds the songs in order; after AddRange it may hold repeated RecordIDs, which the map
        /// does not.
        /// </summary>
        private List<Song> _songList;
        /// <summary>
        /// Holds one song per RecordID; ContainsRecordID and IndexOfRecordID look songs up here.
        /// </summary>
        private Dictionary<int, Song> _songIDMap;
        public event EventHandler ItemChanged;
        public void InvokeItemChanged() {
            if (ItemChanged != null)
                ItemChanged(this, EventArgs.Empty);
        }
        public SongList() {
            lock (this) {
                _songList = new List<Song>();
                _songIDMap = new Dictionary<int, Song>();
            }
        }
        /// <summary>
        /// Does not copy: through Reset, the given list becomes the backing list.
        /// </summary>
        public SongList(List<Song> songlist) {
            if (songlist == null)
                throw new ArgumentNullException("ExternalMusicLibrary.SongList.SongList(List<Song>): Null argument");
            Reset(songlist);
        }
        // Drops the song's map entry only when it is this song's, not another's with the same id.
        private void UnmapSong(Song song) {
            Song mapped;
            if (_songIDMap.TryGetValue(song.RecordID, out mapped) && mapped == song)
                _songIDMap.Remove(song.RecordID);
        }
        public bool ContainsRecordID(int id) {
            bool retval;
            lock (this) {
                retval = _songIDMap.ContainsKey(id);
            }
            return retval;
        }
        public void Add(Song item) {
            if (item == null)
                throw new ArgumentNullException("ExternalMusicLibrary.SongList.Add(Song): Null argument");
            // Set inside the lock and acted on after it, so handlers run once the lock is
            // released.
            bool bInvokeChange = false;
            lock (this) {
                // Dictionary.Add throws on a duplicate RecordID before the song reaches _songList,
                // so the two collections stay in step.
                _songIDMap.Add(item.RecordID, item);
                _songList.Add(item);
                bInvokeChange = true;
            }
            if (bInvokeChange)
                InvokeItemChanged();
        }
        /// <summary>
        /// Every item goes into the list, but a RecordID already in the map is only logged: adding
        /// ids 4 and 4 leaves two songs in the list and only the first one mapped. ItemChanged
        /// fires even for an empty list.
        /// </summary>
        public void AddRange(List<Song> itemList) {
            if (itemList == null)
                throw new ArgumentNullException("ExternalMusicLibrary.SongList.AddRange(List<Song>): Null argument");
            bool bInvokeChange = false;
            lock (this) {
                _songList.AddRange(itemList);
                foreach (Song song in itemList) {
                    try {
                        _songIDMap.Add(song.RecordID, song);
                    } catch (System.ArgumentException) {
                        Trace.WriteLineIf(ExternalMusicLibrary.RegKeyDumpMsg,
                            string.Format("[SongList.cs] AddRange: An element with Key = {0} already exists.",
                            song.RecordID));
                    }
                }
                bInvokeChange = true;
            }
            if (bInvokeChange)
                InvokeItemChanged();
        }
        public void Remove(Song item) {
            if (item == null)
                throw new ArgumentNullException("ExternalMusicLibrary.SongList.Remove(Song): Null argument");
            bool bInvokeChange = false;
            lock (this) {
                // List.Remove drops only the first occurrence of the song.
                if (item != null && _songList.Contains(item)) {
                    UnmapSong(item);
                    _songList.Remove(item);
                    bInvokeChange = true;
                }
            }
            if (bInvokeChange)
                InvokeItemChanged();
        }
        public void RemoveAt(int index) {
            bool bInvokeChange = false;
            lock (this) {
                // An index at or past Count is ignored, and nothing is raised.
                if (index < _songList.Count) {
                    UnmapSong(_songList[index]);
                    _songList.RemoveAt(index);
                    bInvokeChange = true;
                }
            }
            if (bInvokeChange)
                InvokeItemChanged();
        }
        public void RemoveIDList(List<int> idList) {
            if (idList == null)
                throw new ArgumentNullException("ExternalMusicLibrary.SongList.RemoveIDList(List<int>): Null argument");
            bool bInvokeChange = false;
            lock (this) {
                // Unknown ids are skipped, and ItemChanged fires if at least one id was found. The
                // map entry is removed even when the song is not in the list, and only the first
                // occurrence in the list is removed.
                foreach (int ID in idList) {
                    if (_songIDMap.ContainsKey(ID)) {
                        Song song = _songIDMap[ID];
                        if (_songList.Contains(song))
                            _songList.Remove(song);
                        _songIDMap.Remove(ID);
                        bInvokeChange = true;
                    }
                }
            }
            if (bInvokeChange)
                InvokeItemChanged();
        }
        public int IndexOf(Song item) {
            if (item == null)
                throw new ArgumentNullException("ExternalMusicLibrary.SongList.IndexOf(Song): Null argument");
            lock (this) {
                // A song that is not in the list throws ArgumentOutOfRangeException instead of
                // returning -1.
                if (_songList.Contains(item)) {
                    return _songList.IndexOf(item);
                } else
                    throw new System.ArgumentOutOfRangeException("ExternalMusicLibrary.SongList.IndexOf(Song): Argument out of range");
            }
        }
        public int IndexOfRecordID(int nID) {
            int retval;
            lock (this) {
                // An unknown id throws KeyNotFoundException from the dictionary indexer; a mapped
                // song that is missing from the list yields -1.
                Song song = _songIDMap[nID];
                retval = _songList.IndexOf(song);
            }
            return retval;
        }
        public List<Song> GetRange(int index, int count) {
            List<Song> songList;
            lock (this) {
                // List.GetRange copies the slice, so the returned list is separate but shares the
                // Song objects; out-of-range arguments throw.
                songList = _songList.GetRange(index, count);
            }
            return songList;
        }
        public IEnumerator GetEnumerator() {
            IEnumerator retval;
            lock (this) {
                // Built from the backing list as it is now; the lock covers only its construction.
                retval = new SongListEnum(_songList);
            }
            return retval;
        }
        public int Count {
            get {
                int retval = 0;
                lock (this) {
                    retval = _songList.Count;
                }
                return retval;
            }
        }
        public Song this[int index] {
            get {
                Song retval;
                lock (this) {
                    retval = _songList[index];
                }
                return retval;
            }
            set {
                lock (this) {
                    // The replaced song's map entry goes with it, then the new song's id is set.
                    UnmapSong(_songList[index]);
                    _songList[index] = value;
                    // Replaces any map entry for the new song's id, even one that belongs to
                    // another song in the list.
                    _songIDMap[value.RecordID] = value;
                }
                InvokeItemChanged();
            }
        }
        public void Reset(List<Song> songlist) {
            if (songlist == null)
                throw new ArgumentNullException("ExternalMusicLibrary.SongList.Reset(List<Song>): Null argument");
            lock (this) {
                // Takes the caller's list as the backing list without copying it.
                _songList = songlist;
                _songIDMap = new Dictionary<int, Song>();
                foreach (Song song in _songList) {
                    // RecordIDs of 0 or less are not mapped, and a repeated id keeps its first
                    // song: for ids 3, 0, 3, only 3 is mapped, to the first song.
                    if (song.RecordID > 0 && !_songIDMap.ContainsKey(song.RecordID))
                        _songIDMap.Add(song.RecordID, song);
                }
            }
            InvokeItemChanged();
        }
        public static implicit operator List<Song>(SongList item) {
            // Returns the backing list itself, outside the lock; changes made through it do not
            // update the map or raise ItemChanged.
            return item._songList;
        }
    }
}
