namespace ExternalMusicLibrary
{
    public static class ExternalMusicLibrary
    {
        // Turns on the library's trace messages; the caller sets it.
        public static bool RegKeyDumpMsg = false;
    }
}
