/*
 * Holds the command-line switches that CommandLineParser fills by option name. Booleans default to
 * false and string options to null, except the pipe name, which gets a per-user default. Four
 * computed properties sort the switches into licensing, Genesis licensing, package and
 * activation-file command groups. The groups are not exclusive, so more than one can be true and
 * the caller decides which to run.
 */
using System.Collections.Generic;
using CommandLine;

namespace Unity.Licensing.Client
{
    public class Options
    {
        /// <summary>
        /// Backing field for NamedPipe, so the default is computed once and an explicit value can
        /// replace it.
        /// </summary>
        private string m_NamedPipe;

        /// <summary>
        /// The option names are kept as constants so that other code can refer to the exact
        /// argument text.
        /// </summary>
        public const string ActivateAllArgument = "activate-all";
        public const string DeactivateAllArgument = "deactivate-all";

        /// <summary>
        /// The Default in each attribute is the value the parser assigns when the switch is absent.
        /// </summary>
        [Option("debug", Default = false, HelpText = "Enable debug logging (in file and console)")]
        public bool DebugMode { get; set; }

        [Option("showContext", Default = false,
            HelpText = "Display all context values used to describe the identity of the current user (and exit).")]
        public bool ShowContext { get; set; }

        [Option("showEntitlements", Default = false,
            HelpText = "List all entitlements granted to the current user (and exit).")]
        public bool ShowEntitlements { get; set; }

        [Option("showAllEntitlements", Default = false,
            HelpText =
                "List all entitlements known on this machine, regardless of whether they are granted to the current user (and exit).")]
        public bool ShowAllEntitlements { get; set; }

        /// <summary>
        /// Accepts several values after a single switch.
        /// </summary>
        [Option("license")]
        public IEnumerable<string> LicenseFiles { get; set; }

        [Option("syncEntitlements", Default = false,
            HelpText = "Perform entitlement replication from server (and exit).")]
        public bool SyncEntitlements { get; set; }

        [Option("namedPipe", HelpText = "Listen for entitlement requests on the given named pipe.")]
        public string NamedPipe
        {
            // The default is built from Environment.UserName on first read and then cached, so
            // each OS user listens on its own pipe. Assigning null brings the default back on the
            // next read.
            get { return m_NamedPipe ?? (m_NamedPipe = $"Unity-LicenseClient-{System.Environment.UserName}"); }
            set { m_NamedPipe = value; }
        }

        [Option("environment", HelpText = "Set environment used as a url suffix for remote calls.")]
        public string Environment { get; set; }

        [Option("acquire-floating", Default = false, HelpText = "Acquire floating license lease.")]
        public bool AcquireLicense { get; set; }

        /// <summary>
        /// Null means the option was not given. ExecuteLicensingCommand tests only for null, so
        /// even an empty token counts as a request.
        /// </summary>
        [Option("renew-floating", Default = null, HelpText = "Renew floating license lease with the given token.")]
        public string RenewLease { get; set; }

        [Option("return-floating", Default = null, HelpText = "Return floating license lease with the given token.")]
        public string ReturnLease { get; set; }

        [Option("showRemoteEntitlements", Default = false,
            HelpText = "Show available entitlements from remote (cloud or licensing server.")]
        public bool ShowRemoteEntitlements { get; set; }

        [Option("activateSession", Default = false,
            HelpText = "Activate a licensing session for a given organization of the user.")]
        public bool ActivateSession { get; set; }

        [Option("destroySession", Default = false,
            HelpText = "Destroy the license session associated to the given guid.")]
        public bool DestroySession { get; set; }

        /// <summary>
        /// Carries no command of its own; other commands consume it as input.
        /// </summary>
        [Option("sessionId", Default = null, HelpText = "A license session id.")]
        public string SessionId { get; set; }

        [Option("organization", Default = null, HelpText = "The user's organization.")]
        public string Organization { get; set; }

        [Option("accessToken", Default = null,
            HelpText =
                "Optional access token used to request license server API. If token is not provided, accessToken file from Hub will be used instead.")]
        public string AccessToken { get; set; }

        [Option("username", Default = null, HelpText = "Optional user name used to request license server API. Must be used with --password")]
        public string Username { get; set; }

        [Option("password", Default = null, HelpText = "Optional password used to request license server API. Must be used with --username")]
        public string Password { get; set; }
        
        [Option(ActivateAllArgument, Default = false, HelpText = "Activate all subscriptions assigned to the user on the current machine. Must be used with --accessToken or --username and --password.")]
        public bool ActivateAll { get; set; }

        [Option(DeactivateAllArgument, Default = false,
            HelpText = "Deactivate all subscriptions assigned to the user on the current machine. Must be used with --accessToken or --username and --password.")]
        public bool DeactivateAll { get; set; }

        [Option("disable-auto-shutdown", Default = false,
            HelpText = "Disable licensing client's auto shutdown. Default value is false.")]
        public bool DisableAutoShutdown { get; set; }

        [Option("packages-download-acl", Default = false, HelpText = "Download list of packages access control list.")]
        public bool PackagesDownloadACL { get; set; }

        [Option("packages-show-acl", Default = false, HelpText = "Show list of packages access control list.")]
        public bool PackagesShowACL { get; set; }

        [Option("generate-activation-request", Default = false, HelpText = "Generate license activation request file.")]
        public bool GenerateActivationFile { get; set; }

        [Option("activation-folder-path", Default = null, HelpText = "Folder path to generate license activation request file in.")]
        public string ActivationFolderPath { get; set; }

        [Option("activation-product-name", Default = null, HelpText = "Product name for license activation request.")]
        public string ActivationProductName { get; set; }

        [Option("activation-product-version", Default = null, HelpText = "Product version for license activation request.")]
        public string ActivationProductVersion { get; set; }

        [Option("update-license", Default = false, HelpText = "Update Unity license file on the current machine. Must be used with --accessToken or --username and --password.")]
        public bool UpdateLicense { get; set; }

        [Option("show-seats", Default = false,
            HelpText = "List all subscriptions that are assigned to the current user. This command must be used with " +
                       "--accessToken or --username and --password. Optionally, --organization can be used with this " +
                       "command to filter the results for a given organization. The output will indicate whether the" +
                       " subscription is already activated on the current machine or not.")]
        public bool ShowSeats { get; set; }

        /// <summary>
        /// True when any session or lease option is set; for example, --renew-floating with a token
        /// makes it true even if no boolean switch is given.
        /// </summary>
        public bool ExecuteLicensingCommand =>
            DestroySession ||
            ActivateSession ||
            ShowRemoteEntitlements ||
            AcquireLicense ||
            RenewLease != null ||
            ReturnLease != null;

        /// <summary>
        /// Groups the commands whose help text requires an access token, or a username and
        /// password.
        /// </summary>
        public bool ExecuteGenesisLicensingCommand => UpdateLicense || ActivateAll || DeactivateAll || ShowSeats;

        /// <summary>
        /// Either package access-list switch selects the package command.
        /// </summary>
        public bool ExecutePackageCommand => PackagesDownloadACL || PackagesShowACL;

        /// <summary>
        /// Only the request-file switch selects activation. The folder, product name and version
        /// options feed that command but do not trigger it by themselves.
        /// </summary>
        public bool ExecuteLicenseActivationCommand => GenerateActivationFile;
    }
}
