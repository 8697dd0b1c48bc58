/*
 * Each test builds a throwaway folder holding a webroot, makes it the current directory and only
 * then starts TestHost(true). The file server then serves that webroot while the fake connector
 * answers the API. Dispose stops the host before restoring the directory and deleting the folder,
 * since the current directory is process-wide.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.ServiceProcess;
using AsMonitorSvc;
using ASWorkstationMonitor.data.api;
using Xunit;

namespace Tests
{
    /// <summary>The web interface through Startup, in test mode, where no test connection is configured: the fake connector answers.</summary>
    public class WebInterfaceTests : IDisposable
    {
        /// <summary>
        /// A new name for each test instance, so no test sees another's files.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        readonly string startFolder = Environment.CurrentDirectory;
        readonly TestHost host;

        public WebInterfaceTests()
        {
            Directory.CreateDirectory(Path.Combine(folder, "webroot", "client"));
            File.WriteAllText(Path.Combine(folder, "webroot", "clusters.json"), "{\"clusters\":[]}");
            // Just enough content for the file to exist; the test checks only its content type.
            File.WriteAllText(Path.Combine(folder, "webroot", "Client.exe"), "MZ");
            File.WriteAllText(Path.Combine(folder, "webroot", "client", "index.html"), "<p>client</p>");
            // The served webroot is found under the current directory, as
            // WithoutWebrootTheApiStillRuns shows, so this must come before the host starts.
            Environment.CurrentDirectory = folder;
            host = new TestHost(true);
        }

        public void Dispose()
        {
            host.Dispose();
            Environment.CurrentDirectory = startFolder;
            Directory.Delete(folder, true);
        }

        [Fact]
        public void DashboardListsTheFakeCluster()
        {
            var (status, body) = host.Get("api/autoscancluster");
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Contains("\"name\":\"TESTING\"", body);
            Assert.Contains("\"name\":\"LAB1\"", body);
            Assert.Contains("\"name\":\"ADMIN\"", body);
            // With the connector list cleared, Clusters() gives the fake cluster's name alone.
            AutoscanClusterSQL.ConnectionStrings = null;
            Assert.Equal(new[] { "TESTING" }, new AutoscanClusterAPI(null).Clusters());
        }

        [Fact]
        public void ClusterByIdAndNotFound()
        {
            var (status, body) = host.Get("api/autoscancluster/1");
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Contains("\"name\":\"TESTING\"", body);
            Assert.Equal((HttpStatusCode.NotFound, "\"Cluster 2 not found\""), host.Get("api/autoscancluster/2"));
        }

        [Fact]
        public void WorkstationByIdAndNotFound()
        {
            var (status, body) = host.Get("api/autoscancluster/1/workstation/2");
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Contains("\"name\":\"ADMIN\"", body);
            Assert.Equal((HttpStatusCode.NotFound, "\"workstation 9 not found on cluster 1\""), host.Get("api/autoscancluster/1/workstation/9"));
            Assert.Equal(HttpStatusCode.NotFound, host.Get("api/autoscancluster/2/workstation/1").Item1);
        }

        [Fact]
        public void ValuesRoutes()
        {
            Assert.Equal((HttpStatusCode.OK, "[\"value1\",\"value2\"]"), host.Get("api/Values/TestGet1"));
            Assert.Equal((HttpStatusCode.OK, "\"value\""), host.Get("api/Values/TestGet2?id=4"));
            var value = new StringContent("\"v\"", System.Text.Encoding.UTF8, "application/json");
            // Post, Put and Delete each answer 204 with no body.
            Assert.Equal(HttpStatusCode.NoContent, host.Client.PostAsync("api/Values", value).Result.StatusCode);
            Assert.Equal(HttpStatusCode.NoContent, host.Client.PutAsync("api/Values?id=1", value).Result.StatusCode);
            Assert.Equal(HttpStatusCode.NoContent, host.Client.DeleteAsync("api/Values?id=1").Result.StatusCode);
        }

        [Fact]
        public void WebrootFilesDefaultFileAndListing()
        {
            var file = host.Client.GetAsync("clusters.json").Result;
            // .json is missing from the provider's default mappings, so this passes only once a
            // mapping for it has been added before the file server runs.
            Assert.Equal("application/json", file.Content.Headers.ContentType.MediaType);
            Assert.Equal("{\"clusters\":[]}", file.Content.ReadAsStringAsync().Result);
            Assert.Equal("application/octet-stream", host.Client.GetAsync("Client.exe").Result.Content.Headers.ContentType.MediaType);
            // A directory request is answered with its index.html only when default files are
            // enabled.
            Assert.Equal((HttpStatusCode.OK, "<p>client</p>"), host.Get("client/"));
            var (status, listing) = host.Get("");
            Assert.Equal(HttpStatusCode.OK, status);
            // For the root, urlPath "/" is trimmed and given a slash, which makes "/" again, so
            // entries link as "/clusters.json" and "/client"; a folder gets no trailing slash.
            Assert.Contains("href=\"/clusters.json\"", listing);
            Assert.Contains("href=\"/client\"", listing);
        }

        [Fact]
        public void WithoutWebrootTheApiStillRuns()
        {
            // With webroot deleted before a second host starts, the API must stay up while file
            // requests fall through to 404.
            Directory.Delete(Path.Combine(folder, "webroot"), true);
            using (var bare = new TestHost(true))
            {
                Assert.Equal(HttpStatusCode.OK, bare.Get("api/Values/TestGet1").Item1);
                Assert.Equal(HttpStatusCode.NotFound, bare.Get("clusters.json").Item1);
            }
        }

        [Fact]
        public void ServiceStartsAndStopsTheWebHost()
        {
            string address = $"http://127.0.0.1:{TestHost.FreePort()}/";
            // This host runs beside the test's own host on another free port and is started by the
            // service rather than by TestHost.
            var service = new MonitorSvc(address);
            // What the service control manager calls.
            typeof(ServiceBase).GetMethod("OnStart", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, new object[] { new string[0] });
            Assert.Contains("\"name\":\"TESTING\"", new HttpClient().GetStringAsync(address + "api/autoscancluster").Result);
            typeof(ServiceBase).GetMethod("OnStop", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, null);
            // After OnStop the listener is closed, so the request fails; .Result wraps that
            // failure in an AggregateException, hence ThrowsAny.
            Assert.ThrowsAny<Exception>(() => new HttpClient().GetStringAsync(address + "api/autoscancluster").Result);
        }
    }
}
