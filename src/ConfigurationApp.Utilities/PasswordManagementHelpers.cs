using System;

namespace ConfigurationApp.Utilities
{
    public static class PasswordManagementHelpers
    {
        /// <summary>
        /// The oldest password-management server that the configuration steps work with.
        /// </summary>
        public static readonly Version MinimumServerVersion = new Version(1, 0);
    }
}
