using System;
using System.Linq;

namespace MelbeBex.Common.External.Security
{
    /// <summary>
    /// The text-database releases this assembly is configured for.
    /// </summary>
    public class PasswordProvider
    {
        private static readonly String[] supportedVersions = { "1.0", "2.0" };

        public static Boolean SupportsVersion(String version)
        {
            return supportedVersions.Contains(version);
        }
    }
}
