/*
 * Compile-time constants for the build name, the profile limit, the state folder and the default
 * server endpoints.
 */
namespace TelteMex
{
    public static class BuildFlavor
    {
        public const bool Dev = false;
        public const int ProfileCapacity = 5;
        public const string StateFolder = "state";
        public const string Name = "TelteMex";
        /// <summary>
        /// Verification is required exactly when the client has not been verified.
        /// </summary>
        public static bool RequiresClientVerification(bool verified)
        {
            return !verified;
        }
    }

    public static class ConnectionDefaults
    {
        public const string Host = "203.0.113.7";
        public const string ManifestUrl = "http://203.0.113.7/updates/manifest.txt";
        public const int LoginPort = 10001;
        public const ushort WorldPort = 27780;
    }
}
