/*
 * Integration tests that drive CLMLCtrl against the live media-library service. MusicFolder, an
 * xUnit class fixture created once for CLMLTests, writes three tagged MP3 files, a Folder.jpg and
 * an M3U playlist into a fresh temp folder and scans it recursively, so every test queries a known
 * library. Most tests get a connected control from Connect and run inside WithLibrary, which
 * uninitializes it afterwards. ScanAndWait subscribes to CallbackEvent around one ScanFolder call
 * and returns the notifications it saw. The assertions fix result order, null for unknown query
 * types, album-art lookup and the database chosen for share paths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using ExternalMusicLibrary;
using Xunit;

namespace Tests
{
    // A folder of tagged MP3 files, a Folder.jpg and an .m3u, scanned once into the media library.
    public class MusicFolder
    {
        public readonly string Root, Sub;
        /// <summary>
        /// Written as Folder.jpg and later compared byte for byte with what the thumbnail calls
        /// return.
        /// </summary>
        public readonly byte[] Art = { 0xFF, 0xD8, 0xFF, 0xE0, 1, 2, 3, 0xFF, 0xD9 };

        public MusicFolder()
        {
            // The Guid in "N" format (32 hex digits, no hyphens) gives each run its own folder.
            Root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "clml-" + Guid.NewGuid().ToString("N"))).FullName;
            Sub = Directory.CreateDirectory(Path.Combine(Root, "sub")).FullName;
            // b.mp3 is written before a.mp3, so the Alpha-before-Beta and a-before-b orders
            // asserted later cannot come from creation order alone.
            WriteMp3(Path.Combine(Root, "b.mp3"), "Beta", "Ann", "First", "Pop");
            WriteMp3(Path.Combine(Root, "a.mp3"), "Alpha", "Ann", "First", "Pop");
            // This is the only file in sub, so only a recursive scan finds it; its artist, album
            // and genre differ from the other two, so each query type can single it out.
            WriteMp3(Path.Combine(Sub, "c.mp3"), "Gamma", "Bob", "Second", "Jazz");
            File.WriteAllBytes(Path.Combine(Root, "Folder.jpg"), Art);
            // The relative entries run c then b, and SongsByAlbumArtistGenreFolderAndPlaylist
            // expects Gamma before Beta, that is, playlist order.
            File.WriteAllText(Path.Combine(Root, "mix.m3u"), "#EXTM3U\nsub/c.mp3\nb.mp3\n");

            // The library is scanned once here, with a control of its own that is uninitialized
            // straight away, so the tests start from an already populated library.
            CLMLCtrl ctrl = CLMLTests.Connect();
            CLMLTests.ScanAndWait(ctrl, Root, true);
            ctrl.UnInitialize();
        }

        public string this[string name] { get { return Path.Combine(Root, name); } }

        // An ID3v2.3 tag with title, artist, album and genre, then a few silent MPEG frames.
        public static void WriteMp3(string path, string title, string artist, string album, string genre)
        {
            MemoryStream frames = new MemoryStream();
            foreach (var frame in new[] { Tuple.Create("TIT2", title), Tuple.Create("TPE1", artist), Tuple.Create("TALB", album), Tuple.Create("TCON", genre) })
            {
                byte[] text = Encoding.GetEncoding("ISO-8859-1").GetBytes(frame.Item2);
                // Each text frame is a 4-byte ID, a 4-byte big-endian size, two flag bytes and the
                // content, whose first byte 0 selects ISO-8859-1; the size counts that byte too,
                // so "Alpha" gives 6 and the 7 bytes written next are 0, 0, 0, 6, 0, 0, 0.
                int size = text.Length + 1;
                frames.Write(Encoding.ASCII.GetBytes(frame.Item1), 0, 4);
                frames.Write(new byte[] { (byte)(size >> 24), (byte)(size >> 16), (byte)(size >> 8), (byte)size, 0, 0, 0 }, 0, 7);
                frames.Write(text, 0, text.Length);
            }
            int tagSize = (int)frames.Length;
            using (FileStream file = File.Create(path))
            {
                file.Write(Encoding.ASCII.GetBytes("ID3"), 0, 3);
                // After "ID3" come version 3, revision 0, a zero flags byte and the size as four
                // 7-bit groups; for b.mp3 the frames take 15 + 14 + 16 + 14 = 59 bytes, written as
                // 0, 0, 0, 59.
                file.Write(new byte[] { 3, 0, 0, (byte)((tagSize >> 21) & 0x7F), (byte)((tagSize >> 14) & 0x7F), (byte)((tagSize >> 7) & 0x7F), (byte)(tagSize & 0x7F) }, 0, 7);
                frames.WriteTo(file);
                for (int i = 0; i < 8; i++)
                {
                    // Eight identical frames follow, each a 4-byte header and 413 zero bytes, 417
                    // bytes per frame, so the file has audio data after the tag.
                    file.Write(new byte[] { 0xFF, 0xFB, 0x90, 0x00 }, 0, 4);
                    file.Write(new byte[413], 0, 413);
                }
            }
        }
    }

    public class CLMLTests : IClassFixture<MusicFolder>
    {
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
        private readonly MusicFolder music;

        public CLMLTests(MusicFolder music)
        {
            this.music = music;
        }

        /// <summary>
        /// The handler is attached before AsyncConnectToCLMLSvc so a fast connection cannot raise
        /// CLMLConnectedEvent unseen; a timeout fails the test with the message given.
        /// </summary>
        internal static CLMLCtrl Connect()
        {
            CLMLCtrl ctrl = new CLMLCtrl();
            ManualResetEventSlim connected = new ManualResetEventSlim();
            ctrl.CLMLConnectedEvent += (sender, e) => connected.Set();
            Assert.True(ctrl.Initialize());
            ctrl.AsyncConnectToCLMLSvc();
            Assert.True(connected.Wait(Wait), "CLMLConnectedEvent was not raised");
            return ctrl;
        }

        internal static List<CallbackEventArgs> ScanAndWait(CLMLCtrl ctrl, string folder, bool recursive)
        {
            List<CallbackEventArgs> calls = new List<CallbackEventArgs>();
            ManualResetEventSlim called = new ManualResetEventSlim();
            // The lock guards calls because the event may be raised on a thread other than the
            // test's.
            EventHandler<CallbackEventArgs> handler = (sender, e) => { lock (calls) calls.Add(e); called.Set(); };
            ctrl.CallbackEvent += handler;
            Assert.True(ctrl.ScanFolder(folder, recursive));
            Assert.True(called.Wait(Wait), "CallbackEvent was not raised");
            // After the first notification, 300 ms more lets further notifications of the same
            // scan arrive, so Assert.Single in the callers can catch duplicates.
            Thread.Sleep(300);
            // Detaching keeps later scans on the same control from adding to this list.
            ctrl.CallbackEvent -= handler;
            return calls;
        }

        private void WithLibrary(Action<CLMLCtrl> job)
        {
            CLMLCtrl ctrl = Connect();
            // finally runs UnInitialize even when an assertion inside job throws, so a failed test
            // does not leave the control connected.
            try { job(ctrl); }
            finally { ctrl.UnInitialize(); }
        }

        private static List<string> Titles(CLMLCtrl ctrl, List<LiteSong> songs)
        {
            return ctrl.GetSongList(songs).Select(song => song.Title).ToList();
        }

        [Fact]
        public void ConnectMakesTheControlReadyUntilUnInitialize()
        {
            CLMLCtrl ctrl = Connect();
            Assert.True(ctrl.IsReady);
            ctrl.UnInitialize();
            Assert.False(ctrl.IsReady);
            Assert.Null(ctrl.GetLiteSongList("Album", "First", "", ""));
        }

        [Fact]
        public void ScanFolderReportsItsSongsOnceAndRecursesOnlyWhenAsked()
        {
            WithLibrary(ctrl =>
            {
                List<CallbackEventArgs> flat = ScanAndWait(ctrl, music.Root, false);
                Assert.Single(flat);
                // Without recursion only the two files in Root are reported; the titles are sorted
                // because the order of the context's rows is not part of what is checked.
                Assert.Equal(new[] { "Alpha", "Beta" }, Titles(ctrl, ctrl.GetPathListByContext(flat[0].nContext)).OrderBy(t => t));

                List<CallbackEventArgs> deep = ScanAndWait(ctrl, music.Root, true);
                Assert.Single(deep);
                // The fixture already scanned Root, yet a rescan still gives a single
                // notification, with nCommitted 3 for the three songs.
                Assert.Equal(3, deep[0].nCommitted);
                List<LiteSong> songs = ctrl.GetPathListByContext(deep[0].nContext);
                Assert.Equal(new[] { music["a.mp3"], music["b.mp3"], Path.Combine(music.Sub, "c.mp3") }, songs.Select(s => s.Path).OrderBy(p => p));
            });
        }

        [Fact]
        public void SongsByAlbumArtistGenreFolderAndPlaylist()
        {
            WithLibrary(ctrl =>
            {
                Assert.Equal(new[] { "Alpha", "Beta" }, Titles(ctrl, ctrl.GetLiteSongList("Album", "First", "", "")));
                Assert.Equal(new[] { "Gamma" }, Titles(ctrl, ctrl.GetLiteSongList("Artist", "Bob", "", "")));
                Assert.Equal(new[] { "Alpha", "Beta" }, Titles(ctrl, ctrl.GetLiteSongList("Genre", "Pop", "", "")));
                // A Folder query does not reach into sub: c.mp3 is absent, and the paths come back
                // in name order.
                Assert.Equal(new[] { music["a.mp3"], music["b.mp3"] }, ctrl.GetLiteSongList("Folder", music.Root, "", "").Select(s => s.Path));
                // For Playlist, Param1 is "iTunes_InWatch" and Param2 is the playlist name without
                // its extension.
                Assert.Equal(new[] { "Gamma", "Beta" }, Titles(ctrl, ctrl.GetLiteSongList("Playlist", "iTunes_InWatch", "mix", "")));
                Assert.Null(ctrl.GetLiteSongList("Year", "2001", "", ""));
            });
        }

        [Fact]
        public void SongsByPathKeepOrDropFilesOutsideTheLibrary()
        {
            WithLibrary(ctrl =>
            {
                string unknown = music["unknown.mp3"];
                List<LiteSong> kept = ctrl.GetLiteSongList(new List<string> { unknown, music["a.mp3"] }, true);
                // With true, paths outside the library keep their place with RecordID 0, and every
                // path comes back upper-cased.
                Assert.Equal(new[] { unknown.ToUpper(), music["a.mp3"].ToUpper() }, kept.Select(s => s.Path));
                Assert.Equal(0, kept[0].RecordID);
                Assert.Equal(new[] { "Alpha" }, Titles(ctrl, kept.Skip(1).ToList()));

                List<LiteSong> dropped = ctrl.GetLiteSongList(new List<string> { unknown, music["a.mp3"] }, false);
                // With false, the unknown file is dropped and only a.mp3's record remains.
                Assert.Equal(new[] { kept[1].RecordID }, dropped.Select(s => s.RecordID));
            });
        }

        [Fact]
        public void SongDetailsComeFromTheTags()
        {
            WithLibrary(ctrl =>
            {
                List<LiteSong> lite = ctrl.GetLiteSongList("Album", "Second", "", "");
                Song gamma = ctrl.GetSongList(lite.Select(s => s.RecordID).ToList()).Single();
                Assert.Equal(new[] { "Gamma", "Bob", "Second", "Jazz" }, new[] { gamma.Title, gamma.Artist, gamma.Album, gamma.Genre });

                // A LiteSong with no record and a path that does not exist; GetSongList keeps its
                // place and returns a Song with that path and no title.
                lite.Add(new LiteSong { Path = "/nowhere/x.mp3" });
                List<Song> songs = ctrl.GetSongList(lite);
                Assert.Equal("Gamma", songs[0].Title);
                Assert.Equal("/nowhere/x.mp3", songs[1].Path);
                Assert.Null(songs[1].Title);
            });
        }

        [Fact]
        public void AlbumsByArtistAndGenreWithTheirSongs()
        {
            WithLibrary(ctrl =>
            {
                Album first = ctrl.GetAlbumList(new Context { Type = "Artist", Param1 = "Ann" }).Single();
                Assert.Equal("First", first.AlbumName);
                Assert.Equal("Ann", first.AlbumArtist);
                Assert.Equal("Second", ctrl.GetAlbumList(new Context { Type = "Genre", Param1 = "Jazz" }).Single().AlbumName);
                Assert.Null(ctrl.GetAlbumList(new Context { Type = "Year", Param1 = "2001" }));
                Assert.Equal(new[] { music["a.mp3"], music["b.mp3"] }, ctrl.GetAlbumSongPathList(first));
            });
        }

        [Fact]
        public void PlaylistsByPathAndByID()
        {
            WithLibrary(ctrl =>
            {
                Playlist mix = ctrl.GetPlaylistByPath(music["mix.m3u"]);
                Assert.Equal("mix", mix.Name);
                Assert.Equal(music["mix.m3u"], ctrl.GetPlaylistByID(mix.ID).Path);
                Assert.Null(ctrl.GetPlaylistByPath(music["none.m3u"]));
            });
        }

        [Fact]
        public void AlbumArtIsTheFolderPicture()
        {
            WithLibrary(ctrl =>
            {
                // a.mp3 lies next to Folder.jpg, so its art and album First's art are that file's
                // bytes, while c.mp3 in sub has no picture and gets false and null.
                Assert.True(ctrl.HasAlbumArt(music["a.mp3"]));
                Assert.Equal(music.Art, ctrl.GetThumbnailByFilePath(music["a.mp3"]).ToArray());
                Assert.Equal(music.Art, ctrl.GetThumbnailByAlbum("First").ToArray());

                string gamma = Path.Combine(music.Sub, "c.mp3");
                Assert.False(ctrl.HasAlbumArt(gamma));
                Assert.Null(ctrl.GetThumbnailByFilePath(gamma));
            });
        }

        [Fact]
        public void WatchFoldersDecideTheDatabaseOfSharePaths()
        {
            WithLibrary(ctrl =>
            {
                // _WatchFolderList is static, so the share added here is visible to every CLMLCtrl
                // until DiscardFolder removes it.
                string share = @"\\nas\music";
                Assert.True(ctrl.MonitorFolder(share));
                Assert.True(ctrl.GetMonitorMode());
                Assert.Contains(share, CLMLCtrl._WatchFolderList);
                Assert.Equal(CLMLCtrl.Database_ID_Main, ctrl.GetDBByPath(music["a.mp3"]));
                Assert.Equal(CLMLCtrl.Database_ID_Main, ctrl.GetDBByPath(share + @"\a.mp3"));
                // A path under a share that is not watched goes to Database_ID_NetDrive, while
                // local paths and paths under a watched share go to Database_ID_Main.
                Assert.Equal(CLMLCtrl.Database_ID_NetDrive, ctrl.GetDBByPath(@"\\other\share\a.mp3"));

                Assert.True(ctrl.DiscardFolder(share));
                // Monitor mode stays on after the folder is discarded, and the discarded share
                // falls back to the network database.
                Assert.True(ctrl.GetMonitorMode());
                Assert.DoesNotContain(share, CLMLCtrl._WatchFolderList);
                Assert.Equal(CLMLCtrl.Database_ID_NetDrive, ctrl.GetDBByPath(share + @"\a.mp3"));
            });
        }

        [Fact]
        public void CancellingARetryingConnectEndsItQuietly()
        {
            // Not initialized, so every attempt fails and the worker keeps retrying.
            CLMLCtrl ctrl = new CLMLCtrl();
            bool connectedEvent = false;
            ctrl.CLMLConnectedEvent += (sender, e) => connectedEvent = true;
            ctrl.AsyncConnectToCLMLSvc();
            // The 300 ms lets the worker fail and retry before it is cancelled, and the 1000 ms
            // after cancelling gives it time to end.
            Thread.Sleep(300);
            ctrl.CancelConnectToCLMLSvc();
            Thread.Sleep(1000);
            Assert.False(ctrl.IsReady);
            Assert.False(connectedEvent);

            // The worker has ended, so a new connect can start, and it succeeds.
            ManualResetEventSlim connected = new ManualResetEventSlim();
            ctrl.CLMLConnectedEvent += (sender, e) => connected.Set();
            Assert.True(ctrl.Initialize());
            ctrl.AsyncConnectToCLMLSvc();
            Assert.True(connected.Wait(Wait));
            ctrl.UnInitialize();
        }

        [Fact]
        public void EverySubscriberOfTheEventsIsCalled()
        {
            CLMLCtrl ctrl = new CLMLCtrl();
            // A count of 2 for each event means each Wait succeeds only if both subscribers of
            // that event ran.
            CountdownEvent connected = new CountdownEvent(2), changed = new CountdownEvent(2);
            ctrl.CLMLConnectedEvent += (sender, e) => connected.Signal();
            ctrl.CLMLConnectedEvent += (sender, e) => connected.Signal();
            ctrl.CallbackEvent += (sender, e) => changed.Signal();
            ctrl.CallbackEvent += (sender, e) => changed.Signal();
            try
            {
                Assert.True(ctrl.Initialize());
                ctrl.AsyncConnectToCLMLSvc();
                Assert.True(connected.Wait(Wait));
                ctrl.ScanFolder(music.Sub, false);
                Assert.True(changed.Wait(Wait));
            }
            finally
            {
                ctrl.UnInitialize();
            }
        }
    }
}
