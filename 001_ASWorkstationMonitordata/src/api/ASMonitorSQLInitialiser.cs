using System;
using System.Configuration;
using System.IO;
using System.Collections.Generic;
using System.Linq;


namespace ASWorkstationMonitor.data.api
{
    /// <summary>
    /// Fills AutoscanClusterSQL.ConnectionStrings from application configuration.
    /// </summary>
    public class ASMonitorSQLInitialiser
    {
        private static readonly string providerText = "provider=";
        private static readonly string UDLFile = "file name=";
        /// <summary>
        /// The keys dropped here, each followed by '='; a key is dropped only when it is one of them.
        /// </summary>
        private static readonly string knownUnsupportedParams = providerText + "server spn=;";

        public static string ConnectionStringFromUDL(string udlFileName)
        {
            string connStr = string.Empty;
            // Everything after the first '=' is the file path, with environment variables
            // expanded; a missing file yields an empty string.
            string resolvedUDL = Environment.ExpandEnvironmentVariables(udlFileName.Remove(0, udlFileName.IndexOf('=') + 1));
            if (File.Exists(resolvedUDL))
            {
                foreach (string udlEntry in File.ReadAllLines(resolvedUDL))
                {
                    if (udlEntry.ToLower().Contains(providerText))
                    {
                        foreach (string paramPair in udlEntry.Split(';'))
                        {
                            // A pair without '=', such as the empty one after a trailing ';', is skipped.
                            if (paramPair.IndexOf('=') < 0) continue;
                            string p = paramPair.Substring(0, paramPair.IndexOf('='));
                            if (!knownUnsupportedParams.Split('=').Contains(p.ToLower()))
                            { 
                                connStr = string.Format("{0}{1};", connStr, paramPair);
                            }
                        }
                    }
                }
            }
            return connStr;
        }

        public static int InitialiseConnections(bool testMode)
        {
            int cCount = 0;
            AutoscanClusterSQL.ConnectionStrings = new List<ConnectionStrItem>();
            for (var c = 0; c < ConfigurationManager.ConnectionStrings.Count; c++)
            {
                ConnectionStringSettings connection = ConfigurationManager.ConnectionStrings[c];
                bool isTestConnection = connection.ConnectionString.ToLower().Contains("test");
              
                // A connection is used only when its string containing "test" matches testMode.
                if ((testMode && isTestConnection) || (!testMode && !isTestConnection))
                {
                    string connString = connection.ConnectionString;
                    if (connString.ToLower().Contains(UDLFile))
                    {
                        // construct connection string from UDL settings.
                        connString = ConnectionStringFromUDL(connString);
                    }
                    var csi = new ConnectionStrItem
                    {
                        // Reported cluster ids are the entry's position + 1.
                        Id = cCount + 1,
                        Name = connection.Name,
                        ConnectionString = connString,
                        Enabled = true
                    };
                    AutoscanClusterSQL.ConnectionStrings.Add(csi);
                    cCount++;
                    //   Enable or disable cluster on whether or not it can be contacted and we can run the workstation update stored procedure.
                    if (AutoscanClusterSQL.ExecuteUpdateWorkstationQuery(cCount - 1) != 0)
                    {
                        csi.Enabled = false;
                    }
                }
            }
            return cCount;
        }
    }
}
