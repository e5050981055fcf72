/*
 * Manual licence activation: an XML request with the machine id, system information and product,
 * written to a writable folder.
 */
using System.Xml;
using Unity.Licensing.EntitlementContext;
using Unity.Licensing.Platform;

namespace Unity.Licensing.Client.Services.LicenseActivation;

public class XmlLicenseActivationRequestGenerator(IContextProvider context, IDictionary<string, string> systemInfo, IRuntimeInfo runtimeInfo)
{
    public XmlDocument Generate(string productName, string productVersion)
    {
        var document = new XmlDocument();
        var root = document.AppendChild(document.CreateElement("ActivationRequest"));
        // The machine id is computed afresh on each Generate call from the context provider and
        // runtime information.
        Add(root, "MachineId", new MachineIdGenerator(runtimeInfo).GetMachineId(context));
        Add(root, "ProductName", productName);
        Add(root, "ProductVersion", productVersion);
        var infoElement = root.AppendChild(document.CreateElement("SystemInfo"));
        foreach (var pair in systemInfo)
        {
            // Each entry becomes a named Value element, e.g. OS mapped to Linux gives <Value
            // name="OS">Linux</Value>; an empty dictionary leaves SystemInfo empty.
            Add(infoElement, "Value", pair.Value).SetAttribute("name", pair.Key);
        }
        return document;
    }

    private static XmlElement Add(XmlNode parent, string name, string value)
    {
        var element = parent.OwnerDocument.CreateElement(name);
        // A null value gives an empty element.
        element.InnerText = value ?? string.Empty;
        parent.AppendChild(element);
        return element;
    }
}

public class XmlLicenseActivationRequestWriter(Infrastructure.FileSystem.FileSystem fileSystem, PlatformPermissionService permissionService,
        Infrastructure.FileSystem.XmlWriter xmlWriter)
{
    public string Write(XmlDocument request, string folderPath, string productName)
    {
        // The probe runs before any existing file is touched, so an unwritable or missing folder
        // throws and leaves an earlier request in place.
        if (!permissionService.CanWrite(folderPath))
        {
            throw new UnauthorizedAccessException($"Cannot write to {folderPath}");
        }
        // The request is named after the product, e.g. "Hub" gives Hub.alf; an earlier file of
        // that name is deleted, then replaced, and its path is returned.
        var path = Path.Combine(folderPath, $"{productName}.alf");
        if (fileSystem.Exists(path))
        {
            fileSystem.Delete(path);
        }
        xmlWriter.Write(request, path);
        return path;
    }
}

public class ManualLicenseActivationService(XmlLicenseActivationRequestGenerator generator, XmlLicenseActivationRequestWriter writer)
{
    /// <summary>
    /// Generate runs before Write, so nothing reaches disk if generation throws.
    /// </summary>
    public string GenerateRequestFile(string folderPath, string productName, string productVersion) =>
        writer.Write(generator.Generate(productName, productVersion), folderPath, productName);
}
