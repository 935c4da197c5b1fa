/*
 * Installer hooks that keep three config files across a reinstall by parking them in the parent of
 * the install folder. Before uninstall the files are copied up to the parent. After uninstall the
 * install folder is emptied except for the executable. After install, tmp and logs folders are
 * created, and any parked copies are moved back down and removed from the parent. Both folder
 * paths are derived from the assemblyPath install parameter.
 */
using System;
using System.Configuration.Install;
using System.IO;
using SyncAzureCloud.Core;


namespace SyncAzureCloud
{
    [System.ComponentModel.RunInstaller(true)]
    public partial class ProjectInstaller : Installer
    {
        /// <summary>
        /// Each name starts with a backslash, so it can be appended directly to a folder path
        /// without adding a separator.
        /// </summary>
        private readonly string connectionName = @"\azureconnection.config";
        private readonly string configName = @"\syncazurecloud.config";
        private readonly string keyName = @"\AZURESYNC.key";
        private readonly string exeName = "SyncAzureCloud.exe";

        /// <summary>
        /// Default constructor
        /// </summary>
        public ProjectInstaller()
        {
            InitializeComponent();
        }

        private void SyncAzureCloudInstaller1_AfterInstall(object sender, InstallEventArgs e)
        {
            CreateFolder("tmp");
            CreateFolder("logs");
            // The folders are created first. The copy step then restores any configs that were
            // parked in the parent folder.
            CopyConfigFilesFromRootToApp();
        }

        private void SyncAzureCloudInstaller1_AfterUninstall(object sender, InstallEventArgs e)
        {
            DeleteFilesUninstall();
        }

        private void SyncAzureCloudInstaller1_BeforeUninstall(object sender, InstallEventArgs e)
        {
            // This must run before the files are removed, so the current configs survive in the
            // parent folder for the next install.
            CopyConfigFilesFromAppToRoot();
        }

        /// <summary>
        /// Copy config from parent folder to subfolder
        /// </summary>
        private void CopyConfigFilesFromRootToApp()
        {
            string keySource = InstallationRootPath() + keyName;
            string configSource = InstallationRootPath() + configName;
            string connectionSource = InstallationRootPath() + connectionName;
            string configDest, connectionDest, keyDest;

            if (File.Exists(configSource))
            {
                configDest = InstallationPath() + configName;
                // Unlike the other two files, the config file is copied through
                // ConfigManager.CopyData rather than File.Copy.
                ConfigManager.CopyData(configSource, configDest);
                // Removing the parked copy means a later install, with no uninstall in between,
                // finds nothing to restore.
                File.Delete(configSource);
            }

            if (File.Exists(connectionSource))
            {
                connectionDest = InstallationPath() + connectionName;
                File.Copy(connectionSource, connectionDest, true);
                File.Delete(connectionSource);
            }

            if (File.Exists(keySource))
            {
                keyDest = InstallationPath() + keyName;
                File.Copy(keySource, keyDest, true);
                File.Delete(keySource);
            }
        }

        /// <summary>
        /// Copy config from subfolder to parent folder
        /// </summary>
        private void CopyConfigFilesFromAppToRoot()
        {
            //DEST
            string keyDest = InstallationRootPath() + keyName;
            string configDest = InstallationRootPath() + configName;
            string connectionDest = InstallationRootPath() + connectionName;


            //SOURCE
            string keySource = InstallationPath() + keyName;
            string configSource = InstallationPath() + configName;
            string connectionSource = InstallationPath() + connectionName;

            // The copies overwrite any earlier ones, and the sources are left in place because the
            // after-uninstall step empties the install folder anyway.
            if (File.Exists(configSource))
            {
                File.Copy(configSource, configDest, true);
            }

            if (File.Exists(connectionSource))
            {
                File.Copy(connectionSource, connectionDest, true);
            }

            if (File.Exists(keySource))
            {
                File.Copy(keySource, keyDest, true);
            }
        }

        /// <summary>
        /// Delete files and folder only when uninstall service
        /// </summary>
        private void DeleteFilesUninstall()
        {
            string instalationFolder = InstallationPath();
            DirectoryInfo di = new DirectoryInfo(instalationFolder);

            foreach (FileInfo file in di.EnumerateFiles())
            {
                //Avoid delete instalation file when uninstall application
                if (file.Name != exeName)
                {
                    file.Delete();
                }
            }

            foreach (DirectoryInfo dir in di.EnumerateDirectories())
            {
                // Subfolders such as tmp and logs are deleted recursively, together with their
                // contents.
                dir.Delete(true);
            }
        }

        /// <summary>
        /// Get instalation path where service has been installed
        /// </summary>
        /// <returns>Instalation  path</returns>
        private string InstallationPath()
        {
            string instalationPath = Context.Parameters["assemblyPath"];
            // Strips the file name, so C:\Apps\Sync\SyncAzureCloud.exe gives C:\Apps\Sync. If the
            // path has no backslash, LastIndexOf returns -1 and Substring throws.
            return instalationPath.Substring(0, instalationPath.LastIndexOf('\\'));
        }

        /// <summary>
        /// Get parent folder where service has been installed
        /// </summary>
        /// <returns>Instalation parent path</returns>
        private string InstallationRootPath()
        {
            string instalationPath = InstallationPath();
            // Strips one more segment, so C:\Apps\Sync becomes C:\Apps, the folder where configs
            // are parked across an uninstall.
            return instalationPath.Substring(0, instalationPath.LastIndexOf('\\'));
        }

        /// <summary>
        /// Create folder inside the installation folder
        /// </summary>
        private void CreateFolder(string folderName)
        {
            string directoryPath = InstallationPath() + @"\" + folderName;

            // An existing folder and its contents are left as they are on a reinstall.
            if (!Directory.Exists(directoryPath))
            {
                Directory.CreateDirectory(directoryPath);
            }
        }
    }
}
