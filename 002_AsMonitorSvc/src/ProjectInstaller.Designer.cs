using System.ServiceProcess;
using System.Configuration.Install;
using System.ComponentModel;

namespace AsMonitorSvc
{
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        /// <summary>Required designer variable.</summary>
        private IContainer components;

        private ServiceProcessInstaller AsMonitorserviceProcessInstaller;
   
        private ServiceInstaller AutoScanServiceInstaller;

        public ProjectInstaller()
        {
            InitializeComponent();
        }

        #region Component Designer generated code

        /// <summary>Clean up any resources being used.</summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>Required method for Designer support - do not modify
        ///     the contents of this method with the code editor.</summary>
        private void InitializeComponent()
        {
            this.AsMonitorserviceProcessInstaller = new ServiceProcessInstaller();
            this.AutoScanServiceInstaller = new ServiceInstaller();
            // 
            // AsMonitorserviceProcessInstaller
            // 
            this.AsMonitorserviceProcessInstaller.Password = null;
            this.AsMonitorserviceProcessInstaller.Username = null;
            // 
            // AutoScanServiceInstaller
            // 
            this.AutoScanServiceInstaller.Description = "A Remote Monitoring Service For Autoscan";
            this.AutoScanServiceInstaller.DisplayName = "Autoscan Monitor Service";
            this.AutoScanServiceInstaller.ServiceName = "AsMonitorService";
            this.AutoScanServiceInstaller.StartType = ServiceStartMode.Automatic;
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new Installer[] {
this.AsMonitorserviceProcessInstaller,this.AutoScanServiceInstaller});
        }
        #endregion
    }
}
