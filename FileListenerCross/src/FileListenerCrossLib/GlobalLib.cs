namespace FileListenerCrossLib
{
    /// <summary>
    /// Options shared by every listener, set from the config or by PUT api/options.
    /// </summary>
    public class GlobalLib
    {
        // Milliseconds a listener waits before it reads a new file.
        public static int delayFirstRead;
        // When true, a handled file is deleted suppressAfter milliseconds after it was handled.
        public static bool suppressFiles;
        public static int suppressAfter;
    }
}
