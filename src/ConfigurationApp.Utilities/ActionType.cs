namespace ConfigurationApp.Utilities
{
    public enum ActionType
    {
        Install,
        Uninstall,
        Repair,
        RollbackInstall,
        RollbackUninstall
    }
}
