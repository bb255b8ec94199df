/*
 * Adds or removes a program's entry in the Windows Run registry key, either per user or
 * machine-wide, so that it launches at logon. Each method opens the key writable for the chosen
 * hive and changes it only if the named value's presence allows. It then closes the key.
 */
using Microsoft.Win32;
using System.Linq;

namespace SharedUtils
{
    internal static class SystemStartupHelper
    {
        public enum TipoInicializacao
        {
            CurrentUser,
            LocalMachine
        }

        /// <summary>
        /// Values under this subkey are launched when a user logs on. The current user hive affects
        /// only that user, and the local machine hive affects all users.
        /// </summary>
        private const string PathRegisterSubKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        public static void AddStartup(string AppName, string Path, TipoInicializacao tipoInicializacao = TipoInicializacao.CurrentUser)
        {
            RegistryKey rkey = null;

            switch (tipoInicializacao)
            {
                case TipoInicializacao.CurrentUser:
                    rkey = Registry.CurrentUser.OpenSubKey(PathRegisterSubKey, true);
                    break;
                case TipoInicializacao.LocalMachine:
                    rkey = Registry.LocalMachine.OpenSubKey(PathRegisterSubKey, true);
                    break;
                // An undefined enum value, such as one cast from an integer, leaves the key null,
                // so the method does nothing.
                default:
                    break;
            }

            // An existing entry with the same name is left untouched, so calling again with a
            // different path does not change the stored command.
            if (rkey != null
                && rkey.GetValueNames()
                        .Where(k => k == AppName)
                        .Count() == 0)
            {
                // The path is wrapped in quotes so that a path with spaces, such as C:\Program
                // Files\App\app.exe, is read as one command.
                rkey.SetValue(AppName, $@"""{Path}""");
            }
            rkey?.Close();
        }

        public static void RemoveStartup(string AppName, TipoInicializacao tipoInicializacao = TipoInicializacao.CurrentUser)
        {
            RegistryKey rkey = null;

            switch (tipoInicializacao)
            {
                case TipoInicializacao.CurrentUser:
                    rkey = Registry.CurrentUser.OpenSubKey(PathRegisterSubKey, true);
                    break;
                case TipoInicializacao.LocalMachine:
                    rkey = Registry.LocalMachine.OpenSubKey(PathRegisterSubKey, true);
                    break;
                default:
                    break;
            }

            // It deletes only when the value exists, because DeleteValue without a flag throws if
            // the name is missing.
            if (rkey != null
                && rkey.GetValueNames()
                       .Where(k => k == AppName)
                       .Count() > 0)
            {
                rkey.DeleteValue(AppName);
            }
            // The null-conditional call skips closing when no key was opened.
            rkey?.Close();
        }
    }
}
