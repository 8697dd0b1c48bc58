using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using ASWorkstationMonitor;
using ASWorkstationMonitor.data.api;
using Microsoft.Owin.Hosting;
using SqlServerStandIn;
using Xunit;

// The configuration and the connector list are process-wide, as in the programs.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Starts the web interface as the hosts do, on a free loopback port, with the clusters of
    /// App.config. In test mode no cluster is taken, so the fake connector answers.
    /// </summary>
    public sealed class TestHost : IDisposable
    {
        static TestHost()
        {
            // NORTH's database, for the whole run.
            new TdsListener(51433, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "example.sql"));
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        readonly IDisposable webApp;
        public readonly HttpClient Client;
        public readonly int Clusters;

        public TestHost(bool testMode)
        {
            Clusters = ASMonitorSQLInitialiser.InitialiseConnections(testMode);
            string address = $"http://127.0.0.1:{FreePort()}/";
            webApp = WebApp.Start<Startup>(address);
            Client = new HttpClient { BaseAddress = new Uri(address) };
        }

        public (HttpStatusCode, string) Get(string path)
        {
            var response = Client.GetAsync(path).Result;
            return (response.StatusCode, response.Content.ReadAsStringAsync().Result);
        }

        public void Dispose()
        {
            Client.Dispose();
            webApp.Dispose();
        }
    }
}
