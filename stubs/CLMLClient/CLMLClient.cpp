// Stand-in for the native CLML client (CLMLClient.dll) and the media-library service behind it,
// which cannot be had here. It keeps one media library in memory, built from the folders and files
// it is told about, with tags read through TagLib's C API, and answers the calls that
// ExternalMusicLibrary's CLMLCtrlNativeMethod makes. Strings cross as UTF-16 (LPWStr). Rows are
// handed out from storage that stays valid until the calling thread's next call.
// Build: g++ -std=c++17 -shared -fPIC -o libCLMLClient.so CLMLClient.cpp -ltag_c
#include <taglib/tag_c.h>

#include <algorithm>
#include <codecvt>
#include <cwctype>
#include <deque>
#include <filesystem>
#include <fstream>
#include <iterator>
#include <locale>
#include <map>
#include <mutex>
#include <set>
#include <string>
#include <vector>

namespace fs = std::filesystem;
typedef std::u16string ustr;

extern "C" {
typedef int (*MediaLibCallback)(void* entry);

struct RecordID { int id; const char16_t* mediaFullPath; };
struct MusicInfo {
    int id;
    const char16_t *album, *artist, *mediaFullPath, *title, *albumArtist, *byArtist, *genre;
};
struct AlbumRow { const char16_t *album, *mediaAlbumArtist; int albumID; const char16_t* mediaFullPath; };
struct TypeRow { int id; int libraryType; const char16_t *name, *mediaFullPath; };
struct WatchFolder { const char16_t* watchFolderPath; };
struct CallbackEntry {
    const char16_t *strEvent, *strSubEvent, *strType, *strFilePath;
    int nID;
    const char16_t *strIdList, *strTypeList;
    int nCommitted;
    int nContext;
};
}

namespace {

struct SongRec { int id; int db; ustr path, title, artist, album, genre; };
struct PlaylistRec { int id; int db; ustr path, name; std::vector<ustr> entries; };

std::recursive_mutex lockLib;
MediaLibCallback callback = nullptr;
bool initialized = false;
int currentDatabase = -1;
int nextID = 1, nextContext = 1;
std::vector<SongRec> songs;
std::vector<PlaylistRec> playlists;
std::vector<ustr> watchFolders;
std::map<int, std::vector<int>> contexts;
std::map<std::pair<ustr, ustr>, int> albumIDs;

thread_local std::deque<ustr> held; // strings of the rows handed out last

std::string U8(const ustr& s) { return std::wstring_convert<std::codecvt_utf8_utf16<char16_t>, char16_t>().to_bytes(s); }
ustr U16(const std::string& s) { return std::wstring_convert<std::codecvt_utf8_utf16<char16_t>, char16_t>().from_bytes(s); }
ustr Arg(const char16_t* s) { return s ? ustr(s) : ustr(); }

const char16_t* Hold(const ustr& s) { held.push_back(s); return held.back().c_str(); }

template <class Row> int Give(std::vector<Row> made, void** out) {
    thread_local std::vector<Row> last;
    last = std::move(made);
    *out = last.data();
    return (int)last.size();
}

ustr Upper(ustr s) {
    for (char16_t& c : s) c = (char16_t)std::towupper(c);
    return s;
}

bool SameText(const ustr& a, const ustr& b) { return Upper(a) == Upper(b); }

ustr TrimSeparator(ustr s) {
    while (s.size() > 1 && (s.back() == u'/' || s.back() == u'\\')) s.pop_back();
    return s;
}

ustr Folder(const ustr& path) {
    size_t at = path.find_last_of(u"/\\");
    return at == ustr::npos ? ustr() : path.substr(0, at);
}

bool Inside(const ustr& path, const ustr& folder) {
    ustr f = Upper(TrimSeparator(folder)), p = Upper(path);
    return p.size() > f.size() && p.compare(0, f.size(), f) == 0 && (p[f.size()] == u'/' || p[f.size()] == u'\\');
}

bool IsMusic(const fs::path& p) {
    static const std::set<std::string> ext = {".MP3", ".WMA", ".WAV", ".MID", ".MIDI", ".M4A", ".AAC", ".M4P", ".OGG", ".FLAC"};
    std::string e = p.extension().string();
    std::transform(e.begin(), e.end(), e.begin(), ::toupper);
    return ext.count(e) > 0;
}

bool IsM3u(const fs::path& p) {
    std::string e = p.extension().string();
    std::transform(e.begin(), e.end(), e.begin(), ::tolower);
    return e == ".m3u";
}

SongRec* FindSong(const ustr& path) {
    for (SongRec& s : songs)
        if (SameText(s.path, path)) return &s;
    return nullptr;
}

// The path of the library's song when it is one (paths come upper-cased), else the path itself.
ustr RealPath(const ustr& path) {
    SongRec* s = FindSong(path);
    return s ? s->path : path;
}

int AlbumID(const SongRec& s) {
    auto key = std::make_pair(s.album, s.artist);
    auto found = albumIDs.find(key);
    if (found != albumIDs.end()) return found->second;
    int id = (int)albumIDs.size() + 1;
    albumIDs[key] = id;
    return id;
}

// Adds a music file with its tags, or reads the tags again when the file is known. Returns its id.
int AddSong(const fs::path& file, int db) {
    ustr path = U16(file.string());
    SongRec rec{0, db, path, U16(file.stem().string()), ustr(), ustr(), ustr()};
    if (TagLib_File* f = taglib_file_new(file.c_str())) {
        TagLib_Tag* tag = taglib_file_is_valid(f) ? taglib_file_tag(f) : nullptr;
        if (tag) {
            auto read = [](char* value, ustr& into) { if (value && *value) into = U16(value); };
            read(taglib_tag_title(tag), rec.title);
            read(taglib_tag_artist(tag), rec.artist);
            read(taglib_tag_album(tag), rec.album);
            read(taglib_tag_genre(tag), rec.genre);
            taglib_tag_free_strings();
        }
        taglib_file_free(f);
    }
    if (SongRec* known = FindSong(path)) {
        rec.id = known->id;
        *known = rec;
    } else {
        rec.id = nextID++;
        songs.push_back(rec);
    }
    AlbumID(rec);
    return rec.id;
}

void AddPlaylist(const fs::path& file, int db) {
    PlaylistRec rec{0, db, U16(file.string()), U16(file.stem().string()), {}};
    std::ifstream in(file);
    std::string line;
    while (std::getline(in, line)) {
        if (!line.empty() && line.back() == '\r') line.pop_back();
        if (line.empty() || line[0] == '#') continue;
        fs::path entry(line);
        rec.entries.push_back(U16((entry.is_absolute() ? entry : file.parent_path() / entry).lexically_normal().string()));
    }
    for (PlaylistRec& known : playlists)
        if (SameText(known.path, rec.path)) { rec.id = known.id; known = rec; return; }
    rec.id = nextID++;
    playlists.push_back(rec);
}

struct Change { ustr event, subEvent, folder; int db; std::vector<int> ids; };

// Tells the client about one change; called with the library unlocked.
void Notify(const Change& c) {
    MediaLibCallback cb;
    int context;
    {
        std::lock_guard<std::recursive_mutex> guard(lockLib);
        cb = callback;
        context = nextContext++;
        contexts[context] = c.ids;
    }
    if (!cb) return;
    ustr ids, types;
    for (size_t i = 0; i < c.ids.size(); i++) {
        ids += (i ? u"," : u"") + U16(std::to_string(c.ids[i]));
        types += (i ? u"," : u"") + ustr(u"Music");
    }
    CallbackEntry entry{c.event.c_str(), c.subEvent.c_str(), u"Music", c.folder.c_str(), c.db,
                        ids.c_str(), types.c_str(), (int)c.ids.size(), context};
    cb(&entry);
}

Change Scan(const ustr& event, const ustr& folder, bool recursive, int db) {
    Change change{event, u"Added", folder, db, {}};
    std::lock_guard<std::recursive_mutex> guard(lockLib);
    std::error_code ec;
    fs::path root(U8(folder));
    std::vector<fs::path> files;
    if (recursive) {
        for (fs::recursive_directory_iterator it(root, ec), end; !ec && it != end; it.increment(ec))
            if (it->is_regular_file()) files.push_back(it->path());
    } else {
        for (fs::directory_iterator it(root, ec), end; !ec && it != end; it.increment(ec))
            if (it->is_regular_file()) files.push_back(it->path());
    }
    std::sort(files.begin(), files.end());
    for (const fs::path& file : files) {
        if (IsMusic(file)) change.ids.push_back(AddSong(file, db));
        else if (IsM3u(file)) AddPlaylist(file, db);
    }
    return change;
}

bool OfAlbum(const SongRec& s, const ustr& album) { return s.album == album; }

std::vector<const SongRec*> SortedSongs(bool (*keep)(const SongRec&, const ustr&), const ustr& key, bool byFileName) {
    std::vector<const SongRec*> found;
    for (const SongRec& s : songs)
        if (keep(s, key)) found.push_back(&s);
    std::stable_sort(found.begin(), found.end(), [byFileName](const SongRec* a, const SongRec* b) {
        ustr ka = byFileName ? a->path.substr(a->path.find_last_of(u"/\\") + 1) : a->title;
        ustr kb = byFileName ? b->path.substr(b->path.find_last_of(u"/\\") + 1) : b->title;
        return Upper(ka) < Upper(kb);
    });
    return found;
}

std::vector<ustr> Strings(const char16_t** list, int count) {
    std::vector<ustr> out;
    for (int i = 0; i < count; i++) out.push_back(Arg(list[i]));
    return out;
}

RecordID RecordRow(const SongRec& s) { return RecordID{s.id, Hold(s.path)}; }

// The Folder.jpg beside a song, or beside the first song of an album.
fs::path AlbumArt(const ustr& identifier, bool isAlbum) {
    ustr song;
    if (isAlbum) {
        auto found = SortedSongs(OfAlbum, identifier, false);
        if (found.empty()) return fs::path();
        song = found[0]->path;
    } else {
        song = RealPath(identifier);
    }
    fs::path art = fs::path(U8(Folder(song))) / "Folder.jpg";
    std::error_code ec;
    return fs::is_regular_file(art, ec) ? art : fs::path();
}

} // namespace

extern "C" {

int CLML_Initialize(MediaLibCallback cb) {
    std::lock_guard<std::recursive_mutex> guard(lockLib);
    taglib_set_strings_unicode(1);
    callback = cb;
    initialized = true;
    return 1;
}

void CLML_UnInitialize() {
    std::lock_guard<std::recursive_mutex> guard(lockLib);
    callback = nullptr;
    initialized = false;
}

int CLML_ConnectToCLMLSvc() {
    std::lock_guard<std::recursive_mutex> guard(lockLib);
    return initialized ? 1 : 0;
}

void CLML_SetDatabaseID(int id) {
    std::lock_guard<std::recursive_mutex> guard(lockLib);
    currentDatabase = id;
}

int CLML_ScanFolder(const char16_t* folder, int recursive, int priority, int db) {
    (void)priority;
    Notify(Scan(u"ScanFolder", Arg(folder), recursive != 0, db));
    return 1;
}

int CLML_MonitorFolder(const char16_t* folder, int db, int recursive) {
    ustr path = Arg(folder);
    {
        std::lock_guard<std::recursive_mutex> guard(lockLib);
        bool known = false;
        for (const ustr& w : watchFolders) known = known || SameText(w, path);
        if (!known) watchFolders.push_back(path);
    }
    Notify(Scan(u"MonitorFolder", path, recursive != 0, db));
    return 1;
}

int CLML_DiscardFolder(const char16_t* folder) {
    ustr path = Arg(folder);
    Change change{u"DiscardFolder", u"Removed", path, currentDatabase, {}};
    bool known;
    {
        std::lock_guard<std::recursive_mutex> guard(lockLib);
        auto w = std::remove_if(watchFolders.begin(), watchFolders.end(), [&](const ustr& f) { return SameText(f, path); });
        known = w != watchFolders.end();
        watchFolders.erase(w, watchFolders.end());
        for (const SongRec& s : songs)
            if (Inside(s.path, path)) change.ids.push_back(s.id);
        songs.erase(std::remove_if(songs.begin(), songs.end(), [&](const SongRec& s) { return Inside(s.path, path); }), songs.end());
        playlists.erase(std::remove_if(playlists.begin(), playlists.end(), [&](const PlaylistRec& p) { return Inside(p.path, path); }), playlists.end());
    }
    Notify(change);
    return known ? 1 : 0;
}

int CLML_SetInterestItems(const char16_t** paths, int count, int db, int mini, int small, int medium, int large) {
    (void)mini; (void)small; (void)medium; (void)large;
    Change change{u"SetInterestItems", u"Added", ustr(), db, {}};
    {
        std::lock_guard<std::recursive_mutex> guard(lockLib);
        for (const ustr& p : Strings(paths, count)) {
            fs::path file(U8(p));
            std::error_code ec;
            if (fs::is_regular_file(file, ec) && IsMusic(file)) change.ids.push_back(AddSong(file, db));
        }
    }
    if (!change.ids.empty()) Notify(change);
    return 1;
}

int CLML_GetWatchingList(void** rows) {
    std::lock_guard<std::recursive_mutex> guard(lockLib);
    held.clear();
    std::vector<WatchFolder> made;
    for (const ustr& w : watchFolders) made.push_back(WatchFolder{Hold(w)});
    return Give(made, rows);
}

int CLML_GetPathListByContext(int context, int index, void** rows) {
    std::lock_guard<std::recursive_mutex> guard(lockLib);
    held.clear();
    std::vector<RecordID> made;
    std::vector<int> ids = contexts.count(context) ? contexts[context] : std::vector<int>();
    for (int i = 0; i < (int)ids.size(); i++) {
        if (index >= 0 && i != index) continue;
        for (const SongRec& s : songs)
            if (s.id == ids[i]) made.push_back(RecordRow(s));
    }
    return Give(made, rows);
}

int CLML_GetSongListByQueryCmd(const char16_t* cmd, const char16_t* param1, const char16_t* param2,
                               const char16_t* param3, int pathCare, void** rows) {
    (void)param2; (void)param3; (void)pathCare;
    std::lock_guard<std::recursive_mutex> guard(lockLib);
    held.clear();
    ustr command = Arg(cmd), key = Arg(param1);
    std::vector<const SongRec*> found;
    if (command == u"MusicSpecificAlbumSortByName")
        found = SortedSongs(OfAlbum, key, false);
    else if (command == u"MusicSpecificArtistSortByName")
        found = SortedSongs([](const SongRec& s, const ustr& k) { return s.artist == k; }, key, false);
    else if (command == u"MusicSpecificGenreSortByName")
        found = SortedSongs([](const SongRec& s, const ustr& k) { return s.genre == k; }, key, false);
    else if (command == u"MusicSpecificFolderSortByName")
        found = SortedSongs([](const SongRec& s, const ustr& k) { return SameText(Folder(s.path), TrimSeparator(k)); }, key, true);
    else
        return -1;
    std::vector<RecordID> made;
    for (const SongRec* s : found) made.push_back(RecordRow(*s));
    return Give(made, rows);
}

// Both watching types give the library's songs: this stand-in keeps a single library.
int CLML_GetSongListByPathList(const char16_t** paths, int count, int db, int watchingType, void** rows) {
    (void)watchingType;
    std::lock_guard<std::recursive_mutex> guard(lockLib);
    held.clear();
    std::vector<RecordID> made;
    for (const ustr& p : Strings(paths, count)) {
        SongRec* s = FindSong(p);
        if (s && s->db == db) made.push_back(RecordID{s->id, Hold(Upper(s->path))});
    }
    return Give(made, rows);
}

int CLML_GetRecordListByIDlist(const int* ids, int count, int db, void** rows) {
    std::lock_guard<std::recursive_mutex> guard(lockLib);
    held.clear();
    std::set<int> wanted(ids, ids + count);
    std::vector<MusicInfo> made;
    for (const SongRec& s : songs) {
        if (!wanted.count(s.id) || (db != -99 && s.db != db)) continue;
        made.push_back(MusicInfo{s.id, Hold(s.album), Hold(s.artist), Hold(s.path), Hold(s.title),
                                 Hold(s.artist), Hold(s.artist), Hold(s.genre)});
    }
    return Give(made, rows);
}

// The album artist is the artist: TagLib's C API reads no album-artist tag.
int CLML_GetAlbumListByQueryCmd(const char16_t* cmd, const char16_t* param1, const char16_t* param2,
                                const char16_t* param3, int db, void** rows) {
    (void)param3; (void)db;
    std::lock_guard<std::recursive_mutex> guard(lockLib);
    held.clear();
    ustr command = Arg(cmd), key = Arg(param1);
    if (key.size() >= 2 && key.front() == u'"' && key.back() == u'"') key = key.substr(1, key.size() - 2);
    std::vector<AlbumRow> made;
    if (command == u"MusicFullPathByAlbumAndAlbumArtist") {
        ustr artist = Arg(param2);
        for (const SongRec* s : SortedSongs(OfAlbum, key, false))
            if (s->artist == artist) made.push_back(AlbumRow{Hold(s->album), Hold(s->artist), AlbumID(*s), Hold(s->path)});
        return Give(made, rows);
    }
    bool byArtist = command == u"MusicAlbumByArtistList";
    if (!byArtist && command != u"MusicAlbumByGenreList") return -1;
    std::map<ustr, const SongRec*> albums; // by album name, the first song of each
    for (const SongRec* s : SortedSongs([](const SongRec&, const ustr&) { return true; }, key, false))
        if ((byArtist ? s->artist : s->genre) == key && !albums.count(s->album + u'\n' + s->artist))
            albums[s->album + u'\n' + s->artist] = s;
    for (const auto& a : albums)
        made.push_back(AlbumRow{Hold(a.second->album), Hold(a.second->artist), AlbumID(*a.second), Hold(a.second->path)});
    return Give(made, rows);
}

int CLML_GetTypeListByQueryCmd(const char16_t* cmd, int start, int count, unsigned int id, int db,
                               const char16_t* param1, const char16_t* param2, const char16_t* param3, void** rows) {
    (void)db; (void)param2; (void)param3;
    std::lock_guard<std::recursive_mutex> guard(lockLib);
    held.clear();
    if (Arg(cmd) != u"MusicSpecificTypeSortByPlaylist") return -1;
    ustr path = Arg(param1);
    std::vector<TypeRow> made;
    for (const PlaylistRec& p : playlists)
        if ((id != 0 && p.id == (int)id) || (!path.empty() && SameText(p.path, path)))
            made.push_back(TypeRow{p.id, p.db, Hold(p.name), Hold(p.path)});
    if (start > 0) made.erase(made.begin(), made.begin() + std::min<size_t>(start, made.size()));
    if (count >= 0 && (size_t)count < made.size()) made.resize(count);
    return Give(made, rows);
}

int CLML_GetCountByQueryCmd(const char16_t* cmd, int start, int count, const char16_t* param1, const char16_t* param2) {
    (void)start; (void)count; (void)param2;
    std::lock_guard<std::recursive_mutex> guard(lockLib);
    if (Arg(cmd) != u"MusicSpecificPlaylist") return -1;
    for (const PlaylistRec& p : playlists)
        if (p.name == Arg(param1)) return (int)p.entries.size();
    return 0;
}

int CLML_GetiTunesMusicListInPlaylist(const char16_t* name, int start, int count, void** rows) {
    std::lock_guard<std::recursive_mutex> guard(lockLib);
    held.clear();
    for (const PlaylistRec& p : playlists) {
        if (p.name != Arg(name)) continue;
        std::vector<RecordID> made;
        for (int i = std::max(start, 0); i < (int)p.entries.size() && (count < 0 || i < start + count); i++) {
            SongRec* s = FindSong(p.entries[i]);
            made.push_back(RecordID{s ? s->id : 0, Hold(p.entries[i])});
        }
        return Give(made, rows);
    }
    return -1;
}

int CLML_HasAlbumArt(const char16_t* path) {
    std::lock_guard<std::recursive_mutex> guard(lockLib);
    return AlbumArt(Arg(path), false).empty() ? 0 : 1;
}

int CLML_GetThumbnailByFilePath(const char16_t* identifier, int thumbType, int isAlbum, void** bytes) {
    (void)thumbType;
    std::lock_guard<std::recursive_mutex> guard(lockLib);
    fs::path art = AlbumArt(Arg(identifier), isAlbum != 0);
    if (art.empty()) return -1;
    std::ifstream in(art, std::ios::binary);
    std::vector<unsigned char> data((std::istreambuf_iterator<char>(in)), std::istreambuf_iterator<char>());
    return Give(data, bytes);
}

} // extern "C"
