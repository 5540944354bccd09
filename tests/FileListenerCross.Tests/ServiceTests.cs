/*
 * End-to-end tests of the running service. Most tests drive its api controllers through
 * Servers.Send, drop files into watched folders and check the result in the settings server's
 * received.log or in destination folders. They read the service's static state in GlobalLib,
 * APIInit and Listeners. One test instead starts FileListenerCross.dll as its own process with a
 * config path argument. Positive checks poll with WaitFor, because each listener first waits
 * delayFirstRead. Negative checks sleep a fixed time well beyond that delay and then assert that
 * nothing happened.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using APILib;
using FileListenerCross.Controllers;
using FileListenerCrossLib;
using Xunit;

namespace FileListenerCross.Tests
{
    [Collection("servers")]
    public class ServiceTests
    {
        readonly Servers s;

        public ServiceTests(Servers servers)
        {
            s = servers;
            // Reset runs before every test, so a test that switched apiAddress or suppressFiles
            // cannot affect the next one.
            s.Reset();
        }

        [Fact]
        public void Start_LoadsTheConfigFileGivenAsFirstArgument()
        {
            string folder = s.NewFolder();
            // The config lives in a separate folder, so writing it is never seen by the listener
            // on folder.
            string config = Path.Combine(s.NewFolder(), "Config.json");
            File.WriteAllText(config, JsonSerializer.Serialize(new
            {
                GlobalOptions = new { delayFirstRead = 300, login = "starter", apiKey = "starter-key", apiAddress = s.StubUrl },
                FileListenerList = new[] { new { _id = "started", path = folder, filter = "*.txt", route = "started" } },
                DownloadListenerClassList = new object[0]
            }));
            StringBuilder output = new StringBuilder();
            // A separate process is needed here, since only it reads the path argument; the
            // credentials from the file must show up as the username of the logged post.
            using (var service = s.Start("FileListenerCross.dll", Servers.NewUrl(), output, config))
            {
                File.WriteAllText(Path.Combine(folder, "start.txt"), "started");
                Assert.True(Servers.WaitFor(() => s.Received().Any(line => line.Contains("\"route\":\"started\",\"username\":\"starter\""))));
                service.Kill(true);
            }
            // The path does not exist; the test only expects the file-not-found message on the
            // process output.
            using (var service = s.Start("FileListenerCross.dll", Servers.NewUrl(), output, config + ".missing"))
            {
                Assert.True(Servers.WaitFor(() => output.ToString().Contains("Could not find file")));
                service.Kill(true);
            }
            string copies = s.NewFolder();
            // This config has no FileListenerList and its download listener has no filter; it is
            // expected to work all the same, with CreateWatcher falling back to "*".
            File.WriteAllText(config, JsonSerializer.Serialize(new
            {
                GlobalOptions = new { delayFirstRead = 300 },
                DownloadListenerClassList = new[] { new { _id = "only-downloads", path = folder, destination = copies } }
            }));
            using (var service = s.Start("FileListenerCross.dll", Servers.NewUrl(), output, config))
            {
                File.WriteAllText(Path.Combine(folder, "only.txt"), "copied");
                Assert.True(Servers.WaitFor(() => File.Exists(Path.Combine(copies, "only.txt"))));
                service.Kill(true);
            }
        }

        [Fact]
        public void PutOptions_ReplacesTheGlobalOptions()
        {
            // The body has only the three GlobalLib fields, and all three are expected to change
            // together.
            Assert.Equal((200, "Options resetted"), s.Send("PUT", "options", new { delayFirstRead = 321, suppressFiles = true, suppressAfter = 654 }));
            Assert.Equal((321, true, 654), (GlobalLib.delayFirstRead, GlobalLib.suppressFiles, GlobalLib.suppressAfter));
        }

        [Fact]
        public void PutAuths_StoresTheCredentialsAndLoadsTheServerConfig()
        {
            // This listener is added before the auths call; Single() later proves that loading the
            // server config replaced the lists instead of merging into them.
            s.Send("PUT", "filelistener", new { _id = "before-auths", path = s.NewFolder(), route = "before" });
            Assert.Equal(200, s.Send("PUT", "auths", new { login = "auth-login", apiKey = "auth-key" }).Item1);
            // suppressAfter 111, as opposed to the 100 that Reset sets, shows the server's
            // GlobalOptions were applied; WaitFor is used because the config loads after the PUT
            // has answered.
            Assert.True(Servers.WaitFor(() => GlobalLib.suppressAfter == 111
                && Listeners.lf.Single()._id == "server-files" && Listeners.ldlc.Single()._id == "server-downloads"));
            Assert.Equal(("auth-login", "auth-key"), (APIInit.login, APIInit.apiKey));
        }

        [Fact]
        public void FileListener_IsCreatedPatchedAndDeleted()
        {
            string folder = s.NewFolder();
            Assert.Equal((201, "FileListenerSet-up fl"), s.Send("PUT", "filelistener", new { _id = "fl", path = folder, filter = "*.txt", route = "put-route" }));
            File.WriteAllText(Path.Combine(folder, "put.txt"), "put content");
            // The content is the file's UTF-8 bytes in Base64, as FileListener sends them.
            Assert.True(Servers.WaitFor(() => s.Received().Any(line => line.Contains("\"username\":\"tester\",\"apikey\":\"tester-key\"")
                && line.Contains("\"fileName\":\"put.txt\",\"content\":\"" + Convert.ToBase64String(Encoding.UTF8.GetBytes("put content")) + "\""))));

            // The PATCH carries only _id and route; the next line checks that path and filter were
            // kept. A file listener's PATCH is expected to answer 201, while a download listener's
            // answers 200.
            Assert.Equal(201, s.Send("PATCH", "filelistener", new { _id = "fl", route = "patch-route" }).Item1);
            Assert.Equal((folder, "*.txt"), (Listeners.lf.Find(x => x._id == "fl").path, Listeners.lf.Find(x => x._id == "fl").filter));
            File.WriteAllText(Path.Combine(folder, "patch.txt"), "x");
            Assert.True(Servers.WaitFor(() => s.Sent("patch-route", "patch.txt")));

            Assert.Equal((200, "FileListenerDeleted fl"), s.Send("DELETE", "filelistener", new { _id = "fl" }));
            File.WriteAllText(Path.Combine(folder, "deleted.txt"), "x");
            // 1500 ms is well beyond the 300 ms delayFirstRead, so a watcher still running would
            // have posted deleted.txt by now.
            Thread.Sleep(1500);
            Assert.False(s.Sent("patch-route", "deleted.txt"));
        }

        [Fact]
        public void DownloadListener_IsCreatedPatchedAndDeleted()
        {
            string folder = s.NewFolder(), destination = s.NewFolder(), patched = s.NewFolder();
            Assert.Equal(201, s.Send("PUT", "downloadlistener", new { _id = "dl", path = folder, filter = "*.pdf", destination }).Item1);
            File.WriteAllText(Path.Combine(folder, "put.pdf"), "put content");
            // ReadAllText throws until the copy exists, and WaitFor treats that as not yet.
            Assert.True(Servers.WaitFor(() => File.ReadAllText(Path.Combine(destination, "put.pdf")) == "put content"));

            Assert.Equal(200, s.Send("PATCH", "downloadlistener", new { _id = "dl", destination = patched }).Item1);
            Assert.Equal((folder, "*.pdf"), (Listeners.ldlc.Find(x => x._id == "dl").path, Listeners.ldlc.Find(x => x._id == "dl").filter));
            File.WriteAllText(Path.Combine(folder, "patch.pdf"), "x");
            Assert.True(Servers.WaitFor(() => File.Exists(Path.Combine(patched, "patch.pdf"))));

            Assert.Equal(200, s.Send("DELETE", "downloadlistener", new { _id = "dl" }).Item1);
            File.WriteAllText(Path.Combine(folder, "deleted.pdf"), "x");
            Thread.Sleep(1500);
            Assert.False(File.Exists(Path.Combine(patched, "deleted.pdf")));
        }

        [Fact]
        public void Listeners_AnswerErrorsForMissingFoldersAndUnknownIds()
        {
            string missing = Path.Combine(s.NewFolder(), "missing");
            // CreateWatcher cannot watch a missing folder, and the PUT is expected to answer 500.
            Assert.Equal(500, s.Send("PUT", "filelistener", new { _id = "bad-fl", path = missing, route = "bad" }).Item1);
            Assert.Equal(500, s.Send("PUT", "downloadlistener", new { _id = "bad-dl", path = missing, destination = missing }).Item1);
            foreach (string kind in new[] { "filelistener", "downloadlistener" })
            {
                Assert.Equal((500, "The element you are trying to modify did not exist in the list !"), s.Send("PATCH", kind, new { _id = "unknown" }));
                // An unknown id fails a PATCH with 500 but only yields a 200 message on DELETE.
                Assert.Equal((200, "The element you are trying to suppress did not exist in the list !"), s.Send("DELETE", kind, new { _id = "unknown" }));
            }
        }

        [Fact]
        public void SuppressFiles_DeletesAHandledFileOnlyWhenOn()
        {
            string folder = s.NewFolder(), destination = s.NewFolder();
            s.Send("PUT", "downloadlistener", new { _id = "suppress", path = folder, filter = "*", destination });
            // The same listener is tried first with suppressFiles off, then on; 1000 ms covers the
            // 100 ms suppressAfter that follows the copy.
            foreach (bool on in new[] { false, true })
            {
                s.Reset(on);
                string name = "suppress-" + on;
                File.WriteAllText(Path.Combine(folder, name), "x");
                Assert.True(Servers.WaitFor(() => File.Exists(Path.Combine(destination, name))));
                Thread.Sleep(1000);
                Assert.Equal(!on, File.Exists(Path.Combine(folder, name)));
            }

            // suppressFiles is still on from the last pass, so a kept file here shows that a
            // failed post (the server at DeadUrl is unreachable) skips deletion.
            string unsent = s.NewFolder();
            s.Send("PUT", "filelistener", new { _id = "unsent", path = unsent, route = "unsent" });
            APIInit.apiAddress = s.DeadUrl;
            File.WriteAllText(Path.Combine(unsent, "unsent.txt"), "x");
            Thread.Sleep(1500);
            Assert.True(File.Exists(Path.Combine(unsent, "unsent.txt")));
        }
    }
}
