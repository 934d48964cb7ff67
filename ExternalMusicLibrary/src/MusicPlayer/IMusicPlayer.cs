/*
 * Declares the playback-engine contract: open a source, control it with Play, Pause, Stop or
 * PlayPause, seek through Position, and report ending, failure and state changes as events, with
 * MusicState, PlayerType and PlaybackErrorEventArgs as the shared values.
 */
using System;

namespace ExternalMusicLibrary.MusicPlayer
{
    // What MusicCtrl asks of a playback engine.
    interface IMusicPlayer
    {
        event EventHandler MediaEnded;
        event EventHandler MediaFailed;
        event EventHandler PlayStateChanged;

        bool Initialize();
        bool Uninitialize();
        bool Open(string source);
        bool Play();
        bool Pause();
        bool Stop();
        bool PlayPause();
        TimeSpan Position { get; set; }
        MusicState PlayState { get; }
        string Source { get; }
    }

    public enum MusicState
    {
        Stop,
        Play,
        Pause,
        Closed
    }

    public enum PlayerType
    {
        NULL,
        WMP,
        QT
    }

    public class PlaybackErrorEventArgs : EventArgs
    {
        public string _errorMsg;
    }
}
