/*
 * Tests APILib's calls against the settings server that the shared Servers fixture runs. Each test
 * starts from Servers.Reset, with the live server address and the tester credentials. Several
 * tests then point APIInit.apiAddress at DeadUrl, where nothing listens, to pin down how each call
 * fails. The expected strings are whole JSON lines as the server appends them to received.log, so
 * field order and spacing matter.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using APILib;
using Xunit;

namespace FileListenerCross.Tests
{
    [Collection("servers")]
    public class ApiLibTests
    {
        readonly Servers s;
        readonly Dictionary<string, string> form = new Dictionary<string, string> { { "field", "value" } };

        public ApiLibTests(Servers servers)
        {
            s = servers;
            // xUnit builds a new instance for every test, so this undoes any DeadUrl switch that
            // an earlier test left in the static APIInit.
            s.Reset();
        }

        [Fact]
        public async Task AskAuth_IsTrueOnlyWhenTheServerAnswers200()
        {
            Assert.True(await APIInit.AskAuth("FileListenerCross"));
            // The data folder holds no unknown.json, so /apiAuths answers 403 for this service.
            Assert.False(await APIInit.AskAuth("unknown"));
            APIInit.apiAddress = s.DeadUrl;
            Assert.False(await APIInit.AskAuth("FileListenerCross"));
        }

        [Fact]
        public async Task AskConfig_ReturnsTheServerAnswerOrALocal404()
        {
            HttpResponseMessage config = await APIInit.AskConfig("FileListenerCross");
            Assert.Equal(HttpStatusCode.OK, config.StatusCode);
            Assert.Contains("server-files", await config.Content.ReadAsStringAsync());
            HttpResponseMessage unknown = await APIInit.AskConfig("unknown");
            Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
            // A 404 from the server carries its request, while the unreachable-server case below
            // yields a 404 with no RequestMessage; only that field tells the two apart.
            Assert.NotNull(unknown.RequestMessage);
            APIInit.apiAddress = s.DeadUrl;
            HttpResponseMessage local = await APIInit.AskConfig("FileListenerCross");
            Assert.Equal(HttpStatusCode.NotFound, local.StatusCode);
            Assert.Null(local.RequestMessage);
        }

        [Fact]
        public async Task DoPostAsync_PostsTheFormWithTheCredentials()
        {
            Assert.Equal("Received posted", await APIVerbs.DoPostAsync("posted", form));
            Assert.Contains("{\"method\":\"POST\",\"route\":\"posted\",\"username\":\"tester\",\"apikey\":\"tester-key\",\"form\":{\"field\":\"value\"}}", s.Received());
            APIInit.apiAddress = s.DeadUrl;
            Assert.StartsWith("Post Exception", await APIVerbs.DoPostAsync("posted", form));
        }

        [Fact]
        public void DoPutAsync_SendsTheFormWithTheCredentials()
        {
            APIVerbs.DoPutAsync("putted", form);
            // DoPutAsync is not awaited, so the test polls the log until the PUT line shows up.
            Assert.True(Servers.WaitFor(() => s.Received().Contains("{\"method\":\"PUT\",\"route\":\"putted\",\"username\":\"tester\",\"apikey\":\"tester-key\",\"form\":{\"field\":\"value\"}}")));
        }

        [Fact]
        public async Task DoGetAsync_SendsNoCredentials()
        {
            // A POST with credentials goes first, so the header check would also catch credentials
            // that linger from an earlier call.
            await APIVerbs.DoPostAsync("posted-before-get", form);
            HttpResponseMessage response = await APIVerbs.DoGetAsync("apiAuths?service=FileListenerCross");
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.False(response.RequestMessage.Headers.Contains("username"));
        }
    }
}
