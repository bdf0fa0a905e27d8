/*
 * Maps registry root names to the hive handle values that WMI registry methods take. ScanMonitors
 * passes HKEY_LOCAL_MACHINE to GetBinaryValue through this enum.
 */
using System;
using System.Management;

namespace TesterCore
{
    public class Regconvertor
    {
        public enum RegHive : uint
        {
            HKEY_CLASSES_ROOT = 0x80000000,
            HKEY_CURRENT_USER = 0x80000001,
            HKEY_LOCAL_MACHINE = 0x80000002,
            HKEY_USERS = 0x80000003,
            HKEY_CURRENT_CONFIG = 0x80000005
        }

        public static RegHive ConvertRoot(string rootvalue)
        {
            if (String.IsNullOrWhiteSpace(rootvalue))
            {
                // Blank input and any unrecognized name both return 0, which matches no RegHive
                // member. Matching ignores case, so "hkey_users" gives HKEY_USERS.
                return 0;
            }

            switch (rootvalue.ToUpperInvariant())
            {
                case "HKEY_LOCAL_MACHINE":
                    return RegHive.HKEY_LOCAL_MACHINE;

                case "HKEY_CLASSES_ROOT":
                    return RegHive.HKEY_CLASSES_ROOT;

                case "HKEY_CURRENT_USER":
                    return RegHive.HKEY_CURRENT_USER;

                case "HKEY_USERS":
                    return RegHive.HKEY_USERS;

                case "HKEY_CURRENT_CONFIG":
                    return RegHive.HKEY_CURRENT_CONFIG;
            }
            return 0;
        }
    }
}
