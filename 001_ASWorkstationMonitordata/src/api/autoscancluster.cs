/*
 * Serves dashboard, cluster and workstation figures through one interface with two backings: a
 * fixed sample set with random counts, and SQL Server queries run through Dapper on each
 * configured connection. The wrapper class picks a backing lazily on first call, using the sample
 * one when the shared static list of connection strings is missing or empty. The SQL backing keeps
 * that list as static state, filled beforehand by the initialiser, which calls the static
 * procedure-creating method to disable entries it cannot reach. Clusters are addressed either by
 * list position, for the dashboard, or by the entry's Id, which the initialiser sets to position +
 * 1.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Dapper;

namespace ASWorkstationMonitor.data.api
{
    // API
    public interface IAutoscanCluster
    {
        DashBoard Dashboard();
        Cluster ClusterById(int id);
        Workstation WorkstationById(int id, int workstationId);
        List<string> Clusters();
        List<string> Workstations(int clusterId);
    }


    public class AutoscanClusterAPI : IAutoscanCluster
    {
        private IAutoscanCluster _connector;

        private IAutoscanCluster Connector
        {
            get
            {
                if (_connector == null)
                {
                    // The choice is made once and cached, so connection strings added after the
                    // first call do not switch a fake connector to SQL. No list yet counts as none.
                    if ((AutoscanClusterSQL.ConnectionStrings?.Count ?? 0) == 0) 
                        { _connector = new AutoscanClusterFake();}
                   else 
                        { _connector = new AutoscanClusterSQL();  }
                }
                return _connector;
            }
        }


        /// <summary>
        /// A null connector leaves the lazy choice in the getter in place; a given one is used as
        /// is.
        /// </summary>
        public AutoscanClusterAPI(IAutoscanCluster connector)
        {
            _connector = connector;
        }


        public Cluster ClusterById(int id)
        {
            return Connector.ClusterById(id);
        }

        public List<string> Clusters()
        {
            return Connector.Clusters();
        }

        public DashBoard Dashboard()
        {
            return Connector.Dashboard();
        }

        public Workstation WorkstationById(int id, int workstationId)
        {
            return Connector.WorkstationById(id, workstationId);
        }

        public List<string> Workstations(int clusterId)
        {
            return Connector.Workstations(clusterId);
        }
    }

    public class AutoscanClusterFake : IAutoscanCluster
    {
        DashBoard fake;

        /// <summary>
        /// Built once and cached, so the random values are drawn once and later calls return the
        /// same objects; a caller changing them changes what later calls see.
        /// </summary>
        private DashBoard Fake()
        {
            if (fake == null)
            {
                fake = new DashBoard();

                fake.Clusters = new Cluster[1];
                Cluster c = new Cluster();
                c.id = 1;
                c.name = "TESTING";
                c.transferring = 15;
                c.awaitingLIS = 3;

                c.workstations = new Workstation[2];
                Workstation s = new Workstation();
                Workstation w = new Workstation();
                // Random.Next excludes its upper bound, so 115 to 125 yields 115 through 124.
                Random random = new Random();
                s.id = 1;
                s.name = "LAB1";
                s.awaitingUpload = random.Next(5, 15);
                s.awaitingBackup = random.Next(5, 15);
                s.workstationType = WorkstationType.MediaServer;
                s.ageInSeconds = random.Next(115, 125);
                s.UpdateAgeInSeconds = random.Next(115, 125);
                w.id = 2;
                w.name = "ADMIN";
                w.awaitingUpload = random.Next(5, 15);
                // Unlike LAB1's 5 to 14, this count falls between 95 and 104.
                w.awaitingBackup = random.Next(95, 105);
                w.workstationType = WorkstationType.Scanner;
                w.ageInSeconds = random.Next(115, 125);
                w.UpdateAgeInSeconds = random.Next(115, 125);
                c.workstations[0] = s;
                c.workstations[1] = w;
                fake.Clusters[0] = c;
            }
            return fake;
        }

        public Cluster ClusterById(int id)
        {
            // Null when no cluster has this id; only id 1 exists here.
            return Fake().Clusters.FirstOrDefault(c => c.id == id);
        }

        public List<string> Clusters()
        {
            return Fake().Clusters.Select(s => s.name).ToList();
        }

        public DashBoard Dashboard()
        {
            return Fake();
        }

        public Workstation WorkstationById(int id, int workstationId)
        {
            // First throws when no cluster has the id, while a missing workstation id gives null.
            return Fake().Clusters.First(c => c.id == id)
                                .workstations
                                .Where(w => w.id == workstationId)
                                .SingleOrDefault();
        }

        public List<string> Workstations(int clusterId)
        {
            // Throws InvalidOperationException for any cluster id other than 1.
            return Fake().Clusters.First(c => c.id == clusterId)
                            .workstations
                            .Select(s => s.name)
                            .ToList();
        }

    }

    /// <summary>
    /// When Enabled is false, ConnectionForCluster refuses the entry under either kind of lookup.
    /// </summary>
    public class ConnectionStrItem {
        public int Id { get; set; }
        public string Name { get; set; }
        public string ConnectionString { get; set; }
        public bool Enabled { get; set; }    
    }

    public class AutoscanClusterSQL : IAutoscanCluster
    {
        /// <summary>
        /// Creates the stored procedure only when it is absent, so the batch can run on every
        /// start; the procedure's body is passed as a string to execute, which is why its quotes
        /// are doubled. The procedure copies scanner ids found in ImageData but not yet in
        /// Workstations, with role 0.
        /// </summary>
        static readonly string WSUpdateWSProcedureSQL = "IF NOT EXISTS ( SELECT  * FROM sys.objects "+
          " WHERE object_id = OBJECT_ID(N'UpdateWorkstationTable')"+
          "        AND type IN ( N'P', N'PC' ) )"+
          "BEGIN "  +
          "    execute (N'    CREATE PROCEDURE UpdateWorkstationTable    AS" +
          "    BEGIN" +
          "        SET NOCOUNT ON;" +
          "        IF (NOT EXISTS (SELECT *" +
          "\t\t\t             FROM INFORMATION_SCHEMA.TABLES "+
          "\t\t\t             WHERE TABLE_SCHEMA = ''DBO'' " +
          "\t\t\t             AND  TABLE_NAME = ''Workstations''))" +
          "        BEGIN" +
          "            CREATE TABLE [dbo].[Workstations](" +
          "\t            [Id] [smallint] IDENTITY(1,1) NOT NULL," +
          "\t            [ScannerID] [varchar](10) NOT NULL," +
          "\t            [ScannerRoleId] [smallint] NULL" +
          "\t            [LicenseCode] [varchar](50) NULL" +
          "            ) ON [PRIMARY]" +
          "       END" +
          "        insert into Workstations(ScannerID, ScannerRoleID)" +
          "        select distinct ScannerID,0 from ImageData" +
          "        except select ScannerID,0 from Workstations" +
          "    END')" +
          "END";

        /// <summary>
        /// Returns one row: the count of RemoteImage rows as Transferring, and the count of
        /// ImageData rows with cdwritetime or ZipName set but SentToSystem 0 as AwaitingLis;
        /// joining on 1=1 pairs the two single-row counts.
        /// </summary>
        static readonly string TransferAndAwaitingSQL = "select Transferring, AwaitingLis from ("+
            "  (select count(SeqNumber) as transferring from RemoteImage)A " +
            "  right join(select count(reqid) as awaitingLis from ImageData "+
            " where((cdwritetime is not null) or(ZipName is not null)) and SentToSystem = 0 " +
            "  ) B on 1=1)";

        /// <summary>
        /// Groups ImageData rows with no CdwriteTime, no ZipName and no RemoteImage entry by
        /// scanner, then inner-joins Workstations for the id, so scanners with no such rows are
        /// left out. The two ages are seconds since the oldest scan with a ViewTime and the oldest
        /// without one.
        /// </summary>
        static readonly string WorkstationSQL = "select WS.id, IM.name, IM.awaitingUpload, IM.awaitingBackup, IM.AgeInSeconds, IM.UpdateAgeInSeconds "+
            " from Workstations WS join ("+
            "    select TI.ScannerID as name, count(TI.SeqNumber) as AwaitingBackup, count(TI.isWaiting) as AwaitingUpload, TI.ScannerID, "+
            "          dateDiff(second,Min(TI.BackupScantime),getDate()) as AgeInSeconds,  "+
            "          dateDiff(second,Min(TI.UploadScanTime),getDate()) as UpdateAgeInSeconds " +
            "    from  (select ScannerID as name, SeqNumber, ScannerID, Scantime,  "+
            "\t       (case when ViewTime is null then 1 else 0 end) As isWaiting, " +
            "\t       (case when ViewTime is null then ScanTime else null end) As UploadScanTime, " +
            "\t       (case when ViewTime is not null then ScanTime else null end) As BackupScanTime " +
            "\t\t\tfrom ImageData " +
            "\t\t\twhere " +
            "\t\t\t\t CdwriteTime is null and ZipName is null " +
            "\t\t\t\t and SeqNumber not in (select RI.SeqNumber from RemoteImage RI) " +
            "\t\t\t) TI " +
            "\tgroup by TI.ScannerId " +
            ") IM ON IM.name=WS.ScannerID";

        /// <summary>
        /// Shared by every instance and by the static helpers; it must be set before any query, or
        /// lookups on it throw NullReferenceException.
        /// </summary>
        public static List<ConnectionStrItem> ConnectionStrings;

        /// <summary>
        /// Setting null restores the built-in SQL, so a custom query can be swapped in per instance
        /// and cleared again.
        /// </summary>
        public string ClusterQuery { get => clusterQuery ?? TransferAndAwaitingSQL; set => clusterQuery = value; }
        public string WorkstationQuery { get => workstationQuery ?? WorkstationSQL; set => workstationQuery = value; }

        private string clusterQuery;
        private string workstationQuery;

        /// <summary>
        /// Takes a list position, not an Id. Returns 0 on success and -1 on any failure, including
        /// a bad position or a disabled entry, after writing the message to the console.
        /// </summary>
        public static int ExecuteUpdateWorkstationQuery(int index) {
            try
            {
                using (IDbConnection c = ConnectionForCluster(index, true))
                {
                    c.Execute(WSUpdateWSProcedureSQL);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(String.Format("Exception {0}",e.Message));
                return -1;
            }
            return 0;

        }

        public AutoscanClusterSQL()
        {

        }


        /// <summary>
        /// An id below 1 returns all rows; otherwise a one-element array with the first match.
        /// First throws when nothing matches, and the catch turns that, like any query error, into
        /// null.
        /// </summary>
        private Workstation[] QueryWorkstations(IDbConnection db, int id = 0)
        {
            try
            {
                var qw = db.Query<Workstation>(WorkstationQuery, buffered: true);
                if (id < 1) return qw.ToArray();
                return new Workstation[] { qw.First(w => w.id == id) };
            }
            catch (Exception e)
            {
                Console.WriteLine(String.Format("Exception: {0}", e.Message));
                return null;
            }
        }

        /// <summary>
        /// Replaces the static list, so this affects all instances.
        /// </summary>
        public AutoscanClusterSQL(List<ConnectionStrItem> connectionStrings)
        {
            ConnectionStrings = connectionStrings;
        }

        /// <summary>
        /// With index true, clusterId is a list position checked against the bounds; otherwise it
        /// is matched against Id, and SingleOrDefault throws if two enabled entries share it. Both
        /// paths throw for a disabled entry. The connection is returned unopened; Dapper opens and
        /// closes it per call.
        /// </summary>
        static IDbConnection ConnectionForCluster(int clusterId, Boolean index = false)
        {

            string connStr = "";
            if (index)
            {
                if (clusterId < 0 || clusterId >= ConnectionStrings.Count) throw new ArgumentOutOfRangeException(String.Format("Connection ID {0} does not exist", clusterId));

                if (ConnectionStrings[clusterId].Enabled)
                {
                    connStr = ConnectionStrings[clusterId].ConnectionString;
                }
                else throw new Exception(String.Format("Connection ID {0} is not available",clusterId));
            }
            else
            {
                var cs = ConnectionStrings.Where(c => ((c.Id == clusterId)&&c.Enabled)).SingleOrDefault();
                if (cs == null || cs.ConnectionString == null) throw new VersionNotFoundException(String.Format("Cluster id {0} not found or inaccessible", clusterId));
                connStr = cs.ConnectionString;
            }
            return new SqlConnection(connStr);
        }

        /// <summary>
        /// Example: Dashboard passes position 0, so the result gets id 1 and the first entry's
        /// name, matching the Id the initialiser gave it. Any exception, including a query that
        /// returns no row and so leaves c null, yields null.
        /// </summary>
        private Cluster ClusterById(int id, bool index)
        {
            try
            {
                using (IDbConnection db = ConnectionForCluster(id, index))
                {
                    var c = db.Query<Cluster>(ClusterQuery, buffered: true).SingleOrDefault();
                    if (index)
                    {
                        c.id = id + 1;
                        c.name = ConnectionStrings[id].Name;
                    }
                    else
                    {
                        c.id = id;
                        // The name of the enabled entry with this Id, which gave the connection.
                        c.name = ConnectionStrings.Single(s => s.Id == id && s.Enabled).Name;
                    }
                    // Reuses the same connection; if the workstation query fails, workstations
                    // stays null while the cluster is still returned.
                    c.workstations = QueryWorkstations(db, 0);
                    return c;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(String.Format("Exception: {0}", e.Message));
                return null;
            }
        }

        public Cluster ClusterById(int id)
        {
            return ClusterById(id, false);
        }


        public List<string> Clusters()
        {
            // Lists every entry in list order, disabled ones included.
            return ConnectionStrings.Select(c=>c.Name).ToList();
        }

        public DashBoard Dashboard()
        {
            DashBoard d = new DashBoard();
            // One slot per entry; a disabled or failing cluster leaves its slot null, so positions
            // still match the list.
            d.Clusters = new Cluster[ConnectionStrings.Count];
            for (int c = 0; c < ConnectionStrings.Count; c++)
            {
                d.Clusters[c] = ClusterById(c, true);
            }
            return d;
        }

        public Workstation WorkstationById(int id, int workstationId)
        {
            // ConnectionForCluster throws here with no catch. A workstationId below 1 makes
            // QueryWorkstations return all rows, and Single then throws unless there is exactly
            // one; a missing id yields null.
            using (IDbConnection db = ConnectionForCluster(id, false))
            {
                return QueryWorkstations(db, workstationId)?.Single();
            }
        }

        public List<string> Workstations(int clusterId)
        {
            using (IDbConnection db = ConnectionForCluster(clusterId, false))
            {
                // A failed query gives null here instead of throwing.
                return QueryWorkstations(db)?.Select(w => w.name).ToList();
            }
        }
    }
}
