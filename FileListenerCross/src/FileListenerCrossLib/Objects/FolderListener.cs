using System;
using System.IO;
using System.Threading.Tasks;

namespace FileListenerCrossLib.Objects
{
    /// <summary>
    /// What FileListener and DownloadListenerClass share: watching path for new files that match
    /// filter, and the GlobalLib delays and deletion around each file they handle.
    /// </summary>
    public abstract class FolderListener
    {
        public string _id { get; set; }
        public string path { get; set; }
        public string filter { get; set; }

        private FileSystemWatcher watcher;

        public bool CreateWatcher()
        {
            try
            {
                watcher = new FileSystemWatcher(path, filter ?? "*");
                watcher.Created += OnCreated;
                watcher.EnableRaisingEvents = true;
                return true;
            }
            catch (Exception e)
            {
                Console.WriteLine("Could not watch " + path + " - " + e.Message);
                return false;
            }
        }

        public void StopWatcher()
        {
            if (watcher != null)
            {
                watcher.Dispose();
                watcher = null;
            }
        }

        private async void OnCreated(object sender, FileSystemEventArgs e)
        {
            try
            {
                await Task.Delay(GlobalLib.delayFirstRead);
                if (await HandleFile(e.FullPath) && GlobalLib.suppressFiles)
                {
                    await Task.Delay(GlobalLib.suppressAfter);
                    File.Delete(e.FullPath);
                }
            }
            catch (Exception x)
            {
                Console.WriteLine("Error while handling " + e.FullPath + " - " + x.Message);
            }
        }

        /// <summary>
        /// True when the file was handled, so that it may be deleted.
        /// </summary>
        protected abstract Task<bool> HandleFile(string file);
    }
}
