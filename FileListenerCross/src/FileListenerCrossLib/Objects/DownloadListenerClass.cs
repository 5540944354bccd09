using System.IO;
using System.Threading.Tasks;

namespace FileListenerCrossLib.Objects
{
    /// <summary>
    /// Copies each new file of path into destination under the same name.
    /// </summary>
    public class DownloadListenerClass : FolderListener
    {
        public string destination { get; set; }

        protected override Task<bool> HandleFile(string file)
        {
            File.Copy(file, Path.Combine(destination, Path.GetFileName(file)), true);
            return Task.FromResult(true);
        }
    }
}
