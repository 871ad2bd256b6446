using System.Collections.Generic;
using System.Net.NetworkInformation;

namespace BrateLin.WebProtect
{
    /// <summary>The domain this machine belongs to, whose names only the device's own DNS can answer.</summary>
    public static class DomainInfo
    {
        public static List<string> InternalSuffixes()
        {
            var list = new List<string>();
            string d = IPGlobalProperties.GetIPGlobalProperties().DomainName;
            d = (d ?? "").Trim().Trim('.');
            if (d.Length > 0 && d != "(none)") list.Add(d);
            return list;
        }
    }
}
