/*
 * A non-generic enumerator over a List<Song>. The position starts at -1, so the first MoveNext
 * moves to index 0, and MoveNext returns false once the position reaches Count.
 */
using System.Collections;
using System.Collections.Generic;

namespace ExternalMusicLibrary
{
    internal class SongListEnum : IEnumerator
    {
        private readonly List<Song> _songList;
        private int _position = -1;

        public SongListEnum(List<Song> songList)
        {
            _songList = songList;
        }

        public bool MoveNext()
        {
            _position++;
            return _position < _songList.Count;
        }

        public void Reset()
        {
            _position = -1;
        }

        public object Current
        {
            get { return _songList[_position]; }
        }
    }
}
