namespace BrateLin.Engine
{
    public enum ScanVerdict { Clean, Infected, Error }

    /// <summary>One file or buffer scanned by the engine.</summary>
    public sealed class ScanResult
    {
        public string FilePath;
        public ScanVerdict Verdict;
        public string MalwareName;
        public string Category;
    }
}
