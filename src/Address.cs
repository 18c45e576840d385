/*
 * Rewrites a server's address, ports and protocol into the configuration files of a service
 * installation, and removes per-user ClickOnce traces of the management console. An Address
 * instance holds the install path, the address, both ports as strings, the URL scheme and an
 * optional log path. SetServiceAddressOnServer stops the service, opens both ports in the Windows
 * firewall, then updates the service config, the console URL shortcut, the client package and the
 * reports web.config in that order, and restarts the service in a finally block. ClearConsole
 * closes the console process and walks each user hive under HKEY_USERS, deleting the console's
 * uninstall entry, shortcuts, deployment registry keys and cached files found through its public
 * key tokens. EnableSSLPort binds a certificate to a port and drops URL reservations through
 * httpcfg or netsh, logging each command through LogMessage.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using Microsoft.Win32;
using DALRITRO.Common;

namespace DALRITRO.AddressManagement
{
    /// <summary>
    /// Every path it touches is built from the service path given to the constructor, and every URL
    /// it writes uses the stored scheme, address and ports. No call changes these values after
    /// construction, so one instance writes the same settings each time it is used.
    /// </summary>
    public class Address
    {
        /// <summary>
        /// Install root of the service. Config files, the shortcut and the client package are found
        /// under it, and GetDatabaseDisk returns the drive root of this path.
        /// </summary>
        private string _servicePath;
        /// <summary>
        /// Kept as a string because most consumers take text: the firewall rule name, the shortcut
        /// URL and SetAdminPort. ConfigService parses it back to int for SetCommSettings.
        /// </summary>
        private string _webPort;
        private string _serviceAddress;
        private string _servicePort;
        /// <summary>
        /// Set to true by the full constructor. SetServiceAddressOnServer throws
        /// MessageIllegalOperation when this is false.
        /// </summary>
        private bool _isModifyOnServer;

        /// <summary>
        /// Passes null as the log file, so LogMessage writes to the event log for instances built
        /// this way.
        /// </summary>
        public Address(string servicePath, int apachePort, string serviceAddress, int servicePort, bool useHttps)
            : this(servicePath, apachePort, serviceAddress, servicePort, useHttps, null)
        {
        }

        #region Constant strings

        /// <summary>
        /// DeleteAllUserClickOnceShortcut lowercases this and matches it as a substring of each
        /// uninstall entry's DisplayName.
        /// </summary>
        private const string ApplicationName = "Draberia Management Console";
        /// <summary>
        /// Either "https" or "http". It becomes the scheme of the shortcut URL, the client
        /// remoteHost and the reports remoteHost.
        /// </summary>
        private string _protocol;
        /// <summary>
        /// Null or empty sends LogMessage output to the event log. Otherwise lines are appended to
        /// this file.
        /// </summary>
        private string _logFile;

        #region Error messages

        /// <summary>
        /// Exception texts. Each configuration step throws one of them, mostly wrapping the
        /// underlying exception as the inner exception, so the caller sees which setting failed.
        /// </summary>
        private string MessageIllegalOperation = "Illegal Operation.";
        private string MessageCannotFindServiceConfigurationFile = "Cannot find the service configuration file.";
        private string MessageCannotFindServiceHostSetting = "Cannot find the ServiceHost setting.";
        private string MessageCannotFindPortSetting = "Cannot find the Port setting.";
        private string MessageCannotFindWebPortSetting = "Cannot find the WebPort setting.";
        private string MessageCannotFindSystemDiskSetting = "Cannot find the SystemDisk setting.";
        private string MessageCannotFindDatabaseDiskSetting = "Cannot find the DatabaseDisk setting.";
        private string MessageCannotFindConsoleURLShortcut = "Cannot find the console url shortcut.";
        private string MessageCannotFindSccommConfigurationFile = "Cannot find the sccomm configuration file.";
        private string MessageCannotFindServiceAddressSetting = "Cannot find the service address setting.";
        private string MessageCannotFindClientInstallationFile = "Cannot find the client installation file.";
        private string MessageCannotFindReportConfigurationFile = "Cannot find the report configuration file.";
        private string MessageCannotFindRemoteHostSetting = "Cannot find the remoteHost setting.";
        private string MessageCannotFindCharImageHandlerSetting = "Cannot find the ChartImageHandler setting.";
        /// <summary>
        /// ConfigService throws this when either stored port string fails int.TryParse.
        /// </summary>
        private string MessageCannotParsePortNumber = "The port number must be a number between 0 and 65535";

        #endregion

        #endregion

        /// <summary>
        /// The ports are stored through int.ToString, so an apachePort of 8080 is kept as "8080".
        /// </summary>
        public Address(string servicePath, int apachePort, string serviceAddress, int servicePort, bool useHttps, string logFile)
        {
            _servicePath = servicePath;
            _webPort = apachePort.ToString();
            _serviceAddress = serviceAddress;
            _servicePort = servicePort.ToString();
            _isModifyOnServer = true;
            // The scheme is chosen once here. Every URL written later reuses it, so the client,
            // console and reports all switch between http and https together.
            _protocol = useHttps ? "https" : "http";
            _logFile = logFile;
        }

        /// <summary>
        /// Stops the service, sleeps 20 * 1000 ms (20 seconds), then starts it again. The method is
        /// static and uses no instance fields.
        /// </summary>
        public static void RestartService()
        {
            Utility.StopService("mbMgmtSvc");
            Thread.Sleep(20 * 1000);
            Utility.StartService("mbMgmtSvc");
        }

        /// <summary>
        /// Set service address on server to each files and restart service
        /// </summary>
        /// <param name="isInstall">indicated the call from install or admin panel</param>
        /// <param name="errorMessage">error message</param>
        /// <returns>success or not</returns>
        public bool SetServiceAddressOnServer(bool isInstall, out string errorMessage)
        {
            // The out parameter is assigned before the guard below. This makes it set even when
            // the method throws immediately.
            errorMessage = string.Empty;
            // Guards the whole rewrite. An instance whose flag is false never stops the service or
            // touches any file.
            if (!_isModifyOnServer)
                throw new Exception(MessageIllegalOperation);

            // Stop service
            Utility.StopService("mbMgmtSvc");

            // Declared outside the try block so it can be returned after the finally block runs.
            // If any Config step throws, the service is still started and the exception
            // propagates; the return is then never reached.
            bool configFirewellResult;
            try
            {
                // Config firowell
                configFirewellResult = ConfigFirewell(out errorMessage);

                // Config services
                ConfigService(isInstall);

                // Config console
                ConfigConsole();

                // config console url shortcut
                ConfigConsoleUrlShortcut();

                // Config client
                ConfigClient(isInstall);

                // Config reports
                ConfigReports();
            }
            finally
            {
                // Restart service, also when a step throws
                Utility.StartService("mbMgmtSvc");
            }

            // Only the firewall outcome is reported here, and the other steps signal failure by
            // throwing. A false result therefore means the config files were still rewritten but
            // at least one port rule could not be found or added.
            return configFirewellResult;
        }

        /// <summary>
        /// Set service address on server to each files and restart service
        /// </summary>
        /// <param name="isInstall">indicated the call from install or admin panel</param>
        public void SetServiceAddressOnServer(bool isInstall)
        {
            // Drops the firewall message, so a firewall failure goes unnoticed by callers of this
            // overload. Exceptions from the other steps still propagate.
            string errorMeesage;
            SetServiceAddressOnServer(isInstall, out errorMeesage);
        }

        /// <summary>
        /// Clear all files in user mode of console.
        /// </summary>
        public void ClearConsole()
        {
            // Closes the running console first, then removes its installed per-user pieces.
            CloseConsole();
            DeleteAllUserClickOnceShortcut(ApplicationName);
        }

        #region private block

        /// <summary>
        /// Calls SetPortOnFirewell for both ports even when the first one fails, so each port gets
        /// its own attempt. The result is false if either call fails, and only then is errorMessage
        /// filled.
        /// </summary>
        private bool ConfigFirewell(out string errorMessage)
        {
            bool result = true;

            errorMessage = string.Empty;

            if (!SetPortOnFirewell(_servicePort))
                result = false;

            if (!SetPortOnFirewell(_webPort))
                result = false;

            if (!result)
                errorMessage = "Failed to configure Windows firewall for service ports. Console and client may not be able to access this server.";

            return result;
        }

        /// <summary>
        /// Uses the port number itself as the rule name. For port "8443" it first runs netsh
        /// advfirewall firewall show rule name="8443"; exit code 0 counts as done without checking
        /// what the existing rule allows. Otherwise it adds an inbound TCP allow rule named "8443"
        /// for localport 8443 on any profile, and returns whether that netsh run exited with 0.
        /// </summary>
        private static bool SetPortOnFirewell(string port)
        {
            const string fileName = "netsh";
            string parm = @"advfirewall firewall show rule name=""{0}""";

            if (Utility.ExecuteProgramWithExitCode(fileName, string.Format(parm, port)) == 0)
                return true;

            parm = @"advfirewall firewall add rule name=""{0}"" dir=IN protocol=TCP localport={0} profile=ANY action=ALLOW";

            return Utility.ExecuteProgramWithExitCode(fileName, string.Format(parm, port)) == 0;
        }

        /// <summary>
        /// Rewrites the service's own configuration through ServiceConfigFileHelper. Each setter
        /// sits in its own try block so the thrown message names the setting that failed. Settings
        /// written before a failure stay as written in the helper. Disk locations and the last
        /// server address are written only when isInstall is true.
        /// </summary>
        private void ConfigService(bool isInstall)
        {
            ServiceConfigFileHelper mbMgmtSvcConfigFileHelper;
            int servicePort;
            int webPort;

            try
            {
                // A helper that cannot be built for _servicePath is reported as a missing
                // configuration file, with the cause as inner exception.
                mbMgmtSvcConfigFileHelper = new ServiceConfigFileHelper(_servicePath);
            }
            catch (Exception e)
            {
                throw new Exception(MessageCannotFindServiceConfigurationFile, e);
            }

            // Parse port as int as would happen in ServiceConfigFileHelper anyway
            if (!int.TryParse(_servicePort, out servicePort) || !int.TryParse(_webPort, out webPort))
            {
                // Both strings come from int.ToString in the constructor, so this is reached only
                // if the fields hold text that is not a whole number.
                throw new Exception(MessageCannotParsePortNumber);
            }

            // Update schema to ServiceConfigFileHelper
            try
            {
                // SetCommSettings takes the parsed ints, while SetClientCommPort and SetAdminPort
                // below take the raw strings.
                mbMgmtSvcConfigFileHelper.SetCommSettings(_protocol, _serviceAddress, servicePort, webPort);
            }
            catch (Exception e)
            {
                throw new Exception(MessageCannotFindServiceHostSetting, e);
            }

            // Update Port to ServiceConfigFileHelper
            try
            {
                mbMgmtSvcConfigFileHelper.SetClientCommPort(_servicePort);
            }
            catch (Exception e)
            {
                throw new Exception(MessageCannotFindPortSetting, e);
            }

            // Update WebPort to ServiceConfigFileHelper
            try
            {
                mbMgmtSvcConfigFileHelper.SetAdminPort(_webPort);
            }
            catch (Exception e)
            {
                throw new Exception(MessageCannotFindWebPortSetting, e);
            }

            // On install the system drive root and the drive root of the service path are both
            // recorded, for example "C:\" and "D:\" when the service lives on D:.
            if (isInstall)
            {
                string disk = GetSystemDisk();
                // Update SystemDisk to ServiceConfigFileHelper
                try
                {
                    mbMgmtSvcConfigFileHelper.SetSystemDisk(disk);
                }
                catch (Exception e)
                {
                    throw new Exception(MessageCannotFindSystemDiskSetting, e);
                }

                string path = GetDatabaseDisk();
                // Update DatabaseDisk to ServiceConfigFileHelper
                try
                {
                    mbMgmtSvcConfigFileHelper.SetDatabaseDisk(path);
                }
                catch (Exception e)
                {
                    throw new Exception(MessageCannotFindDatabaseDiskSetting, e);
                }
            }

            // The previous server address is stamped only during install. An admin-panel change
            // leaves the stored last address as it was.
            if (isInstall)
                mbMgmtSvcConfigFileHelper.SetLastServerAddress(_serviceAddress, servicePort, webPort);
        }

        /// <summary>
        /// The console step only ends a process named "mee-console-setup" through
        /// Utility.CloseProcess. No console file is edited here.
        /// </summary>
        private void ConfigConsole()
        {
            // Kill console GUI app if running
            Utility.CloseProcess("mee-console-setup");
        }

        private void ConfigConsoleUrlShortcut()
        {
            string consoleURLShortcut = Path.Combine(_servicePath, "Install Console.url");
            if (!File.Exists(consoleURLShortcut))
                throw new Exception(MessageCannotFindConsoleURLShortcut);

            // Update *.url->URL config file
            Utility.ReplaceSpecialText(consoleURLShortcut, @"(URL=)https?://[^/]+(/)", @"${1}" + _protocol + "://" + _serviceAddress + ":" + _webPort + @"${2}");
        }

        /// <summary>
        /// Points the client package template at this server, then refreshes the version file that
        /// ships next to the client installer.
        /// </summary>
        private void ConfigClient(bool isInstall)
        {
            // Template configuration copied into client packages. Its absence stops the step
            // before any file is written.
            string sccommFilePath = Path.Combine(_servicePath, @"PackageTemplate\SCComm.xml");
            if (!File.Exists(sccommFilePath))
                throw new Exception(MessageCannotFindSccommConfigurationFile);

            XmlDocument sccommDoc = new XmlDocument();
            sccommDoc.Load(sccommFilePath);

            bool isModified = false;
            // Needs configuration/appSettings elements in the document. The check reads the key
            // attribute of every add element it passes, so those elements need a key attribute.
            foreach (XmlNode node in sccommDoc["configuration"]["appSettings"])
            {
                if (node.Name == "add" &&
                    node.Attributes.GetNamedItem("key").Value == "remoteHost")
                {
                    node.Attributes.GetNamedItem("value").Value = string.Format("{0}://{1}:{2}/SCClientService/", _protocol, _serviceAddress, _servicePort);
                    isModified = true;
                    // Only the first remoteHost entry is updated.
                    break;
                }
            }
            // Throws before saving, so a template without a remoteHost entry stays unchanged on
            // disk.
            if (!isModified)
                throw new Exception(MessageCannotFindServiceAddressSetting);
            
            // The XML is saved before the installer check below. A missing coreinst.exe therefore
            // still leaves SCComm.xml updated while the step throws.
            sccommDoc.Save(sccommFilePath);

            // overwrite client version file
            string clientInstallFilePath = Path.Combine(_servicePath, @"PackageTemplate\coreinst.exe");
            if (!File.Exists(clientInstallFilePath))
                throw new Exception(MessageCannotFindClientInstallationFile);

            // ClientVersion.txt gets two lines: the installer's file version, trimmed, then its
            // last write time in UTC. The time uses the "u" universal sortable pattern under en-US
            // culture, so it reads as "yyyy-MM-dd HH:mm:ssZ" whatever the machine's culture. The
            // text is written with Encoding.Default.
            FileVersionInfo clientFileVersionInfo = FileVersionInfo.GetVersionInfo(clientInstallFilePath);
            if (clientFileVersionInfo != null)
            {
                FileInfo clientFileInfo = new FileInfo(clientInstallFilePath);
                if (clientFileInfo != null)
                {
                    File.WriteAllText(Path.Combine(_servicePath, @"PackageTemplate\ClientVersion.txt"),
                        clientFileVersionInfo.FileVersion.Trim() + Environment.NewLine +
                            clientFileInfo.LastWriteTimeUtc.ToString("u", CultureInfo.GetCultureInfo("en-US")), Encoding.Default);
                }
            }
        }

        /// <summary>
        /// Updates the reports web application's web.config. Both keys must be found before the
        /// file is saved.
        /// </summary>
        private void ConfigReports()
        {
            // The web.config under WebApp must exist, or the step throws before loading anything.
            string reportsConfigFilePath = Path.Combine(_servicePath, @"WebApp\web.config");
            if (!File.Exists(reportsConfigFilePath))
                throw new Exception(MessageCannotFindReportConfigurationFile);

            XmlDocument reportsConfigDoc = new XmlDocument();
            reportsConfigDoc.Load(reportsConfigFilePath);

            // revert the setting
            bool isModified = false;
            foreach (XmlNode node in reportsConfigDoc["configuration"]["appSettings"])
            {
                if (node.Name == "add" &&
                    node.Attributes.GetNamedItem("key").Value == "remoteHost")
                {
                    node.Attributes.GetNamedItem("value").Value = string.Format("{0}://127.0.0.1:{1}/SCWebService/", _protocol, _servicePort);
                    isModified = true;
                    break;
                }
            }
            if (!isModified)
                throw new Exception(MessageCannotFindRemoteHostSetting);

            // The flag is reset so the second search reports its own key independently of the
            // first.
            isModified = false;
            foreach (XmlNode node in reportsConfigDoc["configuration"]["appSettings"])
            {
                if (node.Name == "add" &&
                    node.Attributes.GetNamedItem("key").Value == "ChartImageHandler")
                {
                    // Path.Combine keeps the trailing backslash of "Temp\". With _servicePath
                    // C:\Svc the value becomes
                    // "storage=file;timeout=20;dir=C:\Svc\Temp\;privateImages=false;".
                    node.Attributes.GetNamedItem("value").Value = @"storage=file;timeout=20;dir=" + Path.Combine(_servicePath, @"Temp\") + ";privateImages=false;";
                    isModified = true;
                    break;
                }
            }
            if (!isModified)
                throw new Exception(MessageCannotFindCharImageHandlerSetting);

            // A single save after both edits. If either key is missing the method throws first,
            // and web.config stays untouched.
            reportsConfigDoc.Save(reportsConfigFilePath);
        }

        /// <summary>
        /// Ends the running console, located by the name "Management Console" through
        /// Utility.CloseProcess.
        /// </summary>
        private void CloseConsole()
        {
            Utility.CloseProcess("Management Console");
        }

        /// <summary>
        /// Finds the local application data folder and deletes its Apps\2.0 tree recursively. When
        /// the folder's own name lacks "local", its parent is used instead. For example, "...\Local
        /// Settings\Application Data" becomes "...\Local Settings", while "...\AppData\Local" is
        /// kept as is. Nothing is deleted if the folder does not exist.
        /// </summary>
        private void ClearFiles()
        {
            string path = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            DirectoryInfo di = new DirectoryInfo(path);
            if (di.Name.ToLower().IndexOf("local") == -1)
                path = di.Parent.FullName;

            path = Path.Combine(path, @"Apps\2.0");
            if (Directory.Exists(path))
                Directory.Delete(path, true);
        }

        /// <summary>
        /// Opens the current user's SideBySide\2.0 key for writing and removes the subtree named
        /// "2.0" below it. The false argument keeps DeleteSubKeyTree from throwing when that child
        /// is absent.
        /// </summary>
        private void ClearReg()
        {
            using (
                RegistryKey deployKey = Registry.CurrentUser.OpenSubKey(
                    @"Software\Classes\Software\Microsoft\Windows\CurrentVersion\Deployment\SideBySide\2.0", true))
            {
                if (deployKey != null)
                    deployKey.DeleteSubKeyTree("2.0", false);
            }
        }

        /// <summary>
        /// Searches below key's children for grandchildren whose names contain token at a position
        /// after the first character. A match is deleted with its whole subtree. For a name that
        /// does not match, the search runs again with that child as the root, so it reaches one
        /// level deeper. For example, a name "app_1a2b_x" with token "1a2b" has the token at index
        /// 4 and is deleted.
        /// </summary>
        private void DeleteAllDependencyKey(RegistryKey key, string token)
        {
            // A key without children ends that branch of the recursion.
            string[] names = key.GetSubKeyNames();
            if (names == null || names.Length == 0)
                return;

            foreach (string name in names)
            {
                // The opened subkey is kept open while DeleteAllDependencyKey recurses into it.
                using (RegistryKey subKey = key.OpenSubKey(name, RegistryKeyPermissionCheck.ReadWriteSubTree))
                {
                    string[] subKeys = subKey.GetSubKeyNames();
                    if (subKeys == null || subKeys.Length == 0)
                        continue;

                    foreach (string subKeyName in subKeys)
                    {
                        // The test is IndexOf > 0, so a name that begins with token does not count
                        // as a match.
                        if (subKeyName.IndexOf(token, StringComparison.CurrentCultureIgnoreCase) > 0)
                            subKey.DeleteSubKeyTree(subKeyName);
                        else
                            DeleteAllDependencyKey(subKey, token);
                    }
                }
            }
        }

        /// <summary>
        /// Walks a directory tree. Files whose full path contains token after the first character
        /// are deleted, and matching subdirectories are removed recursively. Any other subdirectory
        /// is searched the same way. The test runs on full paths from GetFiles and GetDirectories,
        /// so a token inside the starting path itself also counts.
        /// </summary>
        private void DeleteAllDependencyFile(string path, string token)
        {
            string[] subDirs = Directory.GetDirectories(path);
            string[] files = Directory.GetFiles(path);

            if (files != null)
            {
                foreach (string file in files)
                {
                    if (file.IndexOf(token, StringComparison.CurrentCultureIgnoreCase) > 0)
                        File.Delete(file);
                }
            }

            if (subDirs != null)
            {
                foreach (string subDir in subDirs)
                {
                    if (subDir.IndexOf(token, StringComparison.CurrentCultureIgnoreCase) > 0)
                        Directory.Delete(subDir, true);
                    else
                        DeleteAllDependencyFile(subDir, token);
                }
            }
        }

        /// <summary>
        /// Scans the current user's Uninstall entries. The first entry whose ShortcutAppId value
        /// contains token after the first character is deleted, and the scan stops. A missing
        /// Uninstall key means nothing happens.
        /// </summary>
        private void RemoveAddRemoveProgramIcon(string token)
        {
            using (RegistryKey rkUserInstall = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall", true))
            {
                if (rkUserInstall != null)
                {
                    string[] names = rkUserInstall.GetSubKeyNames();
                    for (int i = 0; i < names.Length; i++)
                    {
                        object obj = rkUserInstall.OpenSubKey(names[i], true).GetValue("ShortcutAppId");
                        if (obj != null && obj.ToString().IndexOf(token, StringComparison.CurrentCultureIgnoreCase) > 0)
                        {
                            rkUserInstall.DeleteSubKey(names[i], false);
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the drive root of the system folder, for example "C:\". ConfigService writes it
        /// on install.
        /// </summary>
        private string GetSystemDisk()
        {
            string path = Environment.GetFolderPath(Environment.SpecialFolder.System);
            DirectoryInfo di = new DirectoryInfo(path);
            return di.Root.Name;
        }

        /// <summary>
        /// Returns the drive root of the service path. A relative path resolves against the current
        /// directory, so it yields that directory's drive.
        /// </summary>
        private string GetDatabaseDisk()
        {
            DirectoryInfo di = new DirectoryInfo(_servicePath);
            return di.Root.Name;
        }

        /// <summary>
        /// Visits each user hive under HKEY_USERS and finds the first Uninstall entry whose
        /// DisplayName contains appName. From its DisplayIcon path it works out the profile folder,
        /// then deletes the desktop shortcut and two Start Menu folders. It gathers the ClickOnce
        /// public key tokens, deletes the matching registry keys and cached files, and finally
        /// deletes the Uninstall entry itself.
        /// </summary>
        private void DeleteAllUserClickOnceShortcut(string appName)
        {
            // Lowercased once, so the DisplayName comparison below ignores case.
            appName = appName.ToLower();
            string[] subKeys = Registry.Users.GetSubKeyNames();
            int subKeyCount = Registry.Users.SubKeyCount;
            for (int i = 0; i < subKeyCount; ++i)
            {
                // Skips the .DEFAULT hive and the *_Classes hives. Only per-user hives whose
                // Software key holds an Uninstall list are examined.
                if (subKeys[i] != @".DEFAULT" && !subKeys[i].EndsWith(@"_Classes"))
                {
                    RegistryKey key = Registry.Users.OpenSubKey(subKeys[i] + @"\Software\Microsoft\Windows\CurrentVersion\Uninstall", true);
                    if (key != null)
                    {
                        string[] names = key.GetSubKeyNames();
                        for (int j = 0; j < names.Length; ++j)
                        {
                            RegistryKey subKey = key.OpenSubKey(names[j], true);
                            object obj = subKey.GetValue(@"DisplayName");
                            // Only the first entry in a user's list that matches is processed.
                            // Every path out of this block ends the scan of that user's list.
                            if (obj != null && obj.ToString().ToLower().Contains(appName))
                            {
                                obj = subKey.GetValue(@"DisplayIcon");
                                // Without an icon path the profile cannot be found. The scan of
                                // this user stops, and the entry is left in place.
                                if (obj == null)
                                    break;

                                string path = obj.ToString();
                                int appDataIndex = path.IndexOf(@"Local Settings\Apps\2.0");
                                bool isXp = appDataIndex > 0;
                                if (appDataIndex < 0)
                                    appDataIndex = path.IndexOf(@"AppData\Local\Apps\2.0");
                                // An index of -1 (not found) or 0 (no text before it) gives no
                                // profile folder, so the entry is left in place.
                                if (appDataIndex <= 0)
                                    break;

                                path = path.Substring(0, appDataIndex);

                                string desktopPath = Path.Combine(Path.Combine(path, @"Desktop"), "Draberia Management Console.appref-ms");
                                if (File.Exists(desktopPath))
                                    Utility.DeleteFileWithNoException(desktopPath);

                                string startMenuPath;
                                // The Start Menu lives under the profile root in the older layout
                                // and under AppData\Roaming in the newer one.
                                if (isXp)
                                    startMenuPath = Path.Combine(path, @"Start Menu\Programs");
                                else
                                    startMenuPath = Path.Combine(path, @"AppData\Roaming\Microsoft\Windows\Start Menu\Programs");

                                string startMenuMeeFolderPath = Path.Combine(startMenuPath, "Draberia Enterprise Edition");
                                if (Directory.Exists(startMenuMeeFolderPath))
                                    Utility.DeleteDirectoryWithNoException(startMenuMeeFolderPath);

                                string startMenuMgmtFolderPath = Path.Combine(startMenuPath, "Draberia Management Server");
                                if (Directory.Exists(startMenuMgmtFolderPath))
                                    Utility.DeleteDirectoryWithNoException(startMenuMgmtFolderPath);

                                string mainToken = string.Empty;
                                obj = subKey.GetValue(@"UninstallString");
                                if (obj != null)
                                {
                                    // Captures everything after "PublicKeyToken=" up to the next
                                    // comma. Without a match mainToken stays empty, and no
                                    // registry or file cleanup runs.
                                    Match match = Regex.Match(obj.ToString(), @"PublicKeyToken=([^,]+)");
                                    if (match.Success)
                                        mainToken = match.Groups[1].Value;

                                    if (!string.IsNullOrEmpty(mainToken))
                                    {
                                        // Start to delete user register
                                        IList<string> tokenList = GetAllDependencyToken(subKeys[i], mainToken);
                                        // GetAllDependencyToken returns a list even when nothing
                                        // matches. The main token is appended last, so dependency
                                        // tokens are cleared first.
                                        if (tokenList == null)
                                            tokenList = new List<string>();
                                        tokenList.Add(mainToken);
                                        string[] tokens = tokenList.ToArray();

                                        // Registry traces are removed before cached files. Both
                                        // use the same token array.
                                        DeleteClickOnceKey(subKeys[i], tokens);

                                        // Start to delete user file
                                        string appsFolder = string.Empty;
                                        if (isXp)
                                            appsFolder = Path.Combine(path, @"Local Settings\Apps\2.0");
                                        else
                                            appsFolder = Path.Combine(path, @"AppData\Local\Apps\2.0");

                                        // The Apps\2.0 cache folder is picked to match the layout
                                        // detected from DisplayIcon.
                                        DeleteClickOnceFile(appsFolder, tokens);
                                    }
                                }
                                // The Uninstall entry is deleted even when no token was found. The
                                // false argument keeps a missing key from throwing.
                                key.DeleteSubKey(names[j], false);
                                break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads the user's SideBySide\2.0\Marks key. Each mark whose name does not contain
        /// mainToken is checked for a value name holding mainToken after its first character. For
        /// such a mark, the text between the first pair of underscores in the mark name is returned
        /// as a dependency token. For example, a mark "app_3f9c_x" yields "3f9c". A missing Marks
        /// key returns an empty list.
        /// </summary>
        private IList<string> GetAllDependencyToken(string sid, string mainToken)
        {
            IList<string> result = new List<string>();

            using (RegistryKey marksKey = Registry.Users.OpenSubKey(sid + @"\Software\Classes\Software\Microsoft\Windows\CurrentVersion\Deployment\SideBySide\2.0\Marks"))
            {
                if (marksKey != null)
                {
                    string[] markNames = marksKey.GetSubKeyNames();
                    if (markNames != null)
                    {
                        for (int i = 0; i < markNames.Length; ++i)
                        {
                            if (markNames[i].IndexOf(mainToken, StringComparison.CurrentCultureIgnoreCase) == -1)
                            {
                                string[] valueNames;
                                // The mark key is disposed before its value names are scanned.
                                using (RegistryKey markKey = marksKey.OpenSubKey(markNames[i]))
                                {
                                    valueNames = markKey.GetValueNames();
                                }
                                if (valueNames != null)
                                {
                                    for (int j = 0; j < valueNames.Length; ++j)
                                    {
                                        if (valueNames[j].IndexOf(mainToken, StringComparison.CurrentCultureIgnoreCase) > 0)
                                        {
                                            Match match = Regex.Match(markNames[i], @"_([^_]+)_");
                                            // A mark name with no underscore pair is skipped
                                            // without adding anything.
                                            if (!match.Success)
                                                break;

                                            result.Add(match.Groups[1].Value);
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// For each token, three passes run against the user's SideBySide\2.0 area. Matching
        /// deployment keys are deleted through DeleteAllDependencyKey. Then the first StateManager
        /// family whose LastRunVersion text contains the token is removed. Then every
        /// PackageMetadata entry left with no subkeys is deleted. The last pass does not depend on
        /// the token, so it repeats for each one.
        /// </summary>
        private void DeleteClickOnceKey(string sid, string[] tokens)
        {
            using (RegistryKey deployKey = Registry.Users.OpenSubKey(sid + @"\Software\Classes\Software\Microsoft\Windows\CurrentVersion\Deployment\SideBySide\2.0", true))
            {
                if (deployKey != null)
                {
                    foreach (string token in tokens)
                    {
                        // Start to clear all token which is belongs to selected token
                        DeleteAllDependencyKey(deployKey, token);

                        // Start to clear the caches
                        using (RegistryKey familyContextList = Registry.Users.OpenSubKey(sid + @"\Software\Classes\Software\Microsoft\Windows\CurrentVersion\Deployment\SideBySide\2.0\StateManager\Families", true))
                        {
                            if (familyContextList != null && familyContextList.SubKeyCount > 0)
                            {
                                foreach (string subKeyName in familyContextList.GetSubKeyNames())
                                {
                                    object obj;
                                    using (RegistryKey familyContext = familyContextList.OpenSubKey(subKeyName))
                                    {
                                        obj = familyContext.GetValue("LastRunVersion");
                                    }

                                    // LastRunVersion is cast to byte[], so it must be a binary
                                    // value. It is decoded with Encoding.Default before the token
                                    // is searched.
                                    if (obj != null && Encoding.Default.GetString((byte[])obj).IndexOf(token, StringComparison.CurrentCultureIgnoreCase) > 0)
                                    {
                                        familyContextList.DeleteSubKey(subKeyName, false);
                                        break;
                                    }
                                }
                            }
                        }

                        // Start to clear packages which has not any key in application list
                        using (RegistryKey subMetadataKey = Registry.Users.OpenSubKey(sid + @"\Software\Classes\Software\Microsoft\Windows\CurrentVersion\Deployment\SideBySide\2.0\PackageMetadata", true))
                        {
                            if (subMetadataKey != null && subMetadataKey.SubKeyCount > 0)
                            {
                                foreach (string metadataSubKeyName in subMetadataKey.GetSubKeyNames())
                                {
                                    int metadataSubKeyCount;
                                    using (RegistryKey metadataSubKey = subMetadataKey.OpenSubKey(metadataSubKeyName))
                                    {
                                        metadataSubKeyCount = metadataSubKey.SubKeyCount;
                                    }

                                    // Only metadata entries that are already empty are removed.
                                    // The false argument avoids an exception if one vanished in
                                    // between.
                                    if (metadataSubKeyCount == 0)
                                        subMetadataKey.DeleteSubKey(metadataSubKeyName, false);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Removes cached files and folders for each token, then for two fixed name fragments that
        /// are cleared every time. The cache folder itself is removed afterwards if
        /// Utility.GetDirectoryLength reports 0 for it.
        /// </summary>
        private void DeleteClickOnceFile(string appPath, string[] tokens)
        {
            if (tokens != null && tokens.Length > 0)
            {
                foreach (string token in tokens)
                    DeleteAllDependencyFile(appPath, token);
            }

            // Make sure we clear all update caches
            DeleteAllDependencyFile(appPath, "ipad..llib");
            DeleteAllDependencyFile(appPath, "micr..ces3");

            if (Utility.GetDirectoryLength(appPath) == 0L)
                Utility.DeleteDirectoryWithNoException(appPath);
        }

        private void EnableSSLPort(string port, bool enableUrlAcl)
        {
            string fileName;
            string parms;
            int exitCode;

            if (ClientHostInfo.GetOSName().IndexOf("xp", StringComparison.CurrentCultureIgnoreCase) > 0 || ClientHostInfo.GetOSName().IndexOf("2003", StringComparison.CurrentCultureIgnoreCase) > 0)
            {
                fileName = Path.Combine(_servicePath, @"Tools\httpcfg.exe");

                parms = "query ssl /i 0.0.0.0:" + port;
                LogMessage("MeeServer", "Launch program, filename: " + fileName + ", parm: " + parms, EventLogEntryType.Information);
                exitCode = Utility.ExecuteProgramWithExitCode(fileName, parms);
                LogMessage("MeeServer", "Program exit code: " + exitCode, EventLogEntryType.Information);

                // The binding is set only when the query exits with 2. It uses the thumbprint of
                // the LocalMachine My certificate with subject "cn=localhost".
                if (exitCode == 2)
                {
                    string fingerprint = Utility.GetThumbPrintBySubject(StoreName.My, StoreLocation.LocalMachine, "cn=localhost");
                    LogMessage("MeeServer", "Thumb print: " + fingerprint, EventLogEntryType.Information);
                    // An empty thumbprint skips the set command.
                    if (fingerprint.Length > 0)
                    {
                        parms = "set ssl -i 0.0.0.0:" + port + " -h " + fingerprint;
                        LogMessage("MeeServer", "Launch program, filename: " + fileName + ", parm: " + parms, EventLogEntryType.Information);
                        exitCode = Utility.ExecuteProgramWithExitCode(fileName, parms);
                        LogMessage("MeeServer", "Program exit code: " + exitCode, EventLogEntryType.Information);
                    }
                }

                if (enableUrlAcl)
                {
                    string result = Utility.GetProgramExecuteResult(fileName, "query urlacl");
                    if (result.Length > 0)
                    {
                        string[] logs = result.Split(Environment.NewLine.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                        if (logs != null)
                        {
                            string strToken = string.Format(":{0}/", port);
                            for (int i = 0; i < logs.Length; ++i)
                            {
                                string log = logs[i].Trim();
                                if (log.IndexOf(strToken) > 0)
                                {
                                    int start = log.IndexOf("http", StringComparison.CurrentCultureIgnoreCase);
                                    if (start > 0)
                                    {
                                        string url = log.Substring(start);
                                        parms = "delete urlacl /u " + url;
                                        LogMessage("MeeServer", "Launch program, filename: " + fileName + ", parm: " + parms, EventLogEntryType.Information);
                                        exitCode = Utility.ExecuteProgramWithExitCode(fileName, parms);
                                        LogMessage("MeeServer", "Program exit code: " + exitCode, EventLogEntryType.Information);
                                    }
                                }
                            }
                            // Ends the method once the reservation lines have been processed.
                            return;
                        }
                    }
                }
            }
            else
            {
                // The certificate thumbprint recorded in the service configuration. When it is
                // empty, the binding is not compared, and the localhost certificate is used if a
                // binding is added.
                string fingerprint = new ServiceConfigFileHelper(_servicePath).GetDigitalSignature();

                fileName = @"netsh";

                parms = "http show sslcert ipport=0.0.0.0:" + port;
                LogMessage("MeeServer", "Launch program, filename: " + fileName + ", parm: " + parms, EventLogEntryType.Information);
                string result = Utility.GetProgramExecuteResult(fileName, parms, out exitCode);
                LogMessage("MeeServer", "Program exit code: " + exitCode, EventLogEntryType.Information);

                // Decides whether a binding must be added. A failing query means no binding is
                // assumed. A successful query leads to a comparison of the bound hash with the
                // configured thumbprint.
                bool isEdit = false;
                if (exitCode == 0)
                {
                    if (!string.IsNullOrEmpty(fingerprint))
                    {
                        string[] logs = result.Split(Environment.NewLine.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                        if (logs != null)
                        {
                            string strToken = string.Empty;
                            for (int i = 0; i < logs.Length; ++i)
                            {
                                if(logs[i].IndexOf("0.0.0.0:" + port) > 0)
                                {
                                    strToken = logs[i+1];
                                    break;
                                }
                            }

                            if (strToken.Length > 0)
                            {
                                // Takes the text after the first " : ". For example, "
                                // Certificate Hash : ab12cd" gives "ab12cd". Any spaces inside the
                                // captured text are replaced with "0" before the comparison.
                                Match match = Regex.Match(strToken, @"\s+:\s(.+)");
                                if (match.Success)
                                {
                                    string oldPrint = match.Groups[1].Value.Replace(@" ", @"0");
                                    LogMessage("MeeServer", "Old thumb print: " + oldPrint, EventLogEntryType.Information);
                                    // The comparison ignores case. A mismatch deletes the old
                                    // binding so a new one can be added; an equal hash leaves it
                                    // in place.
                                    if (string.Compare(fingerprint, oldPrint, true) != 0)
                                    {
                                        parms = "http delete sslcert ipport=0.0.0.0:" + port;
                                        LogMessage("MeeServer", "Launch program, filename: " + fileName + ", parm: " + parms, EventLogEntryType.Information);
                                        exitCode = Utility.ExecuteProgramWithExitCode(fileName, parms);
                                        LogMessage("MeeServer", "Program exit code: " + exitCode, EventLogEntryType.Information);
                                        isEdit = true;
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    // A failing show command also leads to an add.
                    isEdit = true;
                }

                if (isEdit)
                {
                    // Falls back to the LocalMachine certificate with subject "cn=localhost" when
                    // the service config has no thumbprint. Nothing is added if both are empty.
                    string certHash = fingerprint;
                    if (string.IsNullOrEmpty(certHash))
                        certHash = Utility.GetThumbPrintBySubject(StoreName.My, StoreLocation.LocalMachine, "cn=localhost");
                    LogMessage("MeeServer", "Thumb print: " + certHash, EventLogEntryType.Information);
                    if (certHash.Length > 0)
                    {
                        parms = "http add sslcert ipport=0.0.0.0:" + port + " certhash=" + certHash + "  appid={00000000-0000-0000-0000-000000000000}";
                        LogMessage("MeeServer", "Launch program, filename: " + fileName + ", parm: " + parms, EventLogEntryType.Information);
                        exitCode = Utility.ExecuteProgramWithExitCode(fileName, parms);
                        LogMessage("MeeServer", "Program exit code: " + exitCode, EventLogEntryType.Information);
                    }
                }

                if (enableUrlAcl)
                {
                    result = Utility.GetProgramExecuteResult(fileName, "http show urlacl");
                    if (result.Length > 0)
                    {
                        string[] logs = result.Split(Environment.NewLine.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                        if (logs != null)
                        {
                            string strToken = string.Format(":{0}/", port);
                            for (int i = 0; i < logs.Length; ++i)
                            {
                                string log = logs[i].Trim();
                                if (log.IndexOf(strToken) > 0)
                                {
                                    int start = log.IndexOf("http", StringComparison.CurrentCultureIgnoreCase);
                                    if (start > 0)
                                    {
                                        string url = log.Substring(start);
                                        parms = "http delete urlacl url=" + url;
                                        LogMessage("MeeServer", "Launch program, filename: " + fileName + ", parm: " + parms, EventLogEntryType.Information);
                                        exitCode = Utility.ExecuteProgramWithExitCode(fileName, parms);
                                        LogMessage("MeeServer", "Program exit code: " + exitCode, EventLogEntryType.Information);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// With no log file, the message goes to the event log under source and type. Otherwise one
        /// Unicode line prefixed with "***MEEServer***" is appended. FileShare.ReadWrite lets other
        /// writers keep the file open. A byte order mark is written only when the file is new or
        /// empty, since appending starts past position 0. Any failure while writing falls back to
        /// the event log.
        /// </summary>
        private void LogMessage(string source, string message, EventLogEntryType type)
        {
            if (string.IsNullOrEmpty(_logFile))
            {
                Utility.WriteEventLogWithNoException(source, message, type);
            }
            else
            {
                try
                {
                    using (FileStream fs = new FileStream(_logFile, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                    {
                        using (StreamWriter sw = new StreamWriter(fs, Encoding.Unicode))
                        {
                            // The file line carries only the message text; source and type appear
                            // only on the event log path.
                            sw.WriteLine(@"***MEEServer*** {0}", message);
                            sw.Close();
                        }
                        fs.Close();
                    }
                }
                catch
                {
                    Utility.WriteEventLogWithNoException(source, message, type);
                }
            }
        }
        #endregion
    }
}
