/*
 * Exposes an HTTP API under "api/" that creates, patches and deletes file listeners and download
 * listeners, and sets the global options and API credentials. The listeners live in two static
 * lists, lf and ldlc. These lists outlive each per-request controller instance, and POCLoader also
 * fills them at startup. Create and patch call CreateWatcher on a listener. Patch and delete first
 * find the listener by _id and call StopWatcher before changing or removing it. Setting auths
 * starts a background poll that fetches a full configuration and replaces every listener in both
 * lists.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using FileListenerCrossLib;
using FileListenerCrossLib.Objects;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;

namespace FileListenerCross.Controllers
{
    [Route("api/")]
    [ApiController]
    public class Listeners : ControllerBase
    {
        /// <summary>
        /// Shared by all requests and by POCLoader; lookups scan the list for a matching _id.
        /// </summary>
        internal static List<FileListener> lf = new List<FileListener>();
        internal static List<DownloadListenerClass> ldlc = new List<DownloadListenerClass>();

        /// <summary>
        /// Overwrites the three global options in GlobalLib from the body; the other GlobalOptions
        /// fields, such as login and apiKey, are ignored here.
        /// </summary>
        [HttpPut("options")]
        public string PutOptions(GlobalOptions o)
        {
            GlobalLib.delayFirstRead = o.delayFirstRead;
            GlobalLib.suppressFiles = o.suppressFiles;
            GlobalLib.suppressAfter = o.suppressAfter;
            return "Options resetted";
        }

        /// <summary>
        /// Stores login and apiKey for APICaller, then starts AskConfig without awaiting it, so the
        /// response returns before any configuration arrives.
        /// </summary>
        [HttpPut("auths")]
        public void PutAuths(GlobalOptions o)
        {
            FileListenerCrossLib.APICaller.SetAPIAuths(o.login, o.apiKey);
            AskConfig();
            
        }

        [HttpPut("filelistener")]
        public string CreateFileListener(FileListener fl)
        {
            Console.WriteLine("Enter Create FileListener");
            bool success = fl.CreateWatcher();
            // The listener is added even when CreateWatcher returns false; only the status code
            // (201 or 500) tells the caller whether the watcher started.
            lf.Add(fl);
            HttpContext.Response.StatusCode = success ? StatusCodes.Status201Created : StatusCodes.Status500InternalServerError;
            Console.WriteLine("Created FileListener " + success.ToString());
            return "FileListenerSet-up " + fl._id;
        }

        [HttpPatch("filelistener")]
        public string PatchFileListener(FileListener fl)
        {
            Console.WriteLine("Enter Patch FileListener");
            // Find returns null when no listener has this _id, and Contains(null) is then false,
            // so the branch below handles the missing case.
            FileListener oldFileListener = lf.Find(x => x._id == fl._id);
            if (!lf.Contains(oldFileListener))
            {
                HttpContext.Response.StatusCode = StatusCodes.Status500InternalServerError;
                return "The element you are trying to modify did not exist in the list !";
            }
            // The watcher is stopped before any property changes, so CreateWatcher below rebuilds
            // it from the merged values.
            oldFileListener.StopWatcher();
            PropertyInfo[] properties = typeof(FileListener).GetProperties();
            foreach (PropertyInfo property in properties)
            {
                // The properties piece and import are never copied from the request and keep the
                // stored listener's values.
                if (property.Name != "piece" && property.Name != "import")
                {
                    // A null incoming property keeps the old value. Value-type properties are
                    // boxed and never null, so they are always replaced: a bool left out of the
                    // body binds as false and overwrites a stored true.
                    object newValue = property.GetValue(fl) ?? property.GetValue(oldFileListener);
                    property.SetValue(oldFileListener, newValue);
                }
            }
            bool success = oldFileListener.CreateWatcher();
            HttpContext.Response.StatusCode = success ? StatusCodes.Status201Created : StatusCodes.Status500InternalServerError;
            Console.WriteLine("Patched FileListener " + success.ToString());
            return "FileListener Patched";
        }


        [HttpDelete("filelistener")]
        public string DeleteFileListener(FileListener fl)
        {
            Console.WriteLine("Enter Delete FileListener");
            // Here a missing _id leaves the default status code, and only the message reports it.
            FileListener oldFileListener = lf.Find(x => x._id == fl._id);
            if (!lf.Contains(oldFileListener))
            {
                return "The element you are trying to suppress did not exist in the list !";
            }
            oldFileListener.StopWatcher();
            lf.Remove(oldFileListener);
            Console.WriteLine("Deleted FileListener");
            return "FileListenerDeleted " + fl._id;

        }

        [HttpPut("downloadlistener")]
        public string CreateDownloadListener(DownloadListenerClass dlc)
        {
            Console.WriteLine("Enter Create Downloadlistener");
            bool success = dlc.CreateWatcher();
            // As with file listeners, the entry is kept even when the watcher fails to start.
            ldlc.Add(dlc);
            Console.WriteLine("Created downloadlistener " + success.ToString());
            HttpContext.Response.StatusCode = success ? StatusCodes.Status201Created : StatusCodes.Status500InternalServerError;
            return "Download Listener set up " + success.ToString();

        }

        [HttpPatch("downloadlistener")]
        public string PatchDownloadListener(DownloadListenerClass dlc)
        {
            Console.WriteLine("Enter Patch DownloadListener");
            DownloadListenerClass oldDownloadListener = ldlc.Find(x => x._id == dlc._id);
            if (!ldlc.Contains(oldDownloadListener))
            {
                HttpContext.Response.StatusCode = StatusCodes.Status500InternalServerError;
                return "The element you are trying to modify did not exist in the list !";
            }
            oldDownloadListener.StopWatcher();
            // Every public property is merged, with no names excluded; a null incoming value keeps
            // the old one.
            PropertyInfo[] properties = typeof(DownloadListenerClass).GetProperties();
            foreach (PropertyInfo property in properties)
            {

                object newValue = property.GetValue(dlc) ?? property.GetValue(oldDownloadListener);
                property.SetValue(oldDownloadListener, newValue);

            }
            bool success = oldDownloadListener.CreateWatcher();
            // A successful patch here reports 200, while the file listener patch reports 201.
            HttpContext.Response.StatusCode = success ? StatusCodes.Status200OK : StatusCodes.Status500InternalServerError;
            Console.WriteLine("Patched Listener" + success.ToString());
            return "DownloadListener Patched" + success.ToString();
        }


        [HttpDelete("downloadlistener")]
        public string DeleteDownloadListener(DownloadListenerClass dlc)
        {
            Console.WriteLine("Enter Delete Downloadlistener");
            DownloadListenerClass oldDownloadListener = ldlc.Find(x => x._id == dlc._id);
            if (!ldlc.Contains(oldDownloadListener))
            {
                return "The element you are trying to suppress did not exist in the list !";
            }
            oldDownloadListener.StopWatcher();
            ldlc.Remove(oldDownloadListener);
            Console.WriteLine("Deleted downloadlistener");
            return "FileListenerDeleted " + dlc._id;

        }

        /// <summary>
        /// Runs as async void from PutAuths, so its exceptions cannot reach the caller; the catch
        /// below only prints them.
        /// </summary>
        private async void AskConfig()
        {
            try
            {
                bool authsFound = false;
                string config = "";
                // Polls APICaller.AskConfig until a 200 OK arrives, with no limit on attempts.
                while (!authsFound)
                {
                    Console.WriteLine("Trying to find auths ...");
                    HttpResponseMessage response = await APICaller.AskConfig();
                    if (response.StatusCode == System.Net.HttpStatusCode.OK)
                    {
                        config = await response.Content.ReadAsStringAsync();
                        authsFound = true;
                    }
                    else
                    {
                        // Waits 5000 ms between attempts, blocking the thread that runs this
                        // continuation.
                        Thread.Sleep(5000);
                    }

                }



                Console.WriteLine("Config received from garsator");
                LoadConfig lc = JsonConvert.DeserializeObject<LoadConfig>(config);
                GlobalLib.delayFirstRead = lc.GlobalOptions.delayFirstRead;
                GlobalLib.suppressAfter = lc.GlobalOptions.suppressAfter;
                GlobalLib.suppressFiles = lc.GlobalOptions.suppressFiles;
                // All existing watchers are stopped and both lists emptied before the received
                // listeners are loaded, so the configuration replaces the current listeners rather
                // than merging with them.
                foreach (FileListener fl in lf)
                {
                    fl.StopWatcher();
                }

                foreach (DownloadListenerClass dlc in ldlc)
                {
                    dlc.StopWatcher();
                }

                lf.Clear();
                ldlc.Clear();

                // Only listeners whose CreateWatcher returns true are kept, while the PUT
                // endpoints keep failed ones too.
                foreach (FileListener fl in lc.FileListenerList)
                {
                    if (fl.CreateWatcher())
                    {
                        lf.Add(fl);
                    }
                }

                foreach (DownloadListenerClass dlc in lc.DownloadListenerClassList)
                {
                    if (dlc.CreateWatcher())
                    {
                        ldlc.Add(dlc);
                    }
                }




            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }

        }
    }
}
