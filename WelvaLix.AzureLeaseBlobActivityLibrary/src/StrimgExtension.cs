using System;
using System.Linq;

namespace WelvaLix.AzureLeaseBlob.ActivityLibrary
{
    public static class StrimgExtension
    {
        public static string Increment(this string stringId, int index = 1)
        {
            if (string.IsNullOrEmpty(stringId)) throw new ArgumentNullException(nameof(stringId));
            var tm = stringId.Split('.').Reverse().ToList();
            tm[0] = string.Format("{0:00}", Convert.ToInt32(tm[0]) + index);
            return string.Join(".", Enumerable.Reverse(tm));
        }
    }
}
