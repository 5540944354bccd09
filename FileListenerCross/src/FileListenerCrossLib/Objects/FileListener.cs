using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using APILib;

namespace FileListenerCrossLib.Objects
{
    /// <summary>
    /// Posts each new file of path to route on the API, as the form fields fileName and content
    /// (the file's bytes in Base64).
    /// </summary>
    public class FileListener : FolderListener
    {
        public string route { get; set; }

        protected override async Task<bool> HandleFile(string file)
        {
            Dictionary<String, String> form = new Dictionary<String, String>
            {
                { "fileName", Path.GetFileName(file) },
                { "content", Convert.ToBase64String(File.ReadAllBytes(file)) }
            };
            string answer = await APIVerbs.DoPostAsync(route, form);
            Console.WriteLine("Sent " + file + " - " + answer);
            return !answer.StartsWith("Post Exception");
        }
    }
}
