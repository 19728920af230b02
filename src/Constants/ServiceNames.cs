/*
 * Holds the fixed service and method names used to build request paths. At startup App joins the
 * scheme, server host and port, WifCoreServiceName and ExtensionsMethodName with slashes to fetch
 * extension metadata.
 */
namespace NationalInstruments.WIFCore.Constants
{
    public class ServiceNames
    {
        public ServiceNames()
        {
        }

        /// <summary>
        /// Placed right after the server host and port, then a slash and ExtensionsMethodName,
        /// giving the path /niwif/extensions.
        /// </summary>
        public static readonly string WifCoreServiceName = "niwif";
        public static readonly string SysAdminServiceName = "rtexecsvc";
        public static readonly string ExtensionsMethodName = "extensions";
        public static readonly string DeviceInfoMethodName = "deviceinfo";
        public static readonly string RebootMethodName = "Reboot";
        public static readonly string IsTargetLockedMethod = "IsTargetLocked";
        public static readonly string NIAuthServiceName = "LVWSAuthSvc";
        public static readonly string ListUsersMethodName = "ListUsers";
        public static readonly string ListGroupsMethodName = "ListGroups";
        public static readonly string LocaleMethodName = "Locale";
        public static readonly string PingMethodName = @"ping";
        public static readonly string WIFURL = "/";
    }
}
