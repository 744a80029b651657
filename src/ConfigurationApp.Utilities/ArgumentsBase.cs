using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ConfigurationApp.Utilities
{
    /// <summary>
    /// The installer's Name=Value command line; names are case-insensitive.
    /// </summary>
    public class ArgumentsBase
    {
        private string _bundleName;
        private string _installedBuild;
        private string _logFilePath = Path.Combine(Path.GetTempPath(), "ConfigurationApp.log");

        public ActionType Action { get; private set; }

        public string BundleName
        {
            get { return this._bundleName; }
        }

        public string InstalledBuild
        {
            get { return this._installedBuild; }
        }

        public string LogFilePath
        {
            get { return this._logFilePath; }
        }

        protected void Parse(IReadOnlyCollection<string> args)
        {
            GetParameter(args, "LogFilePath", ref this._logFilePath);
            string text = null;
            GetRequiredParameter(args, "Action", ref text);
            ActionType action;
            if (!Enum.TryParse(text, true, out action) || !Enum.IsDefined(typeof(ActionType), action))
            {
                throw new ArgumentException("Unknown Action " + text);
            }

            Action = action;
            GetRequiredParameter(args, "BundleName", ref this._bundleName);
            GetParameter(args, "InstalledBuild", ref this._installedBuild);
        }

        protected static void GetParameter(IReadOnlyCollection<string> args, string name, ref string value)
        {
            string prefix = name + "=";
            string arg = args.LastOrDefault(a => a.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
            if (arg != null)
            {
                value = arg.Substring(prefix.Length);
            }
        }

        protected static void GetRequiredParameter(IReadOnlyCollection<string> args, string name, ref string value)
        {
            string text = null;
            GetParameter(args, name, ref text);
            if (string.IsNullOrEmpty(text))
            {
                throw new ArgumentException("Missing required argument " + name);
            }

            value = text;
        }

        protected static void GetRequiredParameter(IReadOnlyCollection<string> args, string name, ref Version value)
        {
            string text = null;
            GetRequiredParameter(args, name, ref text);
            value = Version.Parse(text);
        }
    }
}
