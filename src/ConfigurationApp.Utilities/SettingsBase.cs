using System;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using System.Reflection;

namespace ConfigurationApp.Utilities
{
    /// <summary>
    /// Keeps the public properties of the derived class as Name=Value lines in a file
    /// under the common application data folder, in a folder named by the bundle.
    /// </summary>
    public abstract class SettingsBase
    {
        private readonly IFileSystem _fileSystem;

        private readonly string _filePath;

        protected SettingsBase(string bundleName, IFileSystem fileSystem)
        {
            this._fileSystem = fileSystem;
            this._filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), bundleName, GetType().Name + ".ini");
        }

        private PropertyInfo[] Properties
        {
            get { return GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanRead && p.CanWrite).ToArray(); }
        }

        public void SaveToDisk()
        {
            this._fileSystem.Directory.CreateDirectory(Path.GetDirectoryName(this._filePath));
            this._fileSystem.File.WriteAllLines(this._filePath, Properties.Where(p => p.GetValue(this) != null).Select(p => p.Name + "=" + p.GetValue(this)));
        }

        public void LoadFromDisk()
        {
            if (!this._fileSystem.File.Exists(this._filePath))
            {
                return;
            }

            foreach (string line in this._fileSystem.File.ReadAllLines(this._filePath))
            {
                string[] pair = line.Split(new[] { '=' }, 2);
                PropertyInfo property = Properties.FirstOrDefault(p => p.Name == pair[0]);
                if (property != null && pair.Length == 2)
                {
                    property.SetValue(this, property.PropertyType == typeof(string) ? pair[1] : property.PropertyType.GetMethod("Parse", new[] { typeof(string) }).Invoke(null, new object[] { pair[1] }));
                }
            }
        }

        public void RemoveFromDisk()
        {
            if (this._fileSystem.File.Exists(this._filePath))
            {
                this._fileSystem.File.Delete(this._filePath);
            }
        }
    }
}
