/*
 * Wraps the WPF MediaPlayer as an IMusicPlayer. Initialize creates the player and subscribes to
 * its end, failure and script events, and the handlers relay them to this class's own events. The
 * transport methods call the player and then set PlayState themselves. Stop and Uninitialize run
 * the player's Stop and Close on its dispatcher thread.
 */
using System;
using System.Diagnostics;
using System.Windows.Media;

namespace ExternalMusicLibrary.MusicPlayer
{
    class MusicWMPlayer : IMusicPlayer
    {
        MediaPlayer _pEngine;

        public event EventHandler MediaEnded;
        public event EventHandler MediaFailed;
        public event EventHandler PlayStateChanged;

        public bool Initialize()
        {
            Trace.WriteLineIf(ExternalMusicLibrary.RegKeyDumpMsg, "[MusicWMPlayer.cs] Initialize: ");
            // Each call creates a fresh MediaPlayer and returns true.
            _pEngine = new MediaPlayer();
            _pEngine.MediaEnded += new EventHandler(_pEngine_MediaEnded);
            _pEngine.MediaFailed += new EventHandler<ExceptionEventArgs>(_pEngine_MediaFailed);
            _pEngine.ScriptCommand += new EventHandler<MediaScriptCommandEventArgs>(_pEngine_ScriptCommand);
            return true;
        }

        public bool Uninitialize()
        {
            if (_pEngine != null)
            {
                // Removing with new delegate instances works because delegates compare equal when
                // their target and method match.
                _pEngine.MediaEnded -= new EventHandler(_pEngine_MediaEnded);
                _pEngine.MediaFailed -= new EventHandler<ExceptionEventArgs>(_pEngine_MediaFailed);
                _pEngine.ScriptCommand -= new EventHandler<MediaScriptCommandEventArgs>(_pEngine_ScriptCommand);
                // Stop and Close run through Invoke on the player's own dispatcher, which blocks
                // until they finish.
                _pEngine.Dispatcher.Invoke(new Action(() => { _pEngine.Stop(); _pEngine.Close(); }));
            }
            _pEngine = null;
            return true;
        }

        public bool Open(string source)
        {
            Trace.WriteLineIf(ExternalMusicLibrary.RegKeyDumpMsg, "[MusicWMPlayer.cs] Open: ");
            _source = null;
            if (_pEngine == null)
                return false;

            // Open does not wait for the media to load, so true only means the request was issued;
            // load errors arrive later through MediaFailed. A string that is not a valid absolute
            // URI or file path makes the Uri constructor throw.
            _pEngine.Open(new Uri(source));
            _source = source;
            return true;
        }

        public bool Play()
        {
            Trace.WriteLineIf(ExternalMusicLibrary.RegKeyDumpMsg, "[MusicWMPlayer.cs] Play: ");
            if (_pEngine == null)
                return false;

            _pEngine.Play();
            PlayState = MusicState.Play;
            return true;
        }

        public bool Stop()
        {
            Trace.WriteLineIf(ExternalMusicLibrary.RegKeyDumpMsg, "[MusicWMPlayer.cs] Stop: ");
            if (_pEngine == null)
                return false;

            _pEngine.Dispatcher.Invoke(new Action(() => { _pEngine.Stop(); _pEngine.Close(); }));
            // Close releases the opened media, so playing again takes a new Open. PlayState is set
            // to Stop only after the player has stopped.
            PlayState = MusicState.Stop;
            return true;
        }

        public bool Pause()
        {
            Trace.WriteLineIf(ExternalMusicLibrary.RegKeyDumpMsg, "[MusicWMPlayer.cs] Pause: ");
            if (_pEngine == null)
                return false;

            // Returns false without changing PlayState when the media cannot be paused.
            if (_pEngine.CanPause)
            {
                _pEngine.Pause();
                PlayState = MusicState.Pause;
                return true;
            }
            return false;
        }

        public bool PlayPause()
        {
            Trace.WriteLineIf(ExternalMusicLibrary.RegKeyDumpMsg, "[MusicWMPlayer.cs] PlayPause: ");
            if (_pEngine == null)
                return false;

            // Toggles only between Play and Pause; from Stop it does nothing and returns false.
            if (PlayState == MusicState.Pause)
            {
                return Play();
            }
            if (PlayState == MusicState.Play)
            {
                return Pause();
            }
            return false;
        }

        public TimeSpan Position
        {
            get
            {
                if (_pEngine != null)
                {
                    return _pEngine.Position;
                }
                return TimeSpan.Zero;
            }
            set
            {
                if (_pEngine != null)
                {
                    _pEngine.Position = value;
                }
            }
        }

        private MusicState _playState;
        public MusicState PlayState {
            get 
            {
                return _playState;
            }
            // Raises PlayStateChanged on every assignment, even when the value is unchanged,
            // synchronously on the caller's thread.
            private set
            {
                _playState = value;
                if (PlayStateChanged != null)
                {
                    PlayStateChanged(this, EventArgs.Empty);
                }
            }
        }

        private string _source;
        public string Source
        {
            get { return _source; }
        }

        // event handler
        private void _pEngine_MediaEnded(object sender, EventArgs e)
        {
            Trace.WriteLineIf(ExternalMusicLibrary.RegKeyDumpMsg, "[MusicWMPlayer.cs] MediaEnded event: ");
            if (MediaEnded != null)
            {
                // The engine event is raised again with this wrapper as sender, so subscribers
                // never see the MediaPlayer.
                MediaEnded(this, e);
            }
        }

        private void _pEngine_MediaFailed(object sender, ExceptionEventArgs e)
        {
            Trace.WriteLineIf(ExternalMusicLibrary.RegKeyDumpMsg, "[MusicWMPlayer.cs] MediaFailed event: ");
            if (MediaFailed != null)
            {
                // ExceptionEventArgs is passed through, so handlers can cast e to read the error.
                MediaFailed(this, e);
            }
        }

        private void _pEngine_ScriptCommand(object sender, EventArgs e)
        {
            // A script command embedded in the media is no failure of playback.
            Trace.WriteLineIf(ExternalMusicLibrary.RegKeyDumpMsg, "[MusicWMPlayer.cs] ScriptCommand event: ");
        }
    }
}
