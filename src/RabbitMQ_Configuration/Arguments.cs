/*
 * Parses the command line on top of ArgumentsBase. It adds an optional admin user name and three
 * required values, which Settings later copies. Parse reports failure by returning false rather
 * than throwing.
 */
using ConfigurationApp.Utilities;
using ConfigurationApp.Utilities.Properties;

using Serilog;
using Serilog.Core;

using System;
using System.Collections.Generic;

namespace RabbitMQ_Configuration
{
    internal class Arguments : ArgumentsBase
    {
        /// <summary>
        /// Kept when no AdminUserName argument is given, because GetParameter receives this field
        /// by ref and leaves it as is in that case.
        /// </summary>
        private string _adminUserName = "dranono_admin_ndo";
        private Version _installedRabbitMQVersion;
        private string _virtualHostName;
        private string _virtualHostUserName;

        public string AdminUserName
        {
            get
            {
                return this._adminUserName;
            }
        }

        public Version InstalledRabbitMQVersion
        {
            get { return this._installedRabbitMQVersion; }
        }
        public string VirtualHostName
        {
            get { return this._virtualHostName; }
        }

        public string VirtualHostUserName
        {
            get { return this._virtualHostUserName; }
        }

        internal bool Parse(IReadOnlyCollection<string> args)
        {
            try
            {
                base.Parse(args);

                GetParameter(args, "AdminUserName", ref this._adminUserName);
                // Any missing required value makes the call throw, so Parse returns false through
                // the catch below.
                GetRequiredParameter(args, "InstalledRabbitMQVersion", ref this._installedRabbitMQVersion);
                GetRequiredParameter(args, "VirtualHostName", ref this._virtualHostName);
                GetRequiredParameter(args, "VirtualHostUserName", ref this._virtualHostUserName);

                return true;
            }
            catch (Exception ex)
            {
                // Log.Logger is configured only after parsing succeeds. Failures are therefore
                // written by a short-lived console and file logger, which is disposed right after
                // the message.
                using (Logger logger = new LoggerConfiguration().WriteTo.Console().WriteTo.File(LogFilePath, retainedFileCountLimit: 31).CreateLogger())
                {
                    logger.Error(ex, Resources.Unable_to_parse_command_line, string.Join(" ", args));
                }

                return false;
            }
        }
    }
}
