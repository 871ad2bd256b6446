namespace BrateLin.Engine.RegDb
{
    /// <summary>Signature tier: "H" lines are High (confirmed), all others Medium (review only).</summary>
    public enum RegDbTier { Medium, High }

    /// <summary>What a signature matches: a registry key or value, a CLSID, or a browser helper object name.</summary>
    public enum RegDbType { Registry, Clsid, Bho }
}
