using ConfigurationApp.Utilities;

using Moq;

using PasswordManagement.Interfaces;

using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Abstractions.TestingHelpers;
using System.Security;

using Xunit;

namespace RabbitMQ_Configuration.Tests
{
    public class ActionHandlerNewTests
    {
        /// <summary>
        /// Admin is created with an empty vhost, so its entry keeps the trailing space that the
        /// concatenation in the CreateUser callback leaves.
        /// </summary>
        private static readonly string[] InstallCalls =
        {
            "uninstall_rabbitmq.bat", "install_rabbitmq.bat", "rabbitmqctl.bat status",
            "delete guest", "create admin ", "vhost a", "create vhost_user a", "vhost b", "create vhost_user b"
        };

        private readonly List<string> _calls = new List<string>();

        /// <summary>
        /// Starts with "guest" so Install has a default account to delete and the final set can
        /// show it gone.
        /// </summary>
        private readonly HashSet<string> _users = new HashSet<string> { "guest" };

        private readonly Mock<IProcessHelpers> _processHelpers = new Mock<IProcessHelpers>();

        private readonly Mock<IPasswordManagementClient> _passwordManagementClient = new Mock<IPasswordManagementClient>();

        private readonly Mock<ISettings> _settings = new Mock<ISettings>();

        private readonly MockFileSystem _fileSystem = new MockFileSystem();

        public ActionHandlerNewTests()
        {
            this._processHelpers.Setup(p => p.Execute(It.IsAny<string>(), It.IsAny<string[]>()))
                .Returns((string fileName, string[] arguments) =>
                {
                    // Trim drops the trailing space left when a batch file is run with no
                    // arguments.
                    this._calls.Add((Path.GetFileName(fileName) + " " + string.Join(" ", arguments)).Trim());
                    // Only the status call gets output: a version tuple line, as a running broker
                    // would print.
                    return fileName.EndsWith("rabbitmqctl.bat") ? new[] { @"{rabbit,""RabbitMQ"",""3.10.8""}" } : new string[0];
                });
            this._passwordManagementClient.Setup(p => p.CreateUser(Target.RabbitMQ, It.IsAny<string>(), It.IsAny<string>()))
                .Callback((Target target, string userName, string vhost) => { this._calls.Add("create " + userName + " " + vhost); this._users.Add(userName); });
            this._passwordManagementClient.Setup(p => p.DeleteUser(Target.RabbitMQ, It.IsAny<string>()))
                .Callback((Target target, string userName) => { this._calls.Add("delete " + userName); this._users.Remove(userName); });
            this._passwordManagementClient.Setup(p => p.CreateVirtualHost(It.IsAny<string>()))
                .Callback((string vhost) => this._calls.Add("vhost " + vhost));
            this._passwordManagementClient.Setup(p => p.GetPasswordForUser(Target.RabbitMQ, It.IsAny<string>()))
                .Returns((Target target, string userName) => this._users.Contains(userName) ? new SecureString() : throw new ApplicationException("KeyNotFoundException"));
            this._settings.SetupGet(s => s.AdminUserName).Returns("admin");
            // The space after the comma checks that names are trimmed, since the calls expect
            // "vhost a" and "vhost b".
            this._settings.SetupGet(s => s.VirtualHostNames).Returns("a, b");
            this._settings.SetupGet(s => s.VirtualHostUserName).Returns("vhost_user");
            // Seeds the file at the handler's system Erlang cookie path so install steps that read
            // it find content.
            this._fileSystem.AddFile(ActionHandlerNew.SystemErlangCookiePath, new MockFileData("cookie"));
        }

        private int PerformAction(ActionType action)
        {
            var handler = new ActionHandlerNew("RabbitMQ_Configuration", new Version(1, 0, 0), null, "Company", this._settings.Object, Mock.Of<IServiceHelpers>(), new RegistryHelpers(), this._processHelpers.Object, this._fileSystem, this._passwordManagementClient.Object);
            return handler.PerformAction(action);
        }

        [Fact]
        public void Install_ReinstallsTheServiceReplacesGuestCreatesTheVirtualHostsAndSavesTheSettings()
        {
            Assert.Equal(0, PerformAction(ActionType.Install));

            Assert.Equal(InstallCalls, this._calls);
            Assert.Contains("admin", this._users);
            Assert.DoesNotContain("guest", this._users);
            this._settings.Verify(s => s.SaveToDisk(), Times.Once);
        }

        [Fact]
        public void Install_DeletesAnExistingVirtualHostUserBeforeCreatingItAgain()
        {
            this._users.Add("vhost_user");

            Assert.Equal(0, PerformAction(ActionType.Install));

            // The first five calls are uninstall, install, status, delete guest and create admin;
            // the extra delete must come right after them.
            Assert.Equal(new[] { "delete vhost_user", "vhost a", "create vhost_user a" }, this._calls.GetRange(5, 3));
        }

        [Theory]
        [InlineData(ActionType.Uninstall)]
        [InlineData(ActionType.RollbackInstall)]
        public void UninstallAndRollbackInstall_LoadTheSettingsUninstallTheServiceAndRemoveTheSettings(ActionType action)
        {
            Assert.Equal(0, PerformAction(action));

            Assert.Equal(new[] { "uninstall_rabbitmq.bat" }, this._calls);
            this._settings.Verify(s => s.LoadFromDisk(), Times.Once);
            this._settings.Verify(s => s.RemoveFromDisk(), Times.Once);
            this._settings.Verify(s => s.SaveToDisk(), Times.Never);
        }

        [Fact]
        public void RollbackUninstall_RunsInstall()
        {
            Assert.Equal(0, PerformAction(ActionType.RollbackUninstall));

            Assert.Equal(InstallCalls, this._calls);
            this._settings.Verify(s => s.SaveToDisk(), Times.Once);
        }

        [Fact]
        public void Repair_DoesNothing()
        {
            Assert.Equal(0, PerformAction(ActionType.Repair));

            Assert.Empty(this._calls);
            // Repair may not even read a setting, not just avoid saving.
            this._settings.VerifyNoOtherCalls();
        }

        [Fact]
        public void FailingInstall_RollsItselfBackAndReturnsInstallFailure()
        {
            this._settings.Setup(s => s.SaveToDisk()).Throws(new IOException("disk full"));

            // 1603 is the Windows Installer code for a fatal install error.
            Assert.Equal(1603, PerformAction(ActionType.Install));

            Assert.Equal("uninstall_rabbitmq.bat", this._calls[this._calls.Count - 1]);
            // Install rolls back with the settings it already holds, so nothing is reloaded.
            this._settings.Verify(s => s.LoadFromDisk(), Times.Never);
            this._settings.Verify(s => s.RemoveFromDisk(), Times.Once);
        }

        [Fact]
        public void FailingUninstall_RunsInstallAgainAndReturnsInstallFailure()
        {
            this._settings.Setup(s => s.LoadFromDisk()).Throws(new IOException("unreadable"));

            Assert.Equal(1603, PerformAction(ActionType.Uninstall));

            // LoadFromDisk throws before the uninstall batch runs, so the calls are exactly a
            // fresh install.
            Assert.Equal(InstallCalls, this._calls);
            this._settings.Verify(s => s.SaveToDisk(), Times.Once);
        }
    }
}
