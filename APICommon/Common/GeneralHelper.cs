/*
 * Checks the rough shape of an email address.
 */
using System.Text.RegularExpressions;

namespace APICommon.Common
{
    public static class GeneralHelper
    {
        public static bool IsValidEmail(string emailAddress)
        {
            return !string.IsNullOrEmpty(emailAddress) && Regex.IsMatch(emailAddress.Trim(), @"^[^@\s]+@[^@\s]+\.[^@\s]+$");
        }
    }
}
