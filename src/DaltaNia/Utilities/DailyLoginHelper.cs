/*
 * Stores in local app settings, per user, the local calendar date of the last check, and reports
 * true only on the first call of each day.
 */
using Windows.Storage;
using System;

namespace DaltaNia.Utilities
{
    internal static class DailyLoginHelper
    {
        private const string LastLoginDateKey = "LastLoginDate";
        public static bool IsFirstLoginToday(string userId)
        {
            // An empty or null user id never counts as a first login and writes nothing.
            if (string.IsNullOrEmpty(userId))
            {
                return false;
            }

            var today = DateTimeOffset.Now.ToString("yyyy-MM-dd");
            var localSettings = ApplicationData.Current.LocalSettings;
            // One setting per user, for example "LastLoginDate_42" when userId is "42".
            var userKey = LastLoginDateKey + "_" + userId;

            if (!localSettings.Values.ContainsKey(userKey))
            {
                localSettings.Values.Add(userKey, today);
                return true;
            }

            var lastLoginDate = localSettings.Values[userKey] as string;

            // A stored value that is not a string gives null here, so the method returns false and
            // leaves that value untouched.
            if (lastLoginDate != null && lastLoginDate != today)
            {
                if (localSettings.Values.ContainsKey(userKey))
                {
                    localSettings.Values[userKey] = today;
                }
                else
                {
                    localSettings.Values.Add(userKey, today);
                }
                return true;
            }

            return false;
        }
    }
}
