using System;
using System.Linq;
using Microsoft.Win32;

namespace ZALVIRIO
{
    /// <summary>Who the user of this computer is.</summary>
    public static class ShellUserProfileHelper
    {
        /// <summary>The user's name: the signed-in Windows user's display name where Windows has one, else the account name.</summary>
        public static string GetUserDisplayName()
        {
            try
            {
                if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                    using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Office\Common\UserInfo"))
                        if (key?.GetValue("UserName") is string name && name.Length > 0)
                            return name;
            }
            catch (Exception exc) when (exc is System.Security.SecurityException || exc is UnauthorizedAccessException)
            {
            }
            return Environment.UserName;
        }

        /// <summary>The Microsoft account the user signed in to Windows with, or an empty string.</summary>
        public static string GetUserMicrosoftAccount()
        {
            try
            {
                if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                    using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\IdentityCRL\UserExtendedProperties"))
                        return key?.GetSubKeyNames().FirstOrDefault(n => n.Contains("@")) ?? string.Empty;
            }
            catch (Exception exc) when (exc is System.Security.SecurityException || exc is UnauthorizedAccessException)
            {
            }
            return string.Empty;
        }
    }
}
