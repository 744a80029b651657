/*
 * Holds the RabbitMQ settings that ActionHandlerNew reads and persists. They are filled from
 * parsed Arguments and stored through SettingsBase. ISettings exposes the load, save and remove
 * operations through explicit implementations that forward to the base methods.
 */
using ConfigurationApp.Utilities;

using System;
using System.IO.Abstractions;

namespace RabbitMQ_Configuration
{
    internal interface ISettings
    {
        Version RabbitMQVersion { get; }

        string VirtualHostNames { get; }

        string VirtualHostUserName { get; }

        string AdminUserName { get; }

        void LoadFromDisk();

        void RemoveFromDisk();

        void SaveToDisk();
    }

    public class Settings : SettingsBase, ISettings
    {
        /// <summary>
        /// Uses an empty bundle name and leaves every property unset (null).
        /// </summary>
        public Settings()
            : base(string.Empty, new FileSystem())
        {
        }

        internal Settings(Arguments args)
            : this(args, new FileSystem())
        {
        }

        private Settings(Arguments args, IFileSystem fileSystem)
            : base(args.BundleName, fileSystem)
        {
            AdminUserName = args.AdminUserName;
            RabbitMQVersion = args.InstalledRabbitMQVersion;
            // The single VirtualHostName argument becomes VirtualHostNames, which
            // AddVirtualHostAndUser splits into a list.
            VirtualHostNames = args.VirtualHostName;
            VirtualHostUserName = args.VirtualHostUserName;
        }

        public Version RabbitMQVersion { get; set; }

        public string VirtualHostNames { get; set; }

        public string VirtualHostUserName { get; set; }

        public string AdminUserName { get; set; }


        /// <summary>
        /// Explicit, so these members are reachable only through ISettings and each simply calls
        /// the SettingsBase method of the same name.
        /// </summary>
        void ISettings.LoadFromDisk()
        {
            base.LoadFromDisk();
        }

        void ISettings.RemoveFromDisk()
        {
            base.RemoveFromDisk();
        }

        void ISettings.SaveToDisk()
        {
            base.SaveToDisk();
        }
    }
}
