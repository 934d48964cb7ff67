using System;

namespace ExternalMusicLibrary
{
    // A song as the media library knows it: its record and its file.
    public class LiteSong
    {
        public int RecordID { get; set; }
        public string Path { get; set; }
    }

    public class Song : LiteSong
    {
        public string Title { get; set; }
        public string Artist { get; set; }
        public string Album { get; set; }
        public string AlbumArtist { get; set; }
        public string byArtist { get; set; }
        public string Genre { get; set; }
    }

    public class Album
    {
        public string AlbumName { get; set; }
        public string AlbumArtist { get; set; }
        public int AlbumID { get; set; }
    }

    public class Playlist
    {
        public int ID { get; set; }
        public int LibraryType { get; set; }
        public string Name { get; set; }
        public string Path { get; set; }
    }

    // What a query is about: Type "Artist" or "Genre", Param1 its name.
    public class Context
    {
        public string Type { get; set; }
        public string Param1 { get; set; }
    }

    // A change notification of the media library, as CLMLCtrl copies it from the native callback.
    public class CallbackEventArgs : EventArgs
    {
        public string strEvent;
        public string strSubEvent;
        public string strType;
        public string strFilePath;
        public int nID;
        public string strIdList;
        public string strTypeList;
        public int nCommitted;
        public int nContext;
    }
}
