using ConfigurationApp.Utilities;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Xunit;

namespace RabbitMQ_Configuration.Tests
{
    public class ArgumentsAndSettingsTests
    {
        /// <summary>
        /// One fixed log path is shared by every run.
        /// </summary>
        private static readonly string LogFilePath = Path.Combine(Path.GetTempPath(), "RabbitMQ_Configuration.Tests.log");

        private static List<string> CommandLine(string bundleName = "Bundle", string version = "3.10.8")
        {
            return new List<string> { "action=Install", "BundleName=" + bundleName, "InstalledRabbitMQVersion=" + version, "VirtualHostName=a,b", "VirtualHostUserName=user", "LogFilePath=" + LogFilePath };
        }

        [Fact]
        public void Parse_ReadsTheCommandLine()
        {
            var arguments = new Arguments();

            Assert.True(arguments.Parse(CommandLine()));

            Assert.Equal(ActionType.Install, arguments.Action);
            Assert.Equal("Bundle", arguments.BundleName);
            // No InstalledBuild argument is given, so it stays null.
            Assert.Null(arguments.InstalledBuild);
            // No admin name is passed, so this is the built-in default.
            Assert.Equal("dranono_admin_ndo", arguments.AdminUserName);
            Assert.Equal(new Version(3, 10, 8), arguments.InstalledRabbitMQVersion);
            Assert.Equal("a,b", arguments.VirtualHostName);
            Assert.Equal("user", arguments.VirtualHostUserName);
        }

        [Theory]
        [InlineData("VirtualHostName=a,b", null)]
        [InlineData("InstalledRabbitMQVersion=3.10.8", "InstalledRabbitMQVersion=latest")]
        [InlineData("action=Install", "action=Upgrade")]
        public void Parse_RefusesAMissingOrBadArgumentAndLogsTheCommandLine(string argument, string replacement)
        {
            List<string> args = CommandLine();
            args.Remove(argument);
            // A null replacement means the argument is just dropped.
            if (replacement != null)
            {
                args.Add(replacement);
            }

            // Clears earlier output so the assertion only sees this parse's log.
            File.Delete(LogFilePath);

            Assert.False(new Arguments().Parse(args));

            Assert.Contains("Unable to parse command line: " + string.Join(" ", args), File.ReadAllText(LogFilePath));
        }

        [Fact]
        public void Settings_ComeBackFromDiskWithTheirVersionUntilRemoved()
        {
            // A unique bundle name keeps this run's settings directory apart from other runs.
            string bundleName = "RabbitMQ_Configuration.Tests." + Guid.NewGuid().ToString("N");
            var saved = new Arguments();
            saved.Parse(CommandLine(bundleName));
            var current = new Arguments();
            current.Parse(CommandLine(bundleName, "1.0"));

            ((ISettings)new Settings(saved)).SaveToDisk();
            ISettings settings = new Settings(current);
            settings.LoadFromDisk();

            // The saved 3.10.8 wins over the 1.0 given on the current command line.
            Assert.Equal(new Version(3, 10, 8), settings.RabbitMQVersion);

            settings.RemoveFromDisk();
            settings = new Settings(current);
            settings.LoadFromDisk();

            // With the file removed, loading falls back to the current arguments.
            Assert.Equal(new Version(1, 0), settings.RabbitMQVersion);
            // A non-recursive delete fails unless RemoveFromDisk left the directory empty.
            Directory.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), bundleName));
        }
    }
}
