using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObbeZa.Tests
{
    /// <summary>One data folder for the whole run: App.dataPath is static, and so are the paths that PerformanceCodecJson takes from it.</summary>
    internal static class TestData
    {
        // Written with backslashes as on Windows; MONO_IOMAP=all maps them.
        public static readonly string DataPath = (Path.Combine(Path.GetTempPath(), "obbeza-tests-" + System.Guid.NewGuid().ToString("N"), "JALVERA", "Data") + "/").Replace('/', '\\');

        public static void Use()
        {
            App.dataPath = DataPath;
            Directory.CreateDirectory(DataPath);
        }
    }
}
