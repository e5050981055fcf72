/*
 * Reads licence files (<License> with <Entitlement> elements and an XML signature checked against
 * LicensePublicKeyCertificateStore); an unreadable file is kept as an error and the rest are read.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using Unity.Licensing.Client;

namespace Unity.Licensing.EntitlementResolver;

public interface ILicensePublicKeyCertificateStore
{
    IReadOnlyList<X509Certificate2> Certificates { get; }
}

// The maker's public keys are not part of this source, so the store holds none and no licence
// signature verifies.
public class LicensePublicKeyCertificateStore : ILicensePublicKeyCertificateStore
{
    public IReadOnlyList<X509Certificate2> Certificates { get; } = Array.Empty<X509Certificate2>();
}

public class Entitlement
{
    public string Id { get; set; }
    public string Owner { get; set; }
    public DateTime? StartDate { get; set; }
    public DateTime? ExpirationDate { get; set; }
    public string File { get; set; }
    public string Reason { get; set; }
    /// <summary>
    /// An entitlement is granted exactly when no refusal reason has been set.
    /// </summary>
    public bool Granted => Reason == null;
}

public class EntitlementResolver
{
    public List<Entitlement> Entitlements { get; } = new List<Entitlement>();
    public List<string> Errors { get; } = new List<string>();
    /// <summary>
    /// Filtered on each enumeration, so entitlements added later appear too.
    /// </summary>
    public IEnumerable<Entitlement> GrantedEntitlements => Entitlements.Where(e => e.Granted);
}

public interface IResolverFactory
{
    EntitlementResolver Create(IEnumerable<string> licenseFiles);
}

public class ResolverFactory(ILicensePublicKeyCertificateStore store) : IResolverFactory
{
    public EntitlementResolver Create(IEnumerable<string> licenseFiles)
    {
        var resolver = new EntitlementResolver();
        // Files are read one at a time; a caught failure in one adds "path: message" to Errors and
        // the loop goes on with the next.
        foreach (var file in licenseFiles)
        {
            try
            {
                // Read returns a finished list, so a parse failure throws here inside the try and
                // none of that file's entitlements are added.
                resolver.Entitlements.AddRange(Read(file));
            }
            catch (Exception e) when (e is IOException || e is XmlException || e is FormatException || e is UnauthorizedAccessException)
            {
                resolver.Errors.Add($"{file}: {e.Message}");
            }
        }
        return resolver;
    }

    private IEnumerable<Entitlement> Read(string file)
    {
        // Whitespace is kept because it is part of the signed content; dropping it would change
        // the digest and fail verification.
        var document = new XmlDocument { PreserveWhitespace = true };
        document.Load(file);
        if (document.DocumentElement?.Name != "License")
        {
            throw new InvalidDataException("not a licence: the root element is not <License>");
        }
        // One signature check covers the whole file, and its reason, if any, is given to every
        // entitlement in it.
        var reason = CheckSignature(document);
        // Only direct Entitlement children of the root are read; a missing attribute reads as an
        // empty string, which ParseDate turns into null.
        return document.DocumentElement.SelectNodes("Entitlement").Cast<XmlElement>().Select(e => new Entitlement
        {
            Id = e.GetAttribute("id"),
            Owner = e.GetAttribute("owner"),
            StartDate = ParseDate(e.GetAttribute("startDate")),
            ExpirationDate = ParseDate(e.GetAttribute("expirationDate")),
            File = file
        }).Select(e =>
        {
            // A signature reason takes precedence, so a date problem is reported only for a
            // licence whose signature verified.
            e.Reason = reason ?? CheckDates(e);
            return e;
        }).ToList();
    }

    private string CheckSignature(XmlDocument document)
    {
        // Searches the whole document for XML-DSig Signature elements and checks only the first.
        var signature = document.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);
        if (signature.Count == 0)
        {
            return "the licence is not signed";
        }
        try
        {
            var signedXml = new SignedXml(document);
            signedXml.LoadXml((XmlElement)signature[0]);
            // Passing true checks the signature with each certificate's key only, without
            // validating its chain; null means some certificate matched.
            return store.Certificates.Any(c => signedXml.CheckSignature(c, true))
                ? null
                : "the signature does not match a trusted licence certificate";
        }
        catch (CryptographicException e)
        {
            return $"the signature is invalid: {e.Message}";
        }
    }

    private static string CheckDates(Entitlement entitlement)
    {
        var now = DateTime.UtcNow;
        // Comparisons with a null date are false, so a missing start or expiration sets no limit;
        // the start is checked first, and an expiration one day before now gives "has expired".
        return entitlement.StartDate > now ? "the entitlement is not valid yet"
            : entitlement.ExpirationDate < now ? "the entitlement has expired" : null;
    }

    private static DateTime? ParseDate(string value)
    {
        // A value without an offset is taken as UTC and one with an offset is converted to UTC, so
        // it compares correctly with UtcNow; an unparsable value throws FormatException.
        return string.IsNullOrEmpty(value)
            ? null
            : DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
    }
}

public interface IEntitlementResolverProvider
{
    EntitlementResolver Resolver { get; }
    void Reload();
}

// Reads the entitlement licence, the floating lease files beside it and each --license file.
public class EntitlementResolverProvider(IResolverFactory factory, Options options) : IEntitlementResolverProvider
{
    /// <summary>
    /// Null until first requested; Reload replaces it.
    /// </summary>
    private EntitlementResolver m_Resolver;

    /// <summary>
    /// Loads on first access and returns the same resolver after that.
    /// </summary>
    public EntitlementResolver Resolver => m_Resolver ??= Load();

    public void Reload() => m_Resolver = Load();

    private EntitlementResolver Load()
    {
        var folder = Path.GetDirectoryName(LicensingClientPaths.UnityEntitlementLicenseFilePath);
        // A missing folder gives no files; sorting by path keeps the order of entitlements and
        // errors the same between runs.
        var files = Directory.Exists(folder) ? Directory.GetFiles(folder, "*.xml").OrderBy(f => f).ToList() : new List<string>();
        // Files given with --license follow the folder's files; none given adds nothing.
        files.AddRange(options.LicenseFiles ?? Enumerable.Empty<string>());
        return factory.Create(files);
    }
}
