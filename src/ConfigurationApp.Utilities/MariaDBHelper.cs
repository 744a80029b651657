using System.Collections.Generic;
using System.Linq;

namespace ConfigurationApp.Utilities
{
    public static class MariaDBHelper
    {
        /// <summary>
        /// The entries of a comma-separated list, trimmed, without empty ones.
        /// </summary>
        public static IList<string> ToStringList(string value)
        {
            return value.Split(',').Select(e => e.Trim()).Where(e => e.Length > 0).ToList();
        }
    }
}
