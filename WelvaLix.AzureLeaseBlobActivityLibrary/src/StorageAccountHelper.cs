/*
 * Looks up configuration settings from the Azure role environment when one is running, and from
 * app settings otherwise. It builds storage accounts from either a raw connection string or the
 * name of a setting that holds one. It also joins a relative or absolute path onto a base URI.
 */
namespace WelvaLix.AzureLeaseBlob.ActivityLibrary
{
    using System;
    using System.Configuration;

    using Microsoft.WindowsAzure;
    using Microsoft.WindowsAzure.ServiceRuntime;
    using Microsoft.WindowsAzure.Storage;

    public sealed class StorageAccountHelper
    {
        internal const string DefaultStorageConfigurationName =
            "Microsoft.WindowsAzure.Plugins.Diagnostics.ConnectionString";

        public static string GetConfigString(string configName)
        {
            var roleEnvExists = false;
            try
            {
                // Reading IsAvailable can throw outside a role host, and the catch below treats
                // that as no role environment.
                roleEnvExists = RoleEnvironment.IsAvailable;
            }
            catch
            {
                // Not important where the exception cames from, mark it as not existing
            }
            return roleEnvExists ? RoleEnvironment.GetConfigurationSettingValue(configName) :
                ConfigurationManager.AppSettings.Get(configName);
        }
        /// <summary>
        /// A value with '=' after its first character is parsed directly; anything else, including
        /// a leading '=', is treated as a setting name whose value is then parsed.
        /// </summary>
        public static CloudStorageAccount GetCloudStorageAccount(string configurationName)
        {
            // Given a Connection String or it's immediate value, returns a CloudStorageAccount object
            if (configurationName.IndexOf('=') > 0) 
                return 
                    CloudStorageAccount.Parse(configurationName);
            // Not a connection string then what is?
            return 
                CloudStorageAccount.Parse(GetConfigString(configurationName));
        }
        public static Uri AppendPathToUri(Uri uri, string relativeOrAbsoluteUri, string sep)
        {
            // The given string is an absolute uri?
            Uri result;
            // Only absolute http or https values take this branch; anything else is appended as a
            // path below.
            if (Uri.TryCreate(relativeOrAbsoluteUri, UriKind.Absolute, out result) &&
                (result.Scheme == Uri.UriSchemeHttp || result.Scheme == Uri.UriSchemeHttps))
            {
                if (uri.IsBaseOf(result))
                    return result;
                return new Uri(uri, result.AbsolutePath);
            }
            var ub = new UriBuilder(uri);
            string relUri;
            // Adds sep only when the path lacks it, so "/c" and "/c/" with "b" both give "/c/b".
            if (ub.Path.EndsWith(sep))
            {
                relUri = relativeOrAbsoluteUri;
            }
            else
            {
                relUri = sep + relativeOrAbsoluteUri;
            }
            // Only the appended part is escaped here.
            ub.Path = ub.Path + Uri.EscapeUriString(relUri);
            return ub.Uri;
        }
    }
}
