/*
 * Installs, uninstalls and rolls back a Windows RabbitMQ service and its accounts, through the
 * Install, Uninstall and Rollback overrides of ActionHandlersBase. Service changes run as batch
 * files written to the temp folder that call the server's sbin scripts. Readiness is checked by
 * polling rabbitmqctl status and the Windows service state. Accounts and virtual hosts go through
 * IPasswordManagementClient, which is reconnected to localhost before each group of calls.
 * ISettings is loaded, saved or removed on disk around these steps, and the client is released in
 * Dispose.
 */
using ConfigurationApp.Utilities;

using PasswordManagement.Client;
using PasswordManagement.Interfaces;

using Serilog;

using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using System.Security;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Threading;

using Environment = System.Environment;

namespace RabbitMQ_Configuration
{
    internal class ActionHandlerNew : ActionHandlersBase, IDisposable
    {
        /// <summary>
        /// Expanded once, when the class is first used. SbinPath below is built from it and points
        /// at the scripts that every service step runs.
        /// </summary>
        internal static readonly string RabbitHome = Environment.ExpandEnvironmentVariables(@"%PROGRAMFILES%\RabbitMQ Server\rabbitmq_server-ndo");

        internal static readonly string SbinPath = Path.Combine(RabbitHome, "sbin");

        private readonly IFileSystem _fileSystem;

        private readonly IPasswordManagementClient _passwordManagementClient;

        private readonly IProcessHelpers _processHelpers;

        private readonly IServiceHelpers _serviceHelpers;

        private readonly ISettings _settings;

        /// <summary>
        /// Computed on each read. CopyErlangCookie keeps this system-profile copy and
        /// UserErlangCookiePath in step, and waits for this one to be non-empty.
        /// </summary>
        internal static string SystemErlangCookiePath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "config", "systemprofile", ".erlang.cookie"); }
        }

        internal static string UserErlangCookiePath
        {
            get { return Path.Combine(Environment.ExpandEnvironmentVariables(@"%PROGRAMDATA%\Thermo Scientific"), ".erlang.cookie"); }
        }

        /// <summary>
        /// Used to tell if the uninstall key has been installed.
        /// </summary>
        internal static string UninstallKeyName
        {
            get { return "RabbitMQ NanoDrop One"; }
        }

        /// <summary>
        /// Same text as UninstallKeyName; EnsureRabbitMQIsRunning looks up the Windows service by
        /// this name.
        /// </summary>
        internal static string ServiceName
        {
            get { return "RabbitMQ NanoDrop One"; }
        }

        /// <summary>
        /// Supplies concrete service, registry, process, file-system and password-management
        /// helpers. The protected internal overload takes them as parameters so other
        /// implementations can be passed in.
        /// </summary>
        public ActionHandlerNew(string productName, Version productVersion, string configurationBuild, string companyName, ISettings settings)
            : this(productName, productVersion, configurationBuild, companyName, settings, new ServiceHelpers(), new RegistryHelpers(), new ProcessHelpers(), new FileSystem(), new PasswordManagementClient())
        { }

        protected internal ActionHandlerNew(string productName, Version productVersion, string configurationBuild, string companyName, ISettings settings, IServiceHelpers serviceHelpers, IRegistryHelpers registryHelpers, IProcessHelpers processHelpers, IFileSystem fileSystem, IPasswordManagementClient passwordManagementClient)
          : base(productName, productVersion, configurationBuild, companyName, registryHelpers)
        {
            this._settings = settings;
            this._serviceHelpers = serviceHelpers;
            this._processHelpers = processHelpers;
            this._fileSystem = fileSystem;
            this._passwordManagementClient = passwordManagementClient;
        }

        /// <summary>
        /// Order matters. The service is reinstalled before the cookie is synced. The broker status
        /// is then awaited for up to two minutes, without failing if it never answers. The admin is
        /// set up before the virtual hosts. Settings are saved only if every earlier step returned
        /// without throwing.
        /// </summary>
        protected override void Install()
        {
            ReInstallRabbitMQ();

            CopyErlangCookie();

            WaitForRabbitMQ();

            ReplaceAdminUser(this._settings);

            AddVirtualHostAndUser(_settings);

            this._settings.SaveToDisk();
        }

        /// <summary>
        /// Left empty, so a repair request changes nothing here.
        /// </summary>
        protected override void Repair()
        {
        }

        /// <summary>
        /// Only an outside rollback (isInternal false) reloads the saved settings first. Both paths
        /// then remove the service and delete the saved settings.
        /// </summary>
        protected override void RollbackInstall(bool isInternal)
        {
            if (!isInternal)
            {
                this._settings.LoadFromDisk();
            }

            UnInstallRabbitMQService();
            this._settings.RemoveFromDisk();
        }

        /// <summary>
        /// Undoing an uninstall is a full Install, which rebuilds the service and accounts from the
        /// current settings.
        /// </summary>
        protected override void RollbackUninstall(bool isInternal)
        {
            Install();
        }

        protected override void Uninstall()
        {
            // Loads the saved settings, removes the service, then deletes the saved settings.
            this._settings.LoadFromDisk();
            UnInstallRabbitMQService();
            this._settings.RemoveFromDisk();
        }

        /// <summary>
        /// Solve issue where the installer fails to see the Erlang cookie file.
        /// </summary>
        protected void CopyErlangCookie()
        {
            // Works in two directions. A user copy only fills in a missing system copy. The system
            // copy is then pushed to the user path by TryCopy, whose failures are only logged.
            Log.Debug("Copying the Erlang OTP cookie file from the system profile to the user profile");
            if (!File.Exists(SystemErlangCookiePath) && File.Exists(UserErlangCookiePath))
            {
                File.Copy(UserErlangCookiePath, SystemErlangCookiePath, true);
            }

            TryCopy(SystemErlangCookiePath, UserErlangCookiePath);

            Log.Debug("Waiting for the cookie file to exist");
            using (CancellationTokenSource source = new CancellationTokenSource(TimeSpan.FromMinutes(1)))
            {
                // Polls once a second for up to one minute until the system cookie exists and
                // holds at least one byte; an empty file counts as missing.
                while (!source.IsCancellationRequested && (!_fileSystem.File.Exists(SystemErlangCookiePath) || _fileSystem.File.ReadAllBytes(SystemErlangCookiePath).Length == 0))
                {
                    Thread.Sleep(TimeSpan.FromSeconds(1));
                }

                // Reached both on success and on timeout, so the token state tells them apart. A
                // timeout throws, and Install stops before the broker wait and the account steps.
                if (source.IsCancellationRequested)
                {
                    throw new Exception(@"Erlang Cookie file not created at " + SystemErlangCookiePath + @" within 1 minute");
                }
            }

            Log.Information(@"CopyErlangCookie erlang cookie file copied.");
        }

        /// <summary>
        /// Best-effort copy: any exception, from directory creation to the copy itself, is caught
        /// and logged at Debug level, so the caller carries on.
        /// </summary>
        private void TryCopy(string source, string target)
        {
            try
            {
                string dirName = Path.GetDirectoryName(target);
                if (dirName != null && !Directory.Exists(dirName))
                {
                    Directory.CreateDirectory(dirName);
                }

                // Ensure the target is not set to read-only
                if (_fileSystem.File.Exists(target))
                    _fileSystem.File.SetAttributes(target, _fileSystem.File.GetAttributes(target) & ~(FileAttributes.ReadOnly | FileAttributes.System));
                // The overwrite flag replaces an existing target. Clearing ReadOnly and System
                // just above is what lets that succeed on a file carrying those attributes.
                File.Copy(source, target, true);
                Log.Information("copy to {0} successfully.", target);
            }
            catch (Exception e)
            {
                Log.Debug("copy to {0} failed. {1}", target, e.Message);
            }
        }

        /// <summary>
        /// Removes first, unconditionally, so Install over an existing service starts from a fresh
        /// registration and plugin state.
        /// </summary>
        private void ReInstallRabbitMQ()
        {
            UnInstallRabbitMQService();

            InstallRabbitMQService();
        }

        private void InstallRabbitMQService()
        {
            // Any leftover script from an earlier run is deleted before a new one is written.
            string scriptpath = Path.Combine(Path.GetTempPath(), "install_rabbitmq.bat");
            if (File.Exists(scriptpath))
            {
                File.Delete(scriptpath);
                Log.Debug(" " + scriptpath + " has been removed.");
            }

            Log.Information(@"sbin path of RabbitMQ Server: " + SbinPath + " ");

            // pushd lets the call lines use bare script names, and popd restores the folder. call
            // makes each nested batch return so the next line runs. The management plugin is
            // enabled before the service is installed and started.
            File.WriteAllLines(scriptpath,
                               new List<string>
                               {
                                   "@echo off",
                                   @"pushd " + SbinPath,
                                   "call rabbitmq-plugins.bat enable rabbitmq_management",
                                   "call rabbitmq-service.bat install",
                                   "call rabbitmq-service.bat start",
                                   "popd"
                               });
            // Output lines are logged when Execute returns any; a null result is skipped, and no
            // exit status is checked here.
            IEnumerable<string> info = _processHelpers.Execute(scriptpath);

            if (info != null)
            {
                Log.Information("install_rabbitmq.bat output " + string.Join("\n", info) + " ");
            }
        }

        private void UnInstallRabbitMQService()
        {
            // Mirrors the install script in reverse, from its own temp file: disable the plugin,
            // stop the service, then remove it.
            string scriptpath = Path.Combine(Path.GetTempPath(), "uninstall_rabbitmq.bat");
            if (File.Exists(scriptpath))
            {
                File.Delete(scriptpath);
                Log.Debug(" " + scriptpath + " has been removed.");
            }

            Log.Information(@"sbin path of RabbitMQ Server: " + SbinPath + " ");

            File.WriteAllLines(scriptpath,
                               new List<string>
                               {
                                   "@echo off",
                                   "pushd " + SbinPath,
                                   @"call rabbitmq-plugins.bat disable rabbitmq_management",
                                   @"call rabbitmq-service.bat stop",
                                   @"call rabbitmq-service.bat remove",
                                   "popd",
                               });
            IEnumerable<string> info = _processHelpers.Execute(scriptpath);
            if (info != null)
            {
                Log.Information("uninstall_rabbitmq.bat output " + string.Join("\n", info) + " ");
            }
        }

        /// <summary>
        /// Polls rabbitmqctl status every five seconds for up to two minutes of wall-clock time,
        /// plus however long the calls themselves take. It returns, never throws: on readiness, on
        /// any exception in the loop body, or when time runs out.
        /// </summary>
        private void WaitForRabbitMQ()
        {
            var delay = TimeSpan.FromMinutes(2);
            var start = DateTime.Now;
            while (DateTime.Now - start <= delay)
            {
                try
                {
                    Log.Information("RabbitMQ with rabbitmqctl.bat status");
                    var statusInfo = _processHelpers.Execute(Path.Combine(SbinPath, "rabbitmqctl.bat"), "status").ToList();
                    // Ready means some output line contains the rabbit application tuple with a
                    // three-part numeric version, such as {rabbit,"RabbitMQ","a.b.c"} with digits
                    // in place of a, b and c.
                    if (statusInfo.Any(e => Regex.IsMatch(e, @"\{rabbit,""RabbitMQ"",""\d+.\d+.\d+""\}")))
                    {
                        Log.Information("RabbitMQ is ready for processing request.");
                        break;
                    }

                    // Not ready yet: start the service if needed before the next poll. This can
                    // block for up to two minutes per wait inside that method.
                    EnsureRabbitMQIsRunning();
                }
                catch (Exception ex)
                {
                    Log.Information(ex, "RabbitMQ with rabbitmqctl.bat status failed");
                    break;
                }

                Thread.Sleep(TimeSpan.FromSeconds(5));
            }
        }

        /// <summary>
        /// Tolerates every failure. A missing service is logged as an error and the method returns;
        /// any exception thrown inside is logged at Information level.
        /// </summary>
        private void EnsureRabbitMQIsRunning()
        {
            try
            {
                var waitDelay = TimeSpan.FromMinutes(2);
                IServiceController service = _serviceHelpers.GetService(ServiceName);

                if (service == null)
                {
                    Log.Error("RabbitMQ is not installed on this computer.");
                    return;
                }

                // A pending stop is waited out, for up to two minutes, so that the Stopped check
                // below can then issue a start.
                if (service.Status == ServiceControllerStatus.StopPending)
                {
                    Log.Information($"RabbitMQ is in {service.Status}.");
                    service.WaitForStatus(ServiceControllerStatus.Stopped, waitDelay);
                }

                if (service.Status == ServiceControllerStatus.Stopped)
                {
                    Log.Information($"RabbitMQ is in {service.Status}. Ask it to start.");
                    _processHelpers.Execute(Path.Combine(SbinPath, "rabbitmq-service.bat"), "start");
                }

                // Reached from whatever state the service was in, including StartPending, and
                // waits up to two minutes for Running.
                service.WaitForStatus(ServiceControllerStatus.Running, waitDelay);
            }
            catch (Exception ex)
            {
                Log.Information($"Starting RabbitMQ failed: {ex.Message}.");
            }
        }

        /// <summary>
        /// Deleting guest and creating the admin share one try block. If the guest delete throws,
        /// the admin account is not created and only a warning is logged.
        /// </summary>
        private void ReplaceAdminUser(ISettings settings)
        {
            Log.Information("Replacing default RabbitMQ admin user");

            try
            {
                _passwordManagementClient.Connect("localhost", PasswordManagementHelpers.MinimumServerVersion);
                // This will fail if we are already using rabbitUser as an admin user.
                _passwordManagementClient.DeleteUser(Target.RabbitMQ, "guest");
                Log.Information(@"RabbitMQ: ""guest"" account deleted");

                CreateUser(_settings.AdminUserName);
            }
            catch (Exception e)
            {
                Log.Warning("RabbitMQ: Failed to delete account guest {0}", e.Message);
            }

            Log.Information("RabbitMQ: Replacing default RabbitMQ admin user end");
        }

        /// <summary>
        /// A null vhost is passed to the client as is. After the create, the client reconnects and
        /// the new password is fetched and decrypted. The value is discarded, so that step only
        /// fails if the password cannot be read back.
        /// </summary>
        private void CreateUser(string userName, string vhost = null)
        {
            try
            {
                _passwordManagementClient.Connect("localhost", PasswordManagementHelpers.MinimumServerVersion);
                _passwordManagementClient.CreateUser(Target.RabbitMQ, userName, vhost);
                _passwordManagementClient.Connect("localhost", PasswordManagementHelpers.MinimumServerVersion);
                _passwordManagementClient.GetPasswordForUser(Target.RabbitMQ, userName).Decrypt();
                Log.Debug(@"RabbitMQ: Q {0} ""{1}"" account created", Target.RabbitMQ, userName);

                Log.Information(@"RabbitMQ: Q and admin created.");
            }
            catch (ApplicationException e)
            {
                // An ApplicationException is logged, then the create is tried once more on a fresh
                // connection. If that second attempt throws, the exception goes to the caller.
                // Other exception types are not caught here.
                Log.Error(@"RabbitMQ: ""{0}"" account create failed: {1}", userName, e.Message);
                _passwordManagementClient.Connect("localhost", PasswordManagementHelpers.MinimumServerVersion);
                _passwordManagementClient.CreateUser(Target.RabbitMQ, userName, vhost);
            }
        }

        /// <summary>
        /// Reads the user's password as an existence test. Success means true, and an exception
        /// whose message contains "KeyNotFoundException" means false. Any other exception is
        /// rethrown.
        /// </summary>
        private bool HasUser(string userName)
        {
            try
            {
                _passwordManagementClient.Connect("localhost", PasswordManagementHelpers.MinimumServerVersion);
                _passwordManagementClient.GetPasswordForUser(Target.RabbitMQ, userName).Decrypt();
                Log.Verbose("{0} Get {1} password", userName, Target.RabbitMQ);
            }
            catch (Exception ex)
            {
                if (!ex.Message.Contains("KeyNotFoundException"))
                {
                    throw;
                }

                Log.Warning("RabbitMQ user " + userName + " does not exist.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// An existing virtual-host user is deleted first, so each CreateUser below makes it anew.
        /// Each listed name then gets a virtual host and the user created against it. Only
        /// ApplicationException is caught, which skips the remaining hosts; other exceptions leave
        /// Install.
        /// </summary>
        private void AddVirtualHostAndUser(ISettings settings)
        {
            Log.Information("RabbitMQ: AddVirtualHostAndUser Begin");

            Log.Information("RabbitMQ: Creating multiple virtual hosts \"{hostName}\"", settings.VirtualHostNames);
            try
            {
                // VirtualHostNames holds the whole list as one string, which
                // MariaDBHelper.ToStringList splits here.
                IList<string> vhosts = MariaDBHelper.ToStringList(settings.VirtualHostNames);

                // Create one virtual host with some VirtualHostUserName and a matching user
                if (HasUser(settings.VirtualHostUserName))
                {
                    _passwordManagementClient.Connect("localhost", PasswordManagementHelpers.MinimumServerVersion);
                    // This will fail if we are already using rabbit as an admin user.
                    _passwordManagementClient.DeleteUser(Target.RabbitMQ, settings.VirtualHostUserName);
                }

                // One connection serves every CreateVirtualHost call; CreateUser reconnects on its
                // own between hosts.
                _passwordManagementClient.Connect("localhost", PasswordManagementHelpers.MinimumServerVersion);
                foreach (string vhost in vhosts)
                {
                    _passwordManagementClient.CreateVirtualHost(vhost);

                    Log.Information(@"RabbitMQ: {Server} Virtual host created {VirtualHost} ", PasswordManagementHelpers.MinimumServerVersion, vhost);

                    // The same user name goes with every host, so with two hosts CreateUser runs
                    // twice for that name, once per vhost.
                    CreateUser(settings.VirtualHostUserName, vhost);
                }
            }
            catch (ApplicationException e)
            {
                Log.Error("RabbitMQ: AddVirtualHostAndUser failed: {0}", e.Message);
            }

            Log.Information("RabbitMQ: AddVirtualHostAndUser End");
        }

        /// <summary>
        /// Disposes the password-management client only when it implements IDisposable; the other
        /// helpers are not released.
        /// </summary>
        public void Dispose()
        {
            (_passwordManagementClient as IDisposable)?.Dispose();
        }
    }
}
