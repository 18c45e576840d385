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
    public class AddressTests : IDisposable
    {
        private string _root;
        private string _servicePath;

        public AddressTests()
        {
            // A copy of example/Server, with this library as the client installer (it has a file version).
            _root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            _servicePath = Path.Combine(_root, "Server");
            string source = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Server");
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                string copy = _servicePath + file.Substring(source.Length);
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
            File.Copy(typeof(Address).Assembly.Location, Path.Combine(_servicePath, "PackageTemplate", "coreinst.exe"));
        }

        public void Dispose()
        {
            Directory.Delete(_root, true);
        }

        [Fact]
        public void ServiceConfigFileHelper_InstallSettings_AreSavedAndMissingKeyThrows()
        {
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
            Assert.Throws<Exception>(() => new ServiceConfigFileHelper(_servicePath).SetDatabaseDisk(@"D:\"));
        }

        private static string ReadSetting(string path, string key)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(path);
            return doc.SelectSingleNode(string.Format("/configuration/appSettings/add[@key='{0}']", key)).Attributes["value"].Value;
        }

        private static void RemoveSetting(string path, string key)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(path);
            XmlNode node = doc.SelectSingleNode(string.Format("/configuration/appSettings/add[@key='{0}']", key));
            node.ParentNode.RemoveChild(node);
            doc.Save(path);
        }
    }
}
