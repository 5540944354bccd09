/*
 * xUnit creates one Servers per run for the servers collection and disposes it after that
 * collection's tests. The constructor writes FileListenerCross.json into a temp data folder and
 * starts the Ellisetting.dll server as a child process that reads that folder. It then hosts the
 * service in this process through Program, on its own port. Tests call the service over HTTP with
 * Send, inspect what reached the settings server with Received and Sent, and poll with WaitFor,
 * because watching and posting happen asynchronously. Dispose stops the host, kills the process
 * tree and deletes the temp root.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using APILib;
using FileListenerCrossLib;
using Microsoft.Extensions.Hosting;
using Xunit;

namespace FileListenerCross.Tests
{
    /// <summary>
    /// The collection name ties ApiLibTests and ServiceTests to one shared Servers, and xUnit does
    /// not run tests of one collection in parallel, so they never race on the static state.
    /// </summary>
    [CollectionDefinition("servers")]
    public class ServersCollection : ICollectionFixture<Servers> { }

    /// <summary>
    /// The settings-server stand-in as a process on a free loopback port, with a temp data folder
    /// holding this service's config, and the service itself hosted in this process through Program.
    /// </summary>
    public sealed class Servers : IDisposable
    {
        static readonly HttpClient http = new HttpClient();
        readonly string root = Directory.CreateTempSubdirectory("flc-tests").FullName;
        readonly Process stub;
        readonly IHost service;
        public readonly string Data;
        /// <summary>
        /// Each NewUrl call picks a port at construction time; DeadUrl is never given to any
        /// server, so calls to it find nothing listening.
        /// </summary>
        public readonly string StubUrl = NewUrl();
        public readonly string ServiceUrl = NewUrl();
        public readonly string DeadUrl = NewUrl();

        public Servers()
        {
            Data = NewFolder();
            // PutAuths checks for the server-files and server-downloads ids and for suppressAfter
            // 111 to prove that this config was loaded.
            File.WriteAllText(Path.Combine(Data, "FileListenerCross.json"), JsonSerializer.Serialize(new
            {
                GlobalOptions = new { delayFirstRead = 300, suppressAfter = 111 },
                FileListenerList = new[] { new { _id = "server-files", path = NewFolder(), filter = "*.txt", route = "server" } },
                DownloadListenerClassList = new[] { new { _id = "server-downloads", path = NewFolder(), filter = "*", destination = NewFolder() } }
            }));
            stub = Start("Ellisetting.dll", StubUrl, new StringBuilder(), "--data", Data);
            // Hosting the service in-process lets tests read and set the static GlobalLib, APIInit
            // and Listeners state directly.
            service = Program.CreateHostBuilder(new[] { "--urls", ServiceUrl }).Build();
            service.Start();
        }

        /// <summary>
        /// Starts a built program of the test folder and returns once it answers HTTP at url.
        /// </summary>
        public Process Start(string dll, string url, StringBuilder output, params string[] arguments)
        {
            // Stdout is redirected so the caller's StringBuilder gathers every line, such as the
            // Could not find file message that one test waits for.
            ProcessStartInfo info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, dll));
            arguments.ToList().ForEach(info.ArgumentList.Add);
            // ASP.NET Core reads its listen address from ASPNETCORE_URLS, so the program needs no
            // --urls argument.
            info.Environment["ASPNETCORE_URLS"] = url;
            Process process = Process.Start(info);
            // OutputDataReceived fires on another thread while a test may be reading output, hence
            // the lock.
            process.OutputDataReceived += (sender, line) => { lock (output) output.AppendLine(line.Data); };
            process.BeginOutputReadLine();
            // GetAsync throws while nothing listens, and WaitFor swallows that; any HTTP answer,
            // even a 404, counts as up.
            Assert.True(WaitFor(() => http.GetAsync(url).Result != null));
            return process;
        }

        /// <summary>
        /// The options and credentials that the file tests start from.
        /// </summary>
        public void Reset(bool suppressFiles = false)
        {
            // Known timings for the file tests: a new file is read after 300 ms and, when
            // suppressFiles is on, deleted 100 ms after it was handled.
            GlobalLib.delayFirstRead = 300;
            GlobalLib.suppressAfter = 100;
            GlobalLib.suppressFiles = suppressFiles;
            APIInit.apiAddress = StubUrl;
            APIInit.login = "tester";
            APIInit.apiKey = "tester-key";
        }

        public string NewFolder()
        {
            // Each call makes a fresh GUID-named folder under root, so no two tests ever watch the
            // same folder.
            return Directory.CreateDirectory(Path.Combine(root, Guid.NewGuid().ToString("N"))).FullName;
        }

        public (int, string) Send(string method, string route, object body)
        {
            // Routes go under api/ on the in-process service; for example, Send("PUT", "options",
            // body) sends body as JSON to ServiceUrl + "api/options".
            HttpRequestMessage request = new HttpRequestMessage(new HttpMethod(method), ServiceUrl + "api/" + route) { Content = JsonContent.Create(body) };
            HttpResponseMessage response = http.Send(request);
            return ((int)response.StatusCode, response.Content.ReadAsStringAsync().Result);
        }

        /// <summary>
        /// The lines of the stand-in's received.log.
        /// </summary>
        public List<string> Received()
        {
            string log = Path.Combine(Data, "received.log");
            return File.Exists(log) ? File.ReadAllLines(log).ToList() : new List<string>();
        }

        public bool Sent(string route, string fileName)
        {
            // Matches substrings of the serialised line, so it depends on the server writing
            // fields without spaces, as "route":"x".
            return Received().Any(line => line.Contains("\"route\":\"" + route + "\"") && line.Contains("\"fileName\":\"" + fileName + "\""));
        }

        public static bool WaitFor(Func<bool> condition)
        {
            // 300 tries, 100 ms apart, give up after about 30 seconds; an exception only means not
            // yet, as for a file that is still missing.
            for (int i = 0; i < 300; i++)
            {
                try
                {
                    if (condition()) return true;
                }
                catch (Exception) { }
                Thread.Sleep(100);
            }
            return false;
        }

        /// <summary>
        /// An address on a loopback port that nothing listens on yet.
        /// </summary>
        public static string NewUrl()
        {
            // Port 0 lets the OS choose a free port; the listener is released at once, so the port
            // is free at that moment but not reserved.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return "http://127.0.0.1:" + port + "/";
        }

        public void Dispose()
        {
            // The service host stops first, then the server process tree, and the temp root is
            // deleted last.
            service.StopAsync().Wait();
            stub.Kill(true);
            Directory.Delete(root, true);
        }
    }
}
