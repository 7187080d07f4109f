using System.Text.RegularExpressions;

namespace Telreria
{
    public static class ActiveDirectoryUtility
    {
        /// <summary>
        /// A user name of digits, letters and dots only.
        /// </summary>
        public static bool IsValidActiveDirectoryName(string name)
        {
            return Regex.IsMatch(name ?? "", "^[A-Za-z0-9.]+$");
        }
    }
}
