/*
 * Entry point: parses arguments, sets up the global Serilog logger, and makes ERLANG_HOME visible
 * to processes started from here. It then logs a banner and runs the requested action through
 * ActionHandlerNew. The exit code is 160 for bad arguments, -1 for an unhandled exception, and
 * otherwise whatever PerformAction returns.
 */
using ConfigurationApp.Utilities;

using Serilog;
using Serilog.Core;

using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Reflection;
using System.ServiceProcess;

namespace RabbitMQ_Configuration
{
    [ExcludeFromCodeCoverage]
    internal static class Program
    {
        private static int Main(string[] args)
        {
            Arguments arguments = new Arguments();
            if (!arguments.Parse(args))
            {
                return 160;
            }

            // The file sink caps each file at 1024 * 1024 * 1024 = 1,073,741,824 bytes and keeps
            // 31 files. Assigning Log.Logger routes every static Log call in ActionHandlerNew here
            // until the using block disposes the logger.
            using (Logger logger = new LoggerConfiguration().MinimumLevel.Debug().WriteTo.Console().WriteTo.File(arguments.LogFilePath, fileSizeLimitBytes: 1024 * 1024 * 1024, retainedFileCountLimit: 31).CreateLogger())
            {
                Log.Logger = logger;

                // When the process value is empty, the machine-level ERLANG_HOME is copied into
                // this process's environment, so the batch scripts and rabbitmqctl run later can
                // find Erlang.
                if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("ERLANG_HOME", EnvironmentVariableTarget.Process)))
                {
                    var value = Environment.GetEnvironmentVariable("ERLANG_HOME", EnvironmentVariableTarget.Machine);
                    Log.Debug("Adding ERLANG_HOME={value} to environment", value);
                    Environment.SetEnvironmentVariable("ERLANG_HOME", value, EnvironmentVariableTarget.Process);
                }

                try
                {
                    FileVersionInfo productInfo = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);

                    Log.Information(new string('*', 60));
                    Log.Information(@"Package Details:");
                    Log.Information(@"    Name:                       {packageName}", productInfo.ProductName);
                    Log.Information(@"    Version:                    {packageVersion}", productInfo.ProductVersion);
                    // InstalledBuild may be null, which is shown as "none".
                    Log.Information(@"    Installed Build:          {packageBuild}", arguments.InstalledBuild?.ToString() ?? "none");
                    Log.Information(string.Empty);
                    Log.Information(@"RabbitMQ Server Version:        {version}", arguments.InstalledRabbitMQVersion);
                    Log.Information(new string('*', 60));
                    Log.Information(string.Empty);

                    // Version.Parse throws if the product version is not in dotted numeric form.
                    // That, like any other exception here, ends with a fatal log and -1.
                    var actionHandler = new ActionHandlerNew(productInfo.ProductName, Version.Parse(productInfo.ProductVersion), arguments.InstalledBuild, productInfo.CompanyName, new Settings(arguments));
                    return actionHandler.PerformAction(arguments.Action);
                }
                catch (Exception ex)
                {
                    Log.Fatal(ex, @"!!!!Unhandled exception!!!!");
                    return -1;
                }
            }
        }
    }
}
