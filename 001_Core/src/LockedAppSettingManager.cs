using System;
using System.Collections.Generic;
using System.Reflection;
using APICommon.Common;

namespace Core
{
    /// <summary>
    /// Whem machine app settings are loaded, before caching them in DLL_Settings, they can be interrupted
    /// by this manager who will override them with a fixed setting
    /// </summary>
    public class LockedAppSetting
    {
        public readonly string Key;
        public readonly string Type;
        public readonly object FixedValue;

        public LockedAppSetting(string key, string type, object fixedValue)
        {
            Key = key;
            Type = type;
            FixedValue = fixedValue;
        }
    }

    public static class LockedAppSettingManager
    {
        /// <summary>
        /// Starts empty, so settings pass through unchanged until SetLockedSettings is called.
        /// </summary>
        private static List<LockedAppSetting> _lockedAppSettings = new List<LockedAppSetting>();

        public static void SetLockedSettings(List<LockedAppSetting> lockedAppSettings)
        {
            // Stores the list reference given, and a null list makes later lookups throw.
            _lockedAppSettings = lockedAppSettings;
        }

        /// <summary>
        /// Parses the supplied app settings and replaces any entries with their fixed equivalents
        /// </summary>
        /// <param name="settings"></param>
        /// <returns></returns>
        public static DLL_Settings ParseAppSettings(DLL_Settings settings)
        {
            // Only public instance fields are overridden; properties and readonly fields are left
            // as loaded.
            foreach (var fieldInfo in settings.GetType().GetFields(
                BindingFlags.Instance | BindingFlags.Public))
            {
                if (fieldInfo == null || fieldInfo.IsInitOnly) continue;
                // Every writable field is written back, even when it is unchanged.
                fieldInfo.SetValue(settings, GetAppSetting(fieldInfo.Name, fieldInfo.GetValue(settings)));
            }
            return settings;
        }

        public static object GetAppSetting(string key, object setting)
        {
            // The first entry with a matching key wins, and key matching is case-sensitive. The
            // Type field is not consulted, so FixedValue must already have the field's type or
            // SetValue throws.
            foreach (var lockedAppSetting in _lockedAppSettings)
            {
                if (lockedAppSetting.Key.Equals(key))
                {
                    return lockedAppSetting.FixedValue;
                }
            }
            return setting;
        }
    }
}
