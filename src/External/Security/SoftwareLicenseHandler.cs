/*
 * Creates one shared instance the first time Instance is read and exposes a fixed password through
 * it. DbConnectionProvider's PPC2003 methods read that password for the databases they open or
 * create.
 */
using System;

namespace MelbeBex.Common.External.Security
{
    /// <summary>
    /// Singleton holding the password that the text databases are encrypted with.
    /// </summary>
    public class SoftwareLicenseHandler
    {
        private static SoftwareLicenseHandler instance;

        private String defaultPassWord = "MelbeBex.Texts";

        private SoftwareLicenseHandler()
        {
        }

        public static SoftwareLicenseHandler Instance
        {
            get
            {
                if (instance == null)
                    instance = new SoftwareLicenseHandler();
                return instance;
            }
        }

        public String DefaultPassWord
        {
            get { return defaultPassWord; }
        }
    }
}
