/*
 * Exercises the music library through its public members: playlist parsing from WPL files,
 * localized string lookup from Smartlet.xml files, playback-list navigation in MusicCtrl and the
 * record-id map of SongList. Each test builds its own input, either temporary files on disk or
 * in-memory Song lists, then asserts on what comes back. The string test writes files into a
 * folder found relative to the library's DLL and changes the thread's UI culture, putting the
 * culture back afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Reflection;
using System.Threading;
using ExternalMusicLibrary;
using ExternalMusicLibrary.MusicPlayer;
using Xunit;

namespace Tests
{
    public class MusicLibraryTests
    {
        [Fact]
        public void WplEntriesBecomeAbsoluteSupportedPaths()
        {
            // A GUID-named temp folder keeps runs from colliding, and the playlist sits in a
            // "lists" subfolder so that "../songs" resolves to a sibling inside that same unique
            // folder.
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "wpl-" + Guid.NewGuid().ToString("N"), "lists")).FullName;
            string wpl = Path.Combine(dir, "party.wpl");
            File.WriteAllText(wpl,
                "<?wpl version=\"1.0\"?><smil><head><title>Party</title></head><body><seq>" +
                "<media src=\"../songs/one.mp3\"/>" +
                "<media src=\"/music/two.WMA\"/>" +
                "<media src=\"http://radio.invalid/live.mp3\"/>" +
                "<media src=\"notes.txt\"/>" +
                "</seq></body></smil>");

            List<string> paths = new WPLFile(wpl).GetContentPathList();

            // The expected list reads as follows: the relative entry becomes a full path resolved
            // against the playlist's own folder, while the rooted path and the URL are kept as
            // written. The upper-case .WMA entry is also kept, and notes.txt is dropped.
            Assert.Equal(new[] { Path.GetFullPath(Path.Combine(dir, "..", "songs", "one.mp3")), "/music/two.WMA", "http://radio.invalid/live.mp3" }, paths);
        }

        [Fact]
        public void StringManagerReadsSmartletXmlAndFallsBackToTheKey()
        {
            // StringManager looks two folders above the library's DLL.
            string dllDir = Path.GetDirectoryName(new Uri(typeof(WPLFile).Assembly.CodeBase).LocalPath);
            // This matches the location StringManager reads, two levels above the DLL folder, with
            // ENU as the language folder the first Init is expected to pick.
            string langDir = Path.Combine(dllDir, "..", "..", "Customizations", "Generic", "Language", "ENU");
            Directory.CreateDirectory(langDir);
            File.WriteAllText(Path.Combine(langDir, "Smartlet.xml"),
                "<?xml version=\"1.0\" encoding=\"utf-8\"?><Strings><String id=\"IDS_PLAY\" value=\"Play now\"/></Strings>");

            StringManager strings = new StringManager();
            strings.Init();

            Assert.Equal("Play now", strings.GetString("IDS_PLAY"));
            // A key with no entry comes back unchanged rather than as null or empty.
            Assert.Equal("IDS_MISSING", strings.GetString("IDS_MISSING"));

            // Mexican Spanish reads the Spanish folder.
            string espDir = Directory.CreateDirectory(Path.Combine(langDir, "..", "ESP")).FullName;
            File.WriteAllText(Path.Combine(espDir, "Smartlet.xml"),
                "<?xml version=\"1.0\" encoding=\"utf-8\"?><Strings><String id=\"IDS_PLAY\" value=\"Reproducir\"/></Strings>");
            CultureInfo culture = Thread.CurrentThread.CurrentUICulture;
            Thread.CurrentThread.CurrentUICulture = new CultureInfo("es-MX");
            try
            {
                // Init is called again because the culture is read when loading; the instance
                // keeps the strings from the earlier Init until then.
                strings.Init();
                Assert.Equal("Reproducir", strings.GetString("IDS_PLAY"));
            }
            finally
            {
                // Restoring the culture keeps later tests on this thread from reading Spanish
                // strings.
                Thread.CurrentThread.CurrentUICulture = culture;
            }
        }

        [Fact]
        public void PlaybackListIndexesWrapAroundTheList()
        {
            List<Song> songs = new List<Song>();
            for (int i = 0; i < 3; i++)
                songs.Add(new Song { RecordID = i + 1, Path = "/music/" + i + ".mp3" });
            MusicCtrl ctrl = new MusicCtrl();

            // With three songs and start index 2, next wraps to 0 and previous is 1. The indexer
            // also wraps: -1 maps to songs[2], and 4 maps to 4 mod 3 = 1.
            ctrl.SetPlaybackList(songs, 2);

            Assert.Same(songs, ctrl.SongList);
            Assert.Same(songs[2], ctrl.CurrentSong);
            Assert.Same(songs[0], ctrl.NextSong);
            Assert.Same(songs[1], ctrl.PreviousSong);
            Assert.Same(songs[2], ctrl[-1]);
            Assert.Same(songs[1], ctrl[4]);
        }

        [Fact]
        public void PlaybackListIndexPastTheEndSelectsTheLastSong()
        {
            List<Song> songs = new List<Song> { new Song { Path = "/a.mp3" }, new Song { Path = "/b.mp3" } };
            MusicCtrl ctrl = new MusicCtrl();

            // Index 5 on a two-song list is clamped to the last index, 1, rather than wrapped as
            // the indexer does.
            ctrl.SetPlaybackList(songs, 5);

            Assert.Equal(1, ctrl.PlayIndex);
            Assert.Same(songs[1], ctrl.CurrentSong);
        }

        [Fact]
        public void SongListKeepsItsIdMapInStepWithTheList()
        {
            SongList list = new SongList();
            list.Add(new Song { RecordID = 1 });
            // A second song with id 1 is refused and not kept.
            Assert.Throws<ArgumentException>(() => list.Add(new Song { RecordID = 1 }));
            Assert.Equal(1, list.Count);

            // The replaced song's id goes with it.
            list.Add(new Song { RecordID = 2 });
            // Replacing by index removes the old song's id 2 from the map and records id 3 at
            // index 1.
            list[1] = new Song { RecordID = 3 };
            Assert.False(list.ContainsRecordID(2));
            Assert.Equal(1, list.IndexOfRecordID(3));
        }
    }
}
