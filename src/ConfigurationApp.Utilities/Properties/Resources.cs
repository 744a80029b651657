namespace ConfigurationApp.Utilities.Properties
{
    public static class Resources
    {
        public static string Unable_to_parse_command_line
        {
            get { return "Unable to parse command line: {CommandLine}"; }
        }
    }
}
