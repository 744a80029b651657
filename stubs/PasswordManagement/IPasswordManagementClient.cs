// Replacement for the maker's password-management interfaces: the members that the configuration steps call.
using System;
using System.Runtime.InteropServices;
using System.Security;

namespace PasswordManagement.Interfaces
{
    public enum Target
    {
        RabbitMQ
    }

    public interface IPasswordManagementClient
    {
        void Connect(string host, Version minimumServerVersion);

        void CreateUser(Target target, string userName, string vhost);

        void DeleteUser(Target target, string userName);

        SecureString GetPasswordForUser(Target target, string userName);

        void CreateVirtualHost(string vhost);
    }

    public static class SecureStringExtensions
    {
        public static string Decrypt(this SecureString value)
        {
            IntPtr pointer = Marshal.SecureStringToGlobalAllocUnicode(value);
            try
            {
                return Marshal.PtrToStringUni(pointer);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(pointer);
            }
        }
    }
}
