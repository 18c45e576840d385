/*
 * Integration tests that run Address and ServiceConfigFileHelper against a private copy of a
 * sample Server folder, then read back what they left: XML settings, the console shortcut, the
 * version file, registry keys and the service state. The constructor builds a fresh copy for each
 * test, and Dispose deletes it. ReadSetting and RemoveSetting use the same appSettings XPath as
 * ServiceConfigFileHelper, so removing a key makes the library raise its own "Cannot find"
 * message.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Xml;
using DALRITRO.AddressManagement;
using DALRITRO.Common;
using Microsoft.Win32;
using Xunit;

// The tests share the registry and the stand-ins' state under $HOME.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DALRITRO.AddressManagement.Tests
{
    /// <summary>
    /// xUnit makes a new instance for each test and calls Dispose after it, so no test sees files
    /// written by another.
    /// </summary>
    public class AddressTests : IDisposable
    {
        /// <summary>
        /// A random folder under the temp path that holds the Server copy and, in the ClearConsole
        /// test, a profile tree.
        /// </summary>
        private string _root;
        private string _servicePath;

        public AddressTests()
        {
            // A copy of example/Server, with this library as the client installer (it has a file version).
            _root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            _servicePath = Path.Combine(_root, "Server");
            // The sample Server folder is taken from beside the test binaries.
            string source = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Server");
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                // Substring keeps the path relative to source, leading separator included, so
                // plain concatenation rebuilds the same tree: source + "/WebApp/web.config"
                // becomes _servicePath + "/WebApp/web.config".
                string copy = _servicePath + file.Substring(source.Length);
                // GetFiles lists only files, so each target folder must be created before
                // File.Copy.
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
            // File.Copy without overwrite throws if the target exists, so the sample folder must
            // not already hold coreinst.exe.
            File.Copy(typeof(Address).Assembly.Location, Path.Combine(_servicePath, "PackageTemplate", "coreinst.exe"));
        }

        public void Dispose()
        {
            // A recursive delete removes the copy and anything the test wrote under _root.
            Directory.Delete(_root, true);
        }

        [Fact]
        public void SetServiceAddressOnServer_FromAdminPanel_WritesEveryFileAndStartsService()
        {
            string errorMessage;
            // The constructor order is servicePath, webPort, serviceAddress, servicePort, https
            // flag. Here 8080 is the web port, 8443 the service port, and false runs the
            // non-install path.
            bool result = new Address(_servicePath, 8080, "mgmt.example.test", 8443, true).SetServiceAddressOnServer(false, out errorMessage);

            Assert.True(result);
            Assert.Equal(string.Empty, errorMessage);
            // The client template gets the public host with the service port plus the
            // SCClientService path.
            Assert.Equal("https://mgmt.example.test:8443/SCClientService/", ReadSetting(Path.Combine(_servicePath, "PackageTemplate", "SCComm.xml"), "remoteHost"));
            string webConfig = Path.Combine(_servicePath, "WebApp", "web.config");
            Assert.Equal("https://127.0.0.1:8443/SCWebService/", ReadSetting(webConfig, "remoteHost"));
            Assert.Contains("dir=" + _servicePath + @"/Temp\;", ReadSetting(webConfig, "ChartImageHandler"));
            // The console shortcut uses the web port, 8080, not the service port.
            Assert.Contains("URL=https://mgmt.example.test:8080/", File.ReadAllText(Path.Combine(_servicePath, "Install Console.url")));

            string clientInstaller = Path.Combine(_servicePath, "PackageTemplate", "coreinst.exe");
            // ClientVersion.txt must hold two lines: the installer's file version, then its last
            // write time in UTC in the "u" format, yyyy-MM-dd HH:mm:ssZ.
            string[] clientVersion = File.ReadAllLines(Path.Combine(_servicePath, "PackageTemplate", "ClientVersion.txt"));
            Assert.Equal(FileVersionInfo.GetVersionInfo(clientInstaller).FileVersion, clientVersion[0]);
            Assert.Equal(File.GetLastWriteTimeUtc(clientInstaller).ToString("u", CultureInfo.InvariantCulture), clientVersion[1]);

            string config = Path.Combine(_servicePath, "mbMgmtSvc.exe.config");
            // ServiceHost and WebHost carry the protocol and public host, while Port and WebPort
            // hold bare numbers.
            Assert.Equal("https://mgmt.example.test:8443/", ReadSetting(config, "ServiceHost"));
            Assert.Equal("https://mgmt.example.test:8080/", ReadSetting(config, "WebHost"));
            Assert.Equal("8443", ReadSetting(config, "Port"));
            Assert.Equal("8080", ReadSetting(config, "WebPort"));
            Assert.Equal(@"C:\", ReadSetting(config, "SystemDisk"));
            // The service must end up running after the settings are written.
            Assert.Equal("running", ReadServiceState());
        }

        [Fact]
        public void SetServiceAddressOnServer_PortRefusedByFirewall_ReturnsFalseAndStillWritesFiles()
        {
            string errorMessage;
            // 70000 lies above 65535, the highest TCP port, so the firewall step is expected to
            // fail.
            bool result = new Address(_servicePath, 8080, "mgmt.example.test", 70000, false).SetServiceAddressOnServer(false, out errorMessage);

            Assert.False(result);
            // The failure comes back through the return value and the out message rather than as
            // an exception.
            Assert.Equal("Failed to configure Windows firewall for service ports. Console and client may not be able to access this server.", errorMessage);
            // The files are still rewritten, with http because the flag is false.
            Assert.Equal("http://mgmt.example.test:70000/SCClientService/", ReadSetting(Path.Combine(_servicePath, "PackageTemplate", "SCComm.xml"), "remoteHost"));
        }

        /// <summary>
        /// Each row either deletes a whole file (key null) or removes one appSettings entry, then
        /// expects that exact message.
        /// </summary>
        [Theory]
        [InlineData("mbMgmtSvc.exe.config", null, "Cannot find the service configuration file.")]
        [InlineData("mbMgmtSvc.exe.config", "ServiceHost", "Cannot find the ServiceHost setting.")]
        [InlineData("mbMgmtSvc.exe.config", "Port", "Cannot find the Port setting.")]
        [InlineData("mbMgmtSvc.exe.config", "WebPort", "Cannot find the WebPort setting.")]
        [InlineData("Install Console.url", null, "Cannot find the console url shortcut.")]
        [InlineData("PackageTemplate/SCComm.xml", null, "Cannot find the sccomm configuration file.")]
        [InlineData("PackageTemplate/SCComm.xml", "remoteHost", "Cannot find the service address setting.")]
        [InlineData("PackageTemplate/coreinst.exe", null, "Cannot find the client installation file.")]
        [InlineData("WebApp/web.config", null, "Cannot find the report configuration file.")]
        [InlineData("WebApp/web.config", "remoteHost", "Cannot find the remoteHost setting.")]
        [InlineData("WebApp/web.config", "ChartImageHandler", "Cannot find the ChartImageHandler setting.")]
        public void SetServiceAddressOnServer_MissingFileOrSetting_ThrowsItsMessageAndStartsService(string file, string key, string message)
        {
            string path = Path.Combine(_servicePath, file);
            if (key == null)
                File.Delete(path);
            else
                RemoveSetting(path, key);

            // This is the one-argument overload. Assert.Throws<Exception> demands exactly
            // System.Exception, not a subclass.
            Exception e = Assert.Throws<Exception>(() => new Address(_servicePath, 8080, "mgmt.example.test", 8443, false).SetServiceAddressOnServer(false));
            Assert.Equal(message, e.Message);
            // Even after the throw, the service is expected to be running again.
            Assert.Equal("running", ReadServiceState());
        }

        [Fact]
        public void RestartService_LeavesServiceRunning()
        {
            Address.RestartService();

            Assert.Equal("running", ReadServiceState());
        }

        [Fact]
        public void ClearConsole_RemovesConsoleFromUserProfile()
        {
            const string sid = "S-1-5-21-1111-2222-3333-4242";
            const string token = "0a1b2c3d4e5f6a7b";
            // The trailing "/" lets the DisplayIcon value be built by plain concatenation.
            string profile = Path.Combine(_root, "profile") + "/";
            string apps = Path.Combine(profile, "AppData/Local/Apps/2.0");
            string startMenu = Path.Combine(profile, "AppData/Roaming/Microsoft/Windows/Start Menu/Programs");
            string desktopShortcut = Path.Combine(profile, "Desktop/Draberia Management Console.appref-ms");
            // The token appears in this folder name, in the component key and in the uninstall
            // string, which ties the three together.
            string installed = Path.Combine(apps, "q1w2e3r4.t5y/draberia..tion_" + token + "_0001.0000_none_1a2b3c");
            Directory.CreateDirectory(installed);
            File.WriteAllText(Path.Combine(installed, "console.exe"), "console");
            Directory.CreateDirectory(Path.Combine(startMenu, "Draberia Enterprise Edition"));
            Directory.CreateDirectory(Path.Combine(startMenu, "Draberia Management Server"));
            Directory.CreateDirectory(Path.GetDirectoryName(desktopShortcut));
            File.WriteAllText(desktopShortcut, "shortcut");

            string uninstall = sid + @"\Software\Microsoft\Windows\CurrentVersion\Uninstall";
            string deployment = sid + @"\Software\Classes\Software\Microsoft\Windows\CurrentVersion\Deployment\SideBySide\2.0";
            try
            {
                using (RegistryKey console = Registry.Users.CreateSubKey(uninstall + @"\1a2b3c4d5e6f7a8b"))
                {
                    console.SetValue("DisplayName", "Draberia Management Console");
                    console.SetValue("DisplayIcon", profile + @"AppData\Local\Apps\2.0\q1w2e3r4.t5y\console.exe");
                    console.SetValue("UninstallString", "rundll32.exe dfshim.dll,ShArpMaintain console.application, Culture=neutral, PublicKeyToken=" + token + ", processorArchitecture=msil");
                }
                // A second uninstall entry with another DisplayName must survive, so only the
                // matching entry may be removed.
                using (RegistryKey other = Registry.Users.CreateSubKey(uninstall + @"\OtherProgram"))
                {
                    other.SetValue("DisplayName", "Other Program");
                }
                // Only the key's existence matters, so the handle is closed at once.
                Registry.Users.CreateSubKey(deployment + @"\Components\draberia..tion_" + token + "_0001.0000_none_1a2b3c").Close();

                // The address and ports play no part in ClearConsole.
                new Address(_servicePath, 80, "localhost", 8000, false).ClearConsole();

                using (RegistryKey key = Registry.Users.OpenSubKey(uninstall))
                {
                    Assert.Equal(new string[] { "otherprogram" }, key.GetSubKeyNames());
                }
                using (RegistryKey key = Registry.Users.OpenSubKey(deployment + @"\Components"))
                {
                    Assert.Empty(key.GetSubKeyNames());
                }
                Assert.False(File.Exists(desktopShortcut));
                Assert.False(Directory.Exists(Path.Combine(startMenu, "Draberia Enterprise Edition")));
                Assert.False(Directory.Exists(Path.Combine(startMenu, "Draberia Management Server")));
                // The whole Apps/2.0 tree is expected to be gone, not just the one installed
                // folder.
                Assert.False(Directory.Exists(apps));
            }
            finally
            {
                // This runs in finally so the shared registry is cleaned even when an assertion
                // fails. The false argument skips the throw if the tree is already gone.
                Registry.Users.DeleteSubKeyTree(sid, false);
            }
        }

        [Fact]
        public void ServiceConfigFileHelper_InstallSettings_AreSavedAndMissingKeyThrows()
        {
            // Each setter saves the file at once, so the reads below see the values with no
            // further call.
            ServiceConfigFileHelper helper = new ServiceConfigFileHelper(_servicePath);
            helper.SetSystemDisk(@"E:\");
            helper.SetDatabaseDisk(@"D:\");
            helper.SetLastServerAddress("mgmt.example.test", 8443, 8080);

            string config = Path.Combine(_servicePath, "mbMgmtSvc.exe.config");
            Assert.Equal(@"E:\", ReadSetting(config, "SystemDisk"));
            Assert.Equal(@"D:\", ReadSetting(config, "DatabaseDisk"));
            Assert.Equal("mgmt.example.test", ReadSetting(config, "LastServerAddress"));
            Assert.Equal("8443", ReadSetting(config, "LastServicePort"));
            Assert.Equal("8080", ReadSetting(config, "LastWebPort"));

            RemoveSetting(config, "DatabaseDisk");
            // A new helper reloads the file without DatabaseDisk, so the lookup throws.
            Assert.Throws<Exception>(() => new ServiceConfigFileHelper(_servicePath).SetDatabaseDisk(@"D:\"));
        }

        private static string ReadSetting(string path, string key)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(path);
            // A missing key ends in a NullReferenceException here rather than a readable message.
            return doc.SelectSingleNode(string.Format("/configuration/appSettings/add[@key='{0}']", key)).Attributes["value"].Value;
        }

        /// <summary>
        /// Trim removes trailing whitespace or a newline so the comparison with "running" is exact.
        /// </summary>
        private static string ReadServiceState()
        {
            // The state that the net stand-in keeps for the service.
            return File.ReadAllText(Path.Combine(Environment.GetEnvironmentVariable("HOME"), ".net", "mbMgmtSvc")).Trim();
        }

        private static void RemoveSetting(string path, string key)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(path);
            XmlNode node = doc.SelectSingleNode(string.Format("/configuration/appSettings/add[@key='{0}']", key));
            // The node must exist, or the null node throws here. The file is saved at once so the
            // library reads the change.
            node.ParentNode.RemoveChild(node);
            doc.Save(path);
        }
    }
}
