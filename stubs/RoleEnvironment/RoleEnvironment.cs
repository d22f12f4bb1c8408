/*
 * Stand-in for the Azure Cloud Services role host's RoleEnvironment, which no package registry
 * serves. No role runs here, so IsAvailable is false and there is no role to ask for a setting.
 */
using System;

namespace Microsoft.WindowsAzure.ServiceRuntime
{
    public static class RoleEnvironment
    {
        public static bool IsAvailable
        {
            get { return false; }
        }

        public static string GetConfigurationSettingValue(string configurationSettingName)
        {
            throw new InvalidOperationException("No Azure role runs here to read the setting '" + configurationSettingName + "'.");
        }
    }
}
