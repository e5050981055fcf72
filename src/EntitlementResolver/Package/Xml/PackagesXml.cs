/*
 * The package access list: validated against the embedded packages.xsd and read into entries.
 */
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using Unity.Licensing.Client.Configuration;

namespace Unity.Licensing.EntitlementResolver.Package.Xml;

public class PackageAccess
{
    public string Name { get; set; }
    public string Entitlement { get; set; }
}

public class PackagesXmlSchemaValidator
{
    private readonly XmlSchemaSet m_Schemas = new XmlSchemaSet();

    public PackagesXmlSchemaValidator()
    {
        using (var stream = typeof(PackagesXmlSchemaValidator).Assembly.GetManifestResourceStream("packages.xsd"))
        {
            m_Schemas.Add(null, System.Xml.XmlReader.Create(stream));
        }
    }

    // Throws XmlSchemaValidationException, or XmlException for text that is not XML.
    public void Validate(string xml)
    {
        XDocument.Parse(xml).Validate(m_Schemas, null);
    }
}

public interface IPackagesXmlReader
{
    List<PackageAccess> Parse(string xml);
    List<PackageAccess> ReadCache();
}

public class PackagesXmlReader(PackageServiceConfiguration configuration) : IPackagesXmlReader
{
    public List<PackageAccess> Parse(string xml)
    {
        return XDocument.Parse(xml).Root.Elements("package").Select(p => new PackageAccess
        {
            Name = (string)p.Attribute("name"),
            Entitlement = (string)p.Attribute("entitlement")
        }).ToList();
    }

    // Null when no list has been downloaded yet.
    public List<PackageAccess> ReadCache()
    {
        return File.Exists(configuration.CacheFilePath) ? Parse(File.ReadAllText(configuration.CacheFilePath)) : null;
    }
}
