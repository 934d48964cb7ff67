/*
 * Drives a native media engine in _CsQTPlayer.dll through P/Invoke and exposes it as an
 * IMusicPlayer. The constructor points the DLL search path at a System folder, Initialize creates
 * the native engine and registers a managed callback, and the transport methods forward to native
 * calls on the stored handle. Native state and error reports arrive through QTCallbackFunc, which
 * updates PlayState. PlayState and the callback raise the public events by posting them to the
 * dispatcher captured in Initialize. Initialize must run before any other call, and Uninitialize
 * releases the engine.
 */
using System;
using System.Diagnostics;
using System.Windows.Threading;
using System.Runtime.InteropServices;
using System.IO;
using System.Reflection;

namespace ExternalMusicLibrary.MusicPlayer
{
    class MusicQTPlayer : IMusicPlayer
    {
        // QTCallback delegate and QTCallbackObj object    
        private delegate bool QTCallbackDelegate(QTCallbackObj cbEntry);
        /// <summary>
        /// Sequential layout mirrors the native callback record, which is five wide-string pointers
        /// followed by one double; the field order must match the native side.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct QTCallbackObj
        {
            [MarshalAs(UnmanagedType.LPWStr)]
            public string strEvent;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string strSubEvent;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string str3;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string str4;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string str5;
            [MarshalAs(UnmanagedType.R8)]
            public Double db1;
        };
        
        // Native Methods                    
        [DllImport("_CsQTPlayer.dll")]
        static private extern IntPtr MusicQTPlayer_Create();
        [DllImport("_CsQTPlayer.dll")]
        static private extern IntPtr MusicQTPlayer_Delete(IntPtr pQTPlayer);

        [DllImport("_CsQTPlayer.dll")]
        static private extern Boolean MusicQTPlayer_Initialize(IntPtr pQTPlayer);
        [DllImport("_CsQTPlayer.dll")]
        static private extern Boolean MusicQTPlayer_Uninitialize(IntPtr pQTPlayer);
        [DllImport("_CsQTPlayer.dll")]
        static private extern Boolean MusicQTPlayer_SetCallback(IntPtr pQTPlayer, QTCallbackDelegate cbQTCallback);
        [DllImport("_CsQTPlayer.dll")]
        static private extern Boolean MusicQTPlayer_Openfile(IntPtr pQTPlayer, [MarshalAs(UnmanagedType.LPWStr)] string strFilename);
        [DllImport("_CsQTPlayer.dll")]
        static private extern Boolean MusicQTPlayer_Play(IntPtr pQTPlayer);
        [DllImport("_CsQTPlayer.dll")]
        static private extern Boolean MusicQTPlayer_Pause(IntPtr pQTPlayer);
        [DllImport("_CsQTPlayer.dll")]
        static private extern Boolean MusicQTPlayer_Stop(IntPtr pQTPlayer);
        [DllImport("_CsQTPlayer.dll")]
        [return: MarshalAs(UnmanagedType.R8)]
        static private extern Double MusicQTPlayer_GetCurrentPos(IntPtr pQTPlayer);
        [DllImport("_CsQTPlayer.dll")]
        static private extern Boolean MusicQTPlayer_SetCurrentPos(IntPtr pQTPlayer, [MarshalAs(UnmanagedType.R8)] Double fSec);
        [DllImport("_CsQTPlayer.dll")]
        static private extern int MusicQTPlayer_CheckSoundMediaCanPlay(IntPtr pQTPlayer, [MarshalAs(UnmanagedType.LPWStr)] string strFilename);
        
        /// <summary>
        /// Changes the DLL search path for the process, so the later P/Invoke calls can find
        /// _CsQTPlayer.dll outside the application folder.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        static private extern bool SetDllDirectory(string lpPathName);
        
        // event
        public event EventHandler MediaEnded;
        public event EventHandler MediaFailed;
        public event EventHandler PlayStateChanged;
        
        // members
        private IntPtr _pEngine = IntPtr.Zero;
        /// <summary>
        /// Keeps the delegate handed to native code reachable; without this reference the garbage
        /// collector could reclaim it while the engine still calls it.
        /// </summary>
        private QTCallbackDelegate _QTCallback;
        private string _source;

        public MusicQTPlayer()
        {
            Trace.WriteLineIf(ExternalMusicLibrary.RegKeyDumpMsg, "[MusicQTPlayer.cs] MusicQTPlayer constructor");
            // Specify native player dll path
            Uri dllpath = new Uri(Assembly.GetExecutingAssembly().GetName().CodeBase);
            string strCodePath = System.IO.Path.GetDirectoryName(dllpath.LocalPath);
            // Resolves to the System folder two levels above the directory of this assembly;
            // Path.Combine leaves the ..\.. segments as they are.
            string strMusicPlayerPath = Path.Combine(strCodePath, @"..\..\System");
            // Set dll path
            SetDllDirectory(strMusicPlayerPath);
            Trace.WriteLineIf(ExternalMusicLibrary.RegKeyDumpMsg, "[MusicQTPlayer.cs] Set Dll Folder Path = " + strCodePath);
        }

        public Boolean Initialize()
        {
            Trace.WriteLineIf(ExternalMusicLibrary.RegKeyDumpMsg, "[MusicQTPlayer.cs] Initialize");
            bool bRet = false;

            _pEngine = MusicQTPlayer_Create();
            // Events are later posted to this dispatcher, so they are delivered on the thread that
            // called Initialize.
            _eventDispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;

            if (MusicQTPlayer_Initialize(_pEngine))
            {
                _QTCallback = QTCallbackFunc;
                if (MusicQTPlayer_SetCallback(_pEngine, _QTCallback))
                {
                    bRet = true;
                }
                else
                {
                    // set the unused delegate to null to release it for GC
                    MusicQTPlayer_SetCallback(_pEngine, null);
                }
            }
            // Any failure deletes the engine and zeroes the handle, so the other methods treat the
            // player as uninitialized and return false.
            if (!bRet)
            {
                MusicQTPlayer_Delete(_pEngine);
                _pEngine = IntPtr.Zero;
            }
            return bRet;
        }

        public Boolean Uninitialize()
        {
            Trace.WriteLineIf(ExternalMusicLibrary.RegKeyDumpMsg, "[MusicQTPlayer.cs] UnInitialize");
            if (_pEngine != IntPtr.Zero)
            {
                // The callback is cleared before the engine is deleted so native code does not
                // call back into a released delegate. Returns false if there was no engine.
                MusicQTPlayer_SetCallback(_pEngine, null);
                MusicQTPlayer_Delete(_pEngine);
                _pEngine = IntPtr.Zero;
                return true;
            }
            return false;
        }

        private MusicState _playState = MusicState.Stop;
        public MusicState PlayState
        {
            get
            {
                return _playState;
            }
            set
            {
                Trace.WriteLineIf(ExternalMusicLibrary.RegKeyDumpMsg, "[MusicQTPlayer.cs] Set_PlayState to " + value.ToString());
                // Events fire only on an actual change, and they are posted asynchronously to the
                // captured dispatcher, so handlers run later on that thread rather than inside the
                // callback.
                if (_playState != value)
                {
                    _playState = value;
                    if (PlayStateChanged != null)
                        _eventDispatcher.BeginInvoke(PlayStateChanged, this, EventArgs.Empty);
                    // A change to Stop that does not come from Stop() is reported as MediaEnded.
                    // _doingStop hides stops that are reported while MusicQTPlayer_Stop is still
                    // running.
                    if (_playState == MusicState.Stop && !_doingStop)
                    {
                        //check if the media is ended or not
                        if (MediaEnded != null)
                            _eventDispatcher.BeginInvoke(MediaEnded, this, EventArgs.Empty);
                    }
                }
            }
        }
        
        public TimeSpan Position
        {
            get
            {
                Trace.WriteLineIf(ExternalMusicLibrary.RegKeyDumpMsg, "[MusicQTPlayer.cs] Get_Position");
                // The engine reports seconds as a double: 2.5 becomes 25,000,000 ticks, and zero
                // or negative values give TimeSpan.Zero.
                Double fPos = MusicQTPlayer_GetCurrentPos(_pEngine);
                if (fPos > 0)
                    return new TimeSpan((Int64)(fPos * TimeSpan.TicksPerSecond));
                else
                    return TimeSpan.Zero;
            }
            set
            {
                Trace.WriteLineIf(ExternalMusicLibrary.RegKeyDumpMsg, "[MusicQTPlayer.cs] Set_Position");
                // Converted back to seconds, so 1 minute 30 seconds is sent as 90.0.
                Double fPos = value.Ticks / (Double)TimeSpan.TicksPerSecond;
                MusicQTPlayer_SetCurrentPos(_pEngine, fPos);
            }
        }

        public string Source
        {
            get { return _source; }
        }
        
        public Boolean Open(string source)
        {
            Trace.WriteLineIf(ExternalMusicLibrary.RegKeyDumpMsg, "[MusicQTPlayer.cs] Open");
            Boolean bRet = false;
            // Cleared first so a failed open leaves Source null; the file must exist on disk
            // before the engine is asked to open it.
            _source = null;
            if (_pEngine != IntPtr.Zero && !string.IsNullOrEmpty(source) && File.Exists(source))
            {
                bRet = MusicQTPlayer_Openfile(_pEngine, source);
                if (bRet)
                {
                    Trace.WriteLineIf(ExternalMusicLibrary.RegKeyDumpMsg, "[MusicQTPlayer.cs] Open: " + source);
                    _source = source;
                }
            }
            return bRet;
        }

        public Boolean Pause()
        {
            Trace.WriteLineIf(ExternalMusicLibrary.RegKeyDumpMsg, "[MusicQTPlayer.cs] Pause");
            // Every transport method checks the handle, because Initialize may have failed or
            // Uninitialize may have run.
            if (_pEngine != IntPtr.Zero)
            {
                return MusicQTPlayer_Pause(_pEngine);
            }
            return false;
        }

        public Boolean Play()
        {
            Trace.WriteLineIf(ExternalMusicLibrary.RegKeyDumpMsg, "[MusicQTPlayer.cs] Play");
            if (_pEngine != IntPtr.Zero)
            {
                return MusicQTPlayer_Play(_pEngine);
            }
            return false;
        }

        /// <summary>
        /// Set only while the native stop call runs; the PlayState setter reads it to tell a
        /// requested stop apart from playback reaching the end.
        /// </summary>
        private Boolean _doingStop = false;
        public Boolean Stop()
        {
            Trace.WriteLineIf(ExternalMusicLibrary.RegKeyDumpMsg, "[MusicQTPlayer.cs] Stop");
            if (_pEngine != IntPtr.Zero)
            {
                _doingStop = true;
                Boolean bRet = MusicQTPlayer_Stop(_pEngine);
                _doingStop = false;
                return bRet;
            }
            return false;
        }

        public Boolean PlayPause()
        {
            Trace.WriteLineIf(ExternalMusicLibrary.RegKeyDumpMsg, "[MusicQTPlayer.cs] PlayPause");
            // Pauses only while playing; from Pause or Stop it calls Play.
            if (PlayState == MusicState.Play)
                return Pause();
            return Play();
        }
       //event

        Dispatcher _eventDispatcher;

        /// <summary>
        /// Called by the native engine with an event name and a sub-event. MediaState sub-events
        /// map to PlayState, MediaError raises MediaFailed, and any other event or sub-event is
        /// ignored. Always returns true to the native caller.
        /// </summary>
        private Boolean QTCallbackFunc(QTCallbackObj cbEntry)
        {
            switch (cbEntry.strEvent)
            {
                case "MediaProtected":
                    break;
                case "MediaState":
                    switch (cbEntry.strSubEvent)
                    {
                        case "STATE_UNDEFINED":
                            break;
                        case "STATE_STOPPED":
                        // Both stop codes map to Stop, which may raise MediaEnded through the
                        // PlayState setter.
                        case "STATE_STOPPED_QT":
                            PlayState = MusicState.Stop;
                            break;
                        case "STATE_PAUSED":
                            PlayState = MusicState.Pause;
                            break;
                        case "STATE_PLAYING":
                            PlayState = MusicState.Play;
                            break;
                    }
                    
                    break;
                case "MediaError":
                    if (MediaFailed != null)
                        _eventDispatcher.BeginInvoke(MediaFailed, this, EventArgs.Empty);
                    break;
            }
            return true;
        }
    }
}
