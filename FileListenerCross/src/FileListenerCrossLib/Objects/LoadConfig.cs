using System.Collections.Generic;

namespace FileListenerCrossLib.Objects
{
    /// <summary>
    /// The shape of Config.json and of the config that the settings server sends.
    /// </summary>
    public class LoadConfig
    {
        public GlobalOptions GlobalOptions { get; set; }
        public List<FileListener> FileListenerList { get; set; } = new List<FileListener>();
        public List<DownloadListenerClass> DownloadListenerClassList { get; set; } = new List<DownloadListenerClass>();
    }
}
