/*
 * Holds a config's GlobalOptions section: the three GlobalLib settings, plus login, apiKey and
 * apiAddress.
 */
namespace FileListenerCrossLib.Objects
{
    public class GlobalOptions
    {
        public int delayFirstRead { get; set; }
        public bool suppressFiles { get; set; }
        public int suppressAfter { get; set; }
        public string login { get; set; }
        public string apiKey { get; set; }
        public string apiAddress { get; set; }
    }
}
