/*
 * Turns two service settings into typed values, reading them again from IServicesConfiguration on
 * every property access, so edits show up on the next read. The update interval accepts 5 to 1440
 * minutes and falls back to 1440 for anything outside that range. The shutdown delay is converted
 * from seconds to milliseconds.
 */
using System;
using log4net;
using Unity.Licensing.Client.Configuration;

namespace Unity.Licensing.Client
{
    public class LicensingClientConfiguration
    {
        private readonly IServicesConfiguration m_Configuration;
        internal const string UpdateLicenseIntervalMinutesConfig = "licenseUpdateMaxIntervalMinutes";
        private const int k_MaximumEntitlementLicenseUpdateMinutes = 1440; // 24hrs (in minutes)
        private const int k_MinimumEntitlementLicenseUpdateMinutes = 5; // 5min (in minute)
        internal const string AutoShutdownDelaySecondsConfigKey = "autoShutdownDelaySeconds";

        private static readonly ILog k_Log = LogManager.GetLogger(typeof(LicensingClientConfiguration));

        public LicensingClientConfiguration(IServicesConfiguration servicesConfiguration)
        {
            m_Configuration = servicesConfiguration;
        }

        public TimeSpan LicenseUpdateIntervalMinutes
        {
            get
            {
                var maxMinutes = m_Configuration.GetConfigurationOrDefault(UpdateLicenseIntervalMinutesConfig,
                    k_MaximumEntitlementLicenseUpdateMinutes);
                // Both bounds are inclusive: 5 gives 5 minutes and 1440 gives 24 hours, while 3 or
                // 2000 logs a warning and gives 1440 minutes. A missing key also yields 1440.
                if (maxMinutes < k_MinimumEntitlementLicenseUpdateMinutes ||
                    maxMinutes > k_MaximumEntitlementLicenseUpdateMinutes)
                {
                    k_Log.Warn($"Invalid value for {UpdateLicenseIntervalMinutesConfig} ({maxMinutes}). Value should be between {k_MinimumEntitlementLicenseUpdateMinutes} and {k_MaximumEntitlementLicenseUpdateMinutes}. Using default value {k_MaximumEntitlementLicenseUpdateMinutes}");
                    maxMinutes = k_MaximumEntitlementLicenseUpdateMinutes;
                }
                return TimeSpan.FromMinutes(maxMinutes);
            }
        }

        public double AutoShutdownMs
        {
            get
            {
                // Only this property tolerates a null configuration, returning 0.
                if (m_Configuration == null)
                {
                    return 0;
                }
                // A missing key gives 0; a setting of 30 seconds gives 30000 ms.
                return m_Configuration.GetConfigurationOrDefault(AutoShutdownDelaySecondsConfigKey, 0.0) * 1000;
            }
        }
    }
}
