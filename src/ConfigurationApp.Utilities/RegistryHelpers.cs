namespace ConfigurationApp.Utilities
{
    public interface IRegistryHelpers
    {
    }

    public class RegistryHelpers : IRegistryHelpers
    {
    }
}
