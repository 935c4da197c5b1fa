namespace SyncAzureCloud
{
    partial class ProjectInstaller
    {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        private System.ServiceProcess.ServiceProcessInstaller SyncAzureCloudProcessInstaller1;
        private System.ServiceProcess.ServiceInstaller SyncAzureCloudInstaller1;

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.SyncAzureCloudProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
            this.SyncAzureCloudInstaller1 = new System.ServiceProcess.ServiceInstaller();
            // 
            // SyncAzureCloudProcessInstaller1
            // 
            this.SyncAzureCloudProcessInstaller1.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.SyncAzureCloudProcessInstaller1.Password = null;
            this.SyncAzureCloudProcessInstaller1.Username = null;
            // 
            // SyncAzureCloudInstaller1
            // 
            this.SyncAzureCloudInstaller1.Description = "Azure Cloud Integration Module for PrileVan";
            this.SyncAzureCloudInstaller1.DisplayName = "PrileVan Azure Cloud Integration";
            this.SyncAzureCloudInstaller1.ServiceName = "PrileVan Azure Cloud Integration";
            this.SyncAzureCloudInstaller1.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            this.SyncAzureCloudInstaller1.AfterInstall += new System.Configuration.Install.InstallEventHandler(this.SyncAzureCloudInstaller1_AfterInstall);
            this.SyncAzureCloudInstaller1.AfterUninstall += new System.Configuration.Install.InstallEventHandler(this.SyncAzureCloudInstaller1_AfterUninstall);
            this.SyncAzureCloudInstaller1.BeforeUninstall += new System.Configuration.Install.InstallEventHandler(this.SyncAzureCloudInstaller1_BeforeUninstall);
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.SyncAzureCloudProcessInstaller1,
            this.SyncAzureCloudInstaller1});

        }

        #endregion
    }
}
