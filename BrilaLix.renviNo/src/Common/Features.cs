/*
 * Turns on every feature bit by storing 0xFFFFFFFF as the Features DWORD under the base key, where
 * it reads back as -1.
 */
using Microsoft.Win32;

namespace BrilaLix.renviNo.Common
{
    public static class Features
    {
        const uint ALL_FEATURES = 0xFFFFFFFF;

        public static void EnableAllFeatures()
        {
            Registry.LocalMachine.CreateSubKey(Strings.RegBasePath).SetValue("Features", unchecked((int)ALL_FEATURES), RegistryValueKind.DWord);
        }
    }
}
