/*
 * Manual licence activation: builds an XML request holding the machine id, the system information
 * and the product, and writes it to a folder that the user can write, in a file named after the
 * product.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Unity.Licensing.EntitlementContext;
using Unity.Licensing.Platform;

namespace Unity.Licensing.Client.Services.LicenseActivation
{
    public class XmlLicenseActivationRequestGenerator
    {
        private readonly IContextProvider m_Context;
        private readonly IDictionary<string, string> m_SystemInfo;
        private readonly IRuntimeInfo m_RuntimeInfo;

        public XmlLicenseActivationRequestGenerator(IContextProvider context, IDictionary<string, string> systemInfo, IRuntimeInfo runtimeInfo)
        {
            m_Context = context;
            m_SystemInfo = systemInfo;
            m_RuntimeInfo = runtimeInfo;
        }

        public XmlDocument Generate(string productName, string productVersion)
        {
            var document = new XmlDocument();
            var root = document.AppendChild(document.CreateElement("ActivationRequest"));
            Add(root, "MachineId", new MachineIdGenerator(m_RuntimeInfo).GetMachineId(m_Context));
            Add(root, "ProductName", productName);
            Add(root, "ProductVersion", productVersion);
            var systemInfo = root.AppendChild(document.CreateElement("SystemInfo"));
            foreach (var pair in m_SystemInfo)
            {
                Add(systemInfo, "Value", pair.Value).SetAttribute("name", pair.Key);
            }
            return document;
        }

        private static XmlElement Add(XmlNode parent, string name, string value)
        {
            var element = parent.OwnerDocument.CreateElement(name);
            element.InnerText = value ?? string.Empty;
            parent.AppendChild(element);
            return element;
        }
    }

    public class XmlLicenseActivationRequestWriter
    {
        private readonly Infrastructure.FileSystem.FileSystem m_FileSystem;
        private readonly PlatformPermissionService m_PermissionService;
        private readonly Infrastructure.FileSystem.XmlWriter m_XmlWriter;

        public XmlLicenseActivationRequestWriter(Infrastructure.FileSystem.FileSystem fileSystem, PlatformPermissionService permissionService,
            Infrastructure.FileSystem.XmlWriter xmlWriter)
        {
            m_FileSystem = fileSystem;
            m_PermissionService = permissionService;
            m_XmlWriter = xmlWriter;
        }

        public string Write(XmlDocument request, string folderPath, string productName)
        {
            if (!m_PermissionService.CanWrite(folderPath))
            {
                throw new UnauthorizedAccessException($"Cannot write to {folderPath}");
            }
            var path = Path.Combine(folderPath, $"{productName}.alf");
            if (m_FileSystem.Exists(path))
            {
                m_FileSystem.Delete(path);
            }
            m_XmlWriter.Write(request, path);
            return path;
        }
    }

    public class ManualLicenseActivationService
    {
        private readonly XmlLicenseActivationRequestGenerator m_Generator;
        private readonly XmlLicenseActivationRequestWriter m_Writer;

        public ManualLicenseActivationService(XmlLicenseActivationRequestGenerator generator, XmlLicenseActivationRequestWriter writer)
        {
            m_Generator = generator;
            m_Writer = writer;
        }

        public string GenerateRequestFile(string folderPath, string productName, string productVersion) =>
            m_Writer.Write(m_Generator.Generate(productName, productVersion), folderPath, productName);
    }
}
