using System;
using System.Net;
using ASWorkstationMonitor.data;
using ASWorkstationMonitor.data.api;
using Newtonsoft.Json;
using Xunit;

namespace Tests
{
    /// <summary>The SQL connector against the clusters that TestHost configures.</summary>
    public class SqlConnectorTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test initialises the connections and
        /// starts its own web app, which Dispose stops.
        /// </summary>
        readonly TestHost host = new TestHost(false);

        public void Dispose() { host.Dispose(); }

        [Fact]
        public void InitialiseConnectionsEnablesReachableClustersAndSkipsTestMode()
        {
            Assert.Equal(3, host.Clusters);
            Assert.Equal(new[] { true, false, true }, AutoscanClusterSQL.ConnectionStrings.ConvertAll(c => c.Enabled));
            Assert.Equal(new[] { 1, 2, 3 }, AutoscanClusterSQL.ConnectionStrings.ConvertAll(c => c.Id));
            Assert.StartsWith("Server=127.0.0.1", AutoscanClusterSQL.ConnectionStrings[2].ConnectionString);
            Assert.Equal(-1, AutoscanClusterSQL.ExecuteUpdateWorkstationQuery(1));
            // Test mode takes no cluster, even though the configuration gives three above.
            Assert.Equal(0, ASMonitorSQLInitialiser.InitialiseConnections(true));
        }

        [Fact]
        public void DashboardComputesFiguresFromTheRows()
        {
            var (status, body) = host.Get("api/autoscancluster");
            Assert.Equal(HttpStatusCode.OK, status);
            var clusters = JsonConvert.DeserializeObject<DashBoard>(body).Clusters;
            // Cluster 2 is the disabled one and its slot stays null, so each cluster sits at index
            // id − 1: ids 1 and 3 are at indexes 0 and 2.
            Assert.Null(clusters[1]);
            Assert.Equal(new[] { 1, 3 }, new[] { clusters[0].id, clusters[2].id });
            Assert.Equal(new[] { "NORTH", "UDL" }, new[] { clusters[0].name, clusters[2].name });
            Assert.Equal((1, 1), (clusters[0].transferring, clusters[0].awaitingLIS));
            var scan1 = clusters[0].workstations[0];
            Assert.Equal(("SCAN1", 2, 2), (scan1.name, scan1.awaitingBackup, scan1.awaitingUpload));
            // These are ranges rather than exact values because the ages keep growing while the
            // run goes on.
            Assert.InRange(scan1.ageInSeconds, 120, 180);
            Assert.InRange(scan1.UpdateAgeInSeconds, 300, 360);
            Assert.Equal(2, clusters[0].workstations.Length);
        }

        [Fact]
        public void ClusterAndWorkstationByTheDashboardsIds()
        {
            var (status, body) = host.Get("api/autoscancluster/3");
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Equal("UDL", JsonConvert.DeserializeObject<Cluster>(body).name);
            (status, body) = host.Get("api/autoscancluster/1/workstation/2");
            var scan2 = JsonConvert.DeserializeObject<Workstation>(body);
            Assert.Equal(("SCAN2", 1, 0), (scan2.name, scan2.awaitingBackup, scan2.ageInSeconds));
            Assert.InRange(scan2.UpdateAgeInSeconds, 60, 120);
            // The body of a 404 is the message serialised as a JSON string, hence the quotes.
            Assert.Equal((HttpStatusCode.NotFound, "\"Cluster 2 not found\""), host.Get("api/autoscancluster/2"));
            Assert.Equal(HttpStatusCode.NotFound, host.Get("api/autoscancluster/4").Item1);
            Assert.Equal(HttpStatusCode.NotFound, host.Get("api/autoscancluster/1/workstation/9").Item1);
            Assert.Equal(HttpStatusCode.NotFound, host.Get("api/autoscancluster/2/workstation/1").Item1);
        }

        [Fact]
        public void ClustersAndWorkstations()
        {
            var api = new AutoscanClusterAPI(null);
            Assert.Equal(new[] { "NORTH", "GONE", "UDL" }, api.Clusters());
            Assert.Equal(new[] { "SCAN1", "SCAN2" }, api.Workstations(3));
        }
    }
}
