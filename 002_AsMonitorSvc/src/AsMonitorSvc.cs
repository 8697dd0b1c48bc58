using System;
using System.ComponentModel;
using System.Configuration;
using System.Net.Http;
using System.ServiceProcess;
using ASWorkstationMonitor;
using ASWorkstationMonitor.data.api;
using Microsoft.Owin.Hosting;

namespace AsMonitorSvc
{
    public class MonitorSvc : ServiceBase
    {
        private IDisposable _webApp;
        private IContainer components;
        public string BaseAddress { get; set; }

        public MonitorSvc(string baseAddress) 
        {
            InitializeComponent();
            BaseAddress = baseAddress;
        }

        protected override void OnStart(string[] args)
        {
            try
            {
                _webApp = WebApp.Start<Startup>(BaseAddress);
            }
            catch (Exception e) 
            {
                Console.WriteLine($"Service cannot be started on {BaseAddress} - Exception {e}");
                // If the host fails to start, the service stops itself rather than running with no
                // listener.
                Stop();
            }
        }

        protected override void OnStop()
        {
            // _webApp stays null when OnStart failed, so it is disposed only if set.
            _webApp?.Dispose();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container();
            ServiceName = "Service1";
        }
    }

    internal static class Program
    {
        private static void Main(string[] args)
        {
            string bind_expression = ConfigurationManager.AppSettings["bind_expression"] ?? "http://*:9000/";
            // Test mode is on when any argument contains "test" in any case, e.g. "--Test".
            ASMonitorSQLInitialiser.InitialiseConnections(Array.FindIndex<string>(args,x => x.ToLower().Contains("test")) > -1);
            if (Environment.UserInteractive)
            {
                // Start OWIN host
                try
                {
                    using (WebApp.Start<Startup>(bind_expression))
                    {
                        // Create HttpClient and make a request to api/autoscancluster
                        HttpClient client = new HttpClient();

                        string machineAddress = bind_expression;
                        if (machineAddress.Contains("*"))
                        {
                            string suffix = bind_expression.Substring(bind_expression.IndexOf(':', 6));
                            machineAddress = $"http://{Environment.MachineName}{suffix}";
                        }
                        var response = client.GetAsync($"{machineAddress}api/autoscancluster").Result;

                        Console.WriteLine($"Connect to: {machineAddress}api/autoscancluster");
                        Console.WriteLine(response);
                        Console.WriteLine(response.Content.ReadAsStringAsync().Result);
                        // The host lives only inside this using block, so waiting here keeps it
                        // serving until Enter is pressed.
                        Console.ReadLine();
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine($"Service cannot be established on {bind_expression} - {e}");
                    Console.ReadKey();
                }
            }
            else
            {
                ServiceBase[] ServicesToRun = { new MonitorSvc(bind_expression) };
                ServiceBase.Run(ServicesToRun);
            }
        }
    }
}
