using Microsoft.Extensions.Logging;

namespace Callaro
{

    /// <summary>
    /// Response from the account server during the login process.
    /// </summary>
    public class AuthResponse
    {
        public enum LicenseType
        {
            unset, // Initial state
            valid, // Valid comsumption license mapped for the user
            trial, // The user has a placement/draw consumption license, but as it's currently a trial, they cannot use it
            not_required, // no license required (but you should still log in to the account server)
            invalid,  // The user has authenticated with the account server, but do not have a valid license
        }

        /// <summary>
        /// Indicates if the login was successful.
        /// <para>Note: This is different to <see cref="LicenseType"/> - a user may have no trouble logging in, but not have a valid license.</para>
        /// </summary>
        public readonly bool Success;

        /// <summary>
        /// Indicates if the user has a license allowing them to connect to multiplayer sessions.
        /// </summary>
        public LicenseType License;

        /// <summary>
        /// Any message from the account server related to the login process.
        /// </summary>
        public string Message;

        /// <summary>
        /// Indicates if the failure was caused by cancellation.
        /// </summary>
        public bool IsCancelled;

        /// <summary>
        /// Success and License are independent: a failed login can still carry a parsed licence
        /// type, and a successful one can report invalid.
        /// </summary>
        private AuthResponse(bool successful, string licenseType, string message, bool isCancelled = false)
        {
            Success = successful;
            Message = message;
            IsCancelled = isCancelled;

            // A null or empty licence string leaves License at its default, unset.
            if (string.IsNullOrEmpty(licenseType) == false)
            {
                // Parsing is case-sensitive against the lower-case enum names after trimming, so
                // "Valid" or "VALID" is logged as unexpected and License stays unset.
                if (System.Enum.TryParse(licenseType.Trim(), out LicenseType license))
                {
                    this.License = license;
                }
                else
                {
                    Log.LogWarning("Unexpected license type: " + licenseType);
                }
            }
        }

        public static AuthResponse Successful(string licenseType, string message)
            => new AuthResponse(true, licenseType, message);

        /// <summary>
        /// Cancellation is reported as a failure with IsCancelled set, and ToString shows Cancelled
        /// ahead of the Success flag.
        /// </summary>
        public static AuthResponse Cancelled()
            => new AuthResponse(false, LicenseType.unset.ToString(), "Connection cancelled.", true);

        public static AuthResponse Failed(string licenseType, string message)
            => new AuthResponse(false, licenseType, message);

        public override string ToString()
            => $"Connection Result: {(IsCancelled ? "Cancelled" : (Success ? "Success" : "Failure"))}, License:{this.License}, Message:{Message}";

        private static readonly ILogger Log = LogFactory.CreateLogger<ConnectionData>();

    }

}
