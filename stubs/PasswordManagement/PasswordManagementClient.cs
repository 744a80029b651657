// Replacement for the maker's password-management service and its client. It does the work on the
// local RabbitMQ by handing on to rabbitmqctl (Debian's rabbitmq-server, on the PATH), and keeps the
// passwords it made in a file under the common application data folder, so that a later run finds them.
using PasswordManagement.Interfaces;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Cryptography;

namespace PasswordManagement.Client
{
    public class PasswordManagementClient : IPasswordManagementClient
    {
        private static readonly string PasswordsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PasswordManagement", "passwords.txt");

        /// <summary>
        /// The host is not used: the users and virtual hosts are those of the local RabbitMQ.
        /// </summary>
        public void Connect(string host, Version minimumServerVersion)
        {
            Version version = typeof(PasswordManagementClient).Assembly.GetName().Version;
            if (version < minimumServerVersion)
            {
                throw new ApplicationException("Password management server " + version + " is older than " + minimumServerVersion);
            }
        }

        public void CreateUser(Target target, string userName, string vhost)
        {
            if (!RabbitMQCtl("list_users", "--quiet", "--no-table-headers").Select(l => l.Split('\t')[0]).Contains(userName))
            {
                var bytes = new byte[16];
                using (var random = new RNGCryptoServiceProvider())
                {
                    random.GetBytes(bytes);
                }

                string password = BitConverter.ToString(bytes).Replace("-", string.Empty);
                RabbitMQCtl("add_user", userName, password);
                Dictionary<string, string> passwords = ReadPasswords();
                passwords[userName] = password;
                WritePasswords(passwords);
            }

            if (vhost == null)
            {
                RabbitMQCtl("set_user_tags", userName, "administrator");
            }
            else
            {
                RabbitMQCtl("set_permissions", "-p", vhost, userName, ".*", ".*", ".*");
            }
        }

        public void DeleteUser(Target target, string userName)
        {
            RabbitMQCtl("delete_user", userName);
            Dictionary<string, string> passwords = ReadPasswords();
            passwords.Remove(userName);
            WritePasswords(passwords);
        }

        public SecureString GetPasswordForUser(Target target, string userName)
        {
            string password;
            if (!ReadPasswords().TryGetValue(userName, out password))
            {
                throw new ApplicationException("KeyNotFoundException: no password is kept for " + target + " user " + userName);
            }

            var secure = new SecureString();
            foreach (char c in password)
            {
                secure.AppendChar(c);
            }

            return secure;
        }

        public void CreateVirtualHost(string vhost)
        {
            if (!RabbitMQCtl("list_vhosts", "--quiet", "--no-table-headers").Contains(vhost))
            {
                RabbitMQCtl("add_vhost", vhost);
            }
        }

        private static Dictionary<string, string> ReadPasswords()
        {
            return File.Exists(PasswordsPath)
                ? File.ReadAllLines(PasswordsPath).Select(l => l.Split(new[] { '=' }, 2)).ToDictionary(p => p[0], p => p[1])
                : new Dictionary<string, string>();
        }

        private static void WritePasswords(Dictionary<string, string> passwords)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PasswordsPath));
            File.WriteAllLines(PasswordsPath, passwords.Select(p => p.Key + "=" + p.Value));
        }

        private static List<string> RabbitMQCtl(params string[] arguments)
        {
            var startInfo = new ProcessStartInfo("rabbitmqctl", string.Join(" ", arguments.Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };

            using (Process process = Process.Start(startInfo))
            {
                var error = process.StandardError.ReadToEndAsync();
                List<string> lines = process.StandardOutput.ReadToEnd().Split('\n').Select(l => l.TrimEnd('\r')).ToList();
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    throw new ApplicationException("rabbitmqctl " + arguments[0] + " failed: " + error.Result.Trim());
                }

                return lines;
            }
        }
    }
}
