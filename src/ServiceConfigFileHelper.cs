using System;
using System.IO;
using System.Xml;

namespace DALRITRO.Common
{
    /// <summary>
    /// The settings of the service mbMgmtSvc, kept in the appSettings of mbMgmtSvc.exe.config in the service folder.
    /// Each setter saves the file at once.
    /// </summary>
    public class ServiceConfigFileHelper
    {
        private const string ConfigFileName = "mbMgmtSvc.exe.config";

        private string _configFilePath;
        private XmlDocument _configDoc;

        /// <summary>
        /// Load the service configuration file.
        /// </summary>
        /// <param name="servicePath">folder of the service</param>
        public ServiceConfigFileHelper(string servicePath)
        {
            _configFilePath = Path.Combine(servicePath, ConfigFileName);
            _configDoc = new XmlDocument();
            _configDoc.Load(_configFilePath);
        }

        /// <summary>
        /// Set the addresses that the service and the web server listen on.
        /// </summary>
        public void SetCommSettings(string protocol, string address, int servicePort, int webPort)
        {
            GetValueAttribute("ServiceHost").Value = string.Format("{0}://{1}:{2}/", protocol, address, servicePort);
            GetValueAttribute("WebHost").Value = string.Format("{0}://{1}:{2}/", protocol, address, webPort);
            _configDoc.Save(_configFilePath);
        }

        /// <summary>
        /// Set the port that clients reach the service on.
        /// </summary>
        public void SetClientCommPort(string port)
        {
            SetValue("Port", port);
        }

        /// <summary>
        /// Set the port of the web server.
        /// </summary>
        public void SetAdminPort(string port)
        {
            SetValue("WebPort", port);
        }

        /// <summary>
        /// Set the disk of the system, e.g. "C:\".
        /// </summary>
        public void SetSystemDisk(string disk)
        {
            SetValue("SystemDisk", disk);
        }

        /// <summary>
        /// Set the disk of the database, e.g. "D:\".
        /// </summary>
        public void SetDatabaseDisk(string disk)
        {
            SetValue("DatabaseDisk", disk);
        }

        /// <summary>
        /// Record the last address and ports of the server.
        /// </summary>
        public void SetLastServerAddress(string address, int servicePort, int webPort)
        {
            GetValueAttribute("LastServerAddress").Value = address;
            GetValueAttribute("LastServicePort").Value = servicePort.ToString();
            GetValueAttribute("LastWebPort").Value = webPort.ToString();
            _configDoc.Save(_configFilePath);
        }

        /// <summary>
        /// Get the thumbprint of the certificate that the service uses.
        /// </summary>
        /// <returns>thumbprint, empty when none is set</returns>
        public string GetDigitalSignature()
        {
            return GetValueAttribute("DigitalSignature").Value;
        }

        private void SetValue(string key, string value)
        {
            GetValueAttribute(key).Value = value;
            _configDoc.Save(_configFilePath);
        }

        private XmlAttribute GetValueAttribute(string key)
        {
            XmlNode node = _configDoc.SelectSingleNode(string.Format("/configuration/appSettings/add[@key='{0}']", key));
            if (node == null)
                throw new Exception(string.Format("Cannot find the {0} setting.", key));
            return node.Attributes["value"];
        }
    }
}
