/*
 * Reads a WPL playlist XML file into WPL, WPLBody and Media objects, turns relative media paths
 * into absolute ones against the playlist's folder, and returns the paths after MusicUtility
 * filtering. The WPLFile constructor does all parsing and path resolution. GetContentPathList only
 * reads the stored result, so a missing or unreadable file gives an empty list instead of an
 * error.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace ExternalMusicLibrary
{
    [System.Serializable]
    public class WPLBody
    {
        public WPLBody()
        {
            MediaItems = new List<Media>();
        }

        /// <summary>
        /// Maps to a seq element whose media children each become one Media; the constructor's
        /// empty list stays if seq is absent.
        /// </summary>
        [XmlArray("seq")]
        [XmlArrayItem("media")]
        public List<Media> MediaItems { get; set; }
    }

    [System.Serializable]
    public class Media
    {
        [XmlAttribute("src")]
        public string MediaFullPath { get; set; }
    }

    public class WPLFile
    {
        /// <summary>
        /// File Name
        /// </summary>
        private string _wplFilePath = null;
        private WPL _wpl = null;
        
        public WPLFile(string filePath)
        {
            Trace.WriteLineIf(ExternalMusicLibrary.RegKeyDumpMsg, string.Format("[WPLFile.cs] Parse WPL file: {0}", filePath));
            _wplFilePath = filePath;
            // Starts as null so any failure below leaves GetContentPathList returning an empty
            // list.
            _wpl = null;
            if (!string.IsNullOrEmpty(_wplFilePath)  && File.Exists(_wplFilePath))
            {
                try
                {
                    // CreateObjectFromFile catches its own errors and returns null; the catch here
                    // covers CheckRelativePath, after which _wpl stays set with only some paths
                    // resolved.
                    _wpl = CreateObjectFromFile<WPL>(_wplFilePath);
                    // check the path is relative,then update it. not one but many
                    CheckRelativePath();
                }
                catch (System.Exception ex)
                {
                    Trace.WriteLineIf(ExternalMusicLibrary.RegKeyDumpMsg, string.Format("[WPLFile.cs] Parse WPL file: {0} exception: \n\t{1}", filePath, ex.Message));
                }
            }
        }

        public List<string> GetContentPathList()
        {
            List<string> fileList = new List<string>();
            if (_wpl != null && _wpl.Body != null && _wpl.Body.MediaItems != null)
            {
                for (int i = 0; i < _wpl.Body.MediaItems.Count; i++)
                {
                    // An item without a src attribute adds a null entry.
                    fileList.Add(_wpl.Body.MediaItems[i].MediaFullPath);
                }
            }
            // Filter unsupported file
            return MusicUtility.FilterUnSupportedFiles(fileList);
        }

        private static T CreateObjectFromFile<T>(string filePath)
        {
            T returnObject = default(T);
            try
            {
                // The true argument lets a byte order mark choose the encoding.
                using (System.IO.StreamReader reader = new StreamReader(filePath, true))
                {
                    string xmlSource = reader.ReadToEnd();
                    // An empty file skips deserialization and returns default(T), which is null
                    // for WPL.
                    if (!string.IsNullOrEmpty(xmlSource))
                    {
                        XmlSerializer ser = new XmlSerializer(typeof(T));
                        using (StringReader strReader = new StringReader(xmlSource))
                        using (XmlReader xmlReader = XmlReader.Create(strReader, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null }))
                        {
                            returnObject = (T)ser.Deserialize(xmlReader);
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                Trace.WriteLineIf(ExternalMusicLibrary.RegKeyDumpMsg, ex.Message);
            }
            return returnObject;
        }

        /// <summary>
        /// Make relative to absolute
        /// </summary>
        private void CheckRelativePath()
        {
            if (_wpl == null || _wpl.Body == null || _wpl.Body.MediaItems == null)
            {
                return;
            }
            // WPL directory
            string baseDir = System.IO.Path.GetDirectoryName(_wplFilePath);
            // GetDirectoryName gives null for a root path, so the root is used instead.
            if (string.IsNullOrEmpty(baseDir))
            {
                // 网上邻居等情况下，千万不能使用空串，不然需要访问当前目录
                baseDir = System.IO.Path.GetPathRoot(_wplFilePath);
            }
            for (int i = 0; i < _wpl.Body.MediaItems.Count; i++)
            {
                // Rooted paths, HTTP URLs and entries with the TRA. or WMPCD prefixes are left as
                // they are. For example, with a playlist at C:\lists\a.wpl, music\b.mp3 becomes
                // C:\lists\music\b.mp3.
                string fileName = _wpl.Body.MediaItems[i].MediaFullPath;
                // Make sure they are not absolute path(xx:/ , http://x , \\\\x) , start with \ is luck
                if (!System.IO.Path.IsPathRooted(fileName) && !fileName.StartsWith(@"HTTP:", System.StringComparison.OrdinalIgnoreCase) && !fileName.StartsWith(@"TRA.", System.StringComparison.OrdinalIgnoreCase) && !fileName.StartsWith(@"WMPCD", System.StringComparison.OrdinalIgnoreCase))
                {
                    string fullPath = System.IO.Path.Combine(baseDir, fileName);
                    // GetFullPath folds dot segments, so ..\b.mp3 beside D:\lists\a.wpl becomes
                    // D:\b.mp3.
                    _wpl.Body.MediaItems[i].MediaFullPath = System.IO.Path.GetFullPath(fullPath);
                }
            }
        }
    }
}
