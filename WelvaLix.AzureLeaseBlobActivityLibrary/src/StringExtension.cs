/*
 * Increment adds index to the last dot-separated part of an id and writes that part with at least
 * two digits. For example, "1.0" with index 2 gives "1.02".
 */
using System;
using System.Linq;

namespace WelvaLix.AzureLeaseBlob.ActivityLibrary
{
    public static class StringExtension
    {
        public static string Increment(this string stringId, int index = 1)
        {
            if (string.IsNullOrEmpty(stringId)) throw new ArgumentNullException(nameof(stringId));
            var parts = stringId.Split('.').Reverse().ToList();
            parts[0] = string.Format("{0:00}", Convert.ToInt32(parts[0]) + index);
            return string.Join(".", Enumerable.Reverse(parts));
        }
    }
}
