/*
 * Builds paths in a licenses folder under the user directory: the entitlement licence uses a fixed
 * file name, and each floating lease file is named after its token.
 */
using System.IO;
using Unity.Licensing.Platform.FileSystem;

namespace Unity.Licensing.Client
{
    public class LicensingClientPaths
    {
        internal const string UnityEntitlementLicenseFileName = "UnityEntitlementLicense.xml";

        internal static string UnityEntitlementLicenseFilePath =>
            Path.Combine(UnityPaths.UnityUserDirectory, "licenses", UnityEntitlementLicenseFileName);

        public static string BuildFloatingLicenseFilePath(string leaseToken)
        {
            return Path.Combine(UnityPaths.UnityUserDirectory, "licenses", $"{leaseToken}.xml");
        }
    }
}
