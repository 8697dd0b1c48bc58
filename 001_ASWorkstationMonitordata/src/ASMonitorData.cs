/*
 * Plain data types nested as DashBoard, then a Cluster array, then Workstation arrays; none has
 * behaviour, and the array fields stay null until assigned.
 */
namespace ASWorkstationMonitor.data
{
    //
    // Structures
    //
    public class Workstation
    {
        /// <summary>
        /// Dapper fills these by column name, ignoring case, so renaming a property breaks mapping
        /// from the workstation query.
        /// </summary>
        public int id { get; set; }
        public string name { get; set; }
        public int awaitingBackup { get; set; }
        public int awaitingUpload { get; set; }
        public int ageInSeconds { get; set; }
        public int UpdateAgeInSeconds { get; set; }
        public WorkstationType workstationType { get; set; }
    }

    public class Cluster
    {
        public int id { get; set; }
        public string name { get; set; }
        public int awaitingLIS { get; set; }
        public int transferring { get; set; }
        public Workstation[] workstations;
    }

    public class DashBoard
    {
        public Cluster[] Clusters;
    }

    public enum WorkstationType
    {
        MediaServer,
        Scanner
    }
}
