/*
 * Starts the self-hosted OWIN app on the configured bind address after the SQL connections are
 * initialised. It then sends one GET to the cluster endpoint on this machine and prints the reply,
 * keeping the host alive until Enter is pressed.
 */
using System;
using System.Configuration;
using System.Net.Http;
using ASWorkstationMonitor.data.api;
using Microsoft.Owin.Hosting;
using Owin;
namespace ASWorkstationMonitor
{
    public class Program
    {
        static void Main()
        {
            var listenUri = ConfigurationManager.AppSettings["bind_expression"] ?? "http://*:9000/";

            // Debug mode is on when the lower-cased command line contains "debug" anywhere.
            ASMonitorSQLInitialiser.InitialiseConnections(Environment.CommandLine.ToLower().Contains("debug"));

            using (WebApp.Start<Startup>(listenUri))
            {
                var http = new HttpClient();
                var portpart = listenUri.Substring(listenUri.LastIndexOf(":")+1);
                if (portpart.IndexOf('/') > 0)
                {
                    portpart = portpart.Substring(0, portpart.IndexOf('/'));
                }
                var testUri = string.Format("http://{0}:{1}/api/autoscancluster", Environment.MachineName, portpart);
                Console.WriteLine("Connect to: " + testUri);
                var testResponse = http.GetAsync(testUri).Result;
                Console.WriteLine(testResponse);
                Console.WriteLine(testResponse.Content.ReadAsStringAsync().Result);
                // The host is disposed when this returns, so the server stops on Enter.
                Console.ReadLine();
            }
        }
    }
}
