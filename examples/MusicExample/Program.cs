// Plays the caller's part for ExternalMusicLibrary: connects a CLMLCtrl, scans a folder and prints
// what the media library, a .wpl playlist and StringManager give.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using ExternalMusicLibrary;

class Program
{
    static int Main(string[] args)
    {
        if (args.Length == 0 || string.IsNullOrEmpty(args[0]))
        {
            Console.WriteLine("usage: MusicExample.exe <music folder>");
            return 1;
        }
        string folder = Path.GetFullPath(args[0]);

        CLMLCtrl ctrl = new CLMLCtrl();
        ManualResetEventSlim connected = new ManualResetEventSlim();
        // Attached before AsyncConnectToCLMLSvc so the event cannot be raised before anyone
        // listens; a timeout ends the program with exit code 1.
        ctrl.CLMLConnectedEvent += (sender, e) => connected.Set();
        ctrl.Initialize();
        ctrl.AsyncConnectToCLMLSvc();
        if (!connected.Wait(TimeSpan.FromSeconds(10)))
        {
            Console.WriteLine("could not connect to the media library");
            return 1;
        }

        int context = 0;
        ManualResetEventSlim scanned = new ManualResetEventSlim();
        // context is written by the handler, possibly on another thread, and read only after the
        // wait; a later notification overwrites it.
        ctrl.CallbackEvent += (sender, e) => { context = e.nContext; scanned.Set(); };
        ctrl.ScanFolder(folder, true);
        // The result of Wait is not checked: after 10 s without a notification, context is still 0
        // and the query below runs with it.
        scanned.Wait(TimeSpan.FromSeconds(10));

        var scannedSongs = ctrl.GetPathListByContext(context);
        // A null result becomes an empty list, so the loop and songs.Count below work either way.
        var songs = scannedSongs == null ? new System.Collections.Generic.List<Song>() : ctrl.GetSongList(scannedSongs);
        Console.WriteLine("Songs in {0}:", folder);
        foreach (Song song in songs)
            Console.WriteLine("  {0} - {1} - {2} ({3})", song.Title, song.Artist, song.Album, song.Path);

        if (songs.Count > 0)
        {
            Song first = songs[0];
            // An Artist context with the first song's artist as Param1 asks for that artist's
            // albums.
            var albums = ctrl.GetAlbumList(new Context { Type = "Artist", Param1 = first.Artist });
            Console.WriteLine("Albums of {0}: {1}", first.Artist, string.Join(", ", albums.Select(a => a.AlbumName)));
            if (albums.Count > 0)
                Console.WriteLine("Songs of {0}: {1}", albums[0].AlbumName, string.Join(", ", ctrl.GetAlbumSongPathList(albums[0]).Select(Path.GetFileName)));
            Console.WriteLine("{0} has album art: {1}", Path.GetFileName(first.Path), ctrl.HasAlbumArt(first.Path));
        }

        foreach (string wpl in Directory.GetFiles(folder, "*.wpl"))
        {
            // The playlist's paths become LiteSongs first, then GetSongList fills in their tags; a
            // song without a title is printed by its path.
            var lite = ctrl.GetLiteSongList(new WPLFile(wpl).GetContentPathList());
            Console.WriteLine("Playlist {0}: {1}", Path.GetFileName(wpl), string.Join(", ", ctrl.GetSongList(lite).Select(s => s.Title ?? s.Path)));
        }

        StringManager strings = new StringManager();
        strings.Init();
        Console.WriteLine("IDS_MUSIC_LIBRARY = {0}", strings.GetString("IDS_MUSIC_LIBRARY"));

        ctrl.UnInitialize();
        return 0;
    }
}
