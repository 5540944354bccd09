/*
 * Loads a JSON configuration file at startup. It uses the file to set the global options, the API
 * address and credentials in APIInit, and the first file and download listeners in the
 * controller's static lists. Any exception, such as a missing file or malformed JSON, is caught
 * and only its message printed, and whatever was set before the failing step stays set.
 */
using FileListenerCrossLib;
using FileListenerCrossLib.Objects;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration.UserSecrets;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Net.Http;
using Microsoft.AspNetCore.Builder;
using APILib;
using FileListenerCross.Controllers;

namespace FileListenerCross.POC
{
    public static class POCLoader
    {
        public static void LoadConfig()
        {
            string[] args = Environment.GetCommandLineArgs();
            // GetCommandLineArgs puts the program path at index 0, so args[1] is the first user
            // argument; with none given, ./Config.json is read relative to the working directory.
            string path = args.Length < 2 ? "./Config.json" : args[1];
            Console.WriteLine("path " + path);

            try
            {
               

                string config = GetDataFromConfigFile(path);
                Console.WriteLine("Config received from garsator");
                LoadConfig lc = JsonConvert.DeserializeObject<LoadConfig>(config);
                // A null result, for example from an empty file, stops loading before any global
                // state changes.
                if (lc == null)
                {
                    Console.WriteLine("Config could not be loaded! File content used " + config);
                    return;
                }

                if(lc.GlobalOptions == null)
                {
                    Console.WriteLine("Config did not contain GlobalOptions! File content used " + config);
                    return;
                }

                GlobalLib.delayFirstRead = lc.GlobalOptions.delayFirstRead;
                GlobalLib.suppressAfter = lc.GlobalOptions.suppressAfter;
                GlobalLib.suppressFiles = lc.GlobalOptions.suppressFiles;
                APIInit.apiAddress = lc.GlobalOptions.apiAddress;
                APIInit.apiKey = lc.GlobalOptions.apiKey;
                APIInit.login = lc.GlobalOptions.login;
                // Entries are cleared without calling StopWatcher on them.
                Listeners.lf.Clear();
                Listeners.ldlc.Clear();

                // Listeners whose watcher fails to start are skipped.
                foreach (FileListener fl in lc.FileListenerList)
                {
                    if (fl.CreateWatcher())
                    {
                        Listeners.lf.Add(fl);
                    }
                }

                foreach (DownloadListenerClass dlc in lc.DownloadListenerClassList)
                {
                    if (dlc.CreateWatcher())
                    {
                        Listeners.ldlc.Add(dlc);
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }

        private static string GetDataFromConfigFile(string path)
        {
            // Disposing the StreamReader also disposes the file stream, so the file is closed when
            // the using block exits.
            using (StreamReader sr = new StreamReader(File.OpenRead(path)))
            {
                return sr.ReadToEnd();
            }
        }
    }
}
