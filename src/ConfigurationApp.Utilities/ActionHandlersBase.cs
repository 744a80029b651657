using Serilog;

using System;

namespace ConfigurationApp.Utilities
{
    /// <summary>
    /// Runs the installer's action; a failed Install or Uninstall is rolled back.
    /// </summary>
    public abstract class ActionHandlersBase
    {
        /// <summary>ERROR_INSTALL_FAILURE</summary>
        private const int InstallFailure = 1603;

        private readonly string _productName;

        private readonly Version _productVersion;

        private readonly string _configurationBuild;

        private readonly string _companyName;

        protected ActionHandlersBase(string productName, Version productVersion, string configurationBuild, string companyName, IRegistryHelpers registryHelpers)
        {
            this._productName = productName;
            this._productVersion = productVersion;
            this._configurationBuild = configurationBuild;
            this._companyName = companyName;
        }

        public int PerformAction(ActionType action)
        {
            Log.Information("{Action} of {Company} {Product} {Version} (installed build {Build})", action, this._companyName, this._productName, this._productVersion, this._configurationBuild ?? "none");
            try
            {
                switch (action)
                {
                    case ActionType.Install:
                        Install();
                        break;
                    case ActionType.Uninstall:
                        Uninstall();
                        break;
                    case ActionType.Repair:
                        Repair();
                        break;
                    case ActionType.RollbackInstall:
                        RollbackInstall(false);
                        break;
                    case ActionType.RollbackUninstall:
                        RollbackUninstall(false);
                        break;
                }

                Log.Information("{Action} done", action);
                return 0;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "{Action} failed", action);
                try
                {
                    if (action == ActionType.Install)
                    {
                        RollbackInstall(true);
                    }
                    else if (action == ActionType.Uninstall)
                    {
                        RollbackUninstall(true);
                    }
                }
                catch (Exception rollbackEx)
                {
                    Log.Error(rollbackEx, "Rollback of {Action} failed", action);
                }

                return InstallFailure;
            }
        }

        protected abstract void Install();

        protected abstract void Uninstall();

        protected abstract void Repair();

        protected abstract void RollbackInstall(bool isInternal);

        protected abstract void RollbackUninstall(bool isInternal);
    }
}
