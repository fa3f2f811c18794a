using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObbeZa.Tests
{
    /// <summary>One data folder for the whole run: App.dataPath is static, and so are the paths that PerformanceCodecJson takes from it.</summary>
    internal static class TestData
    {
        private static readonly string Root = Path.Combine(Path.GetTempPath(), "obbeza-tests-" + System.Guid.NewGuid().ToString("N"));
        // Written with backslashes as on Windows; MONO_IOMAP=all maps them.
        public static readonly string DataPath = (Path.Combine(Root, "JALVERA", "Data") + "/").Replace('/', '\\');

        static TestData()
        {
            // The folder goes when the run ends, whichever of the two the runner raises. Threads that
            // log while they are ended after it (the pipe server's) are given a path no file can have.
            System.EventHandler remove = (s, e) =>
            {
                App.dataPath = "\0";
                try { Directory.Delete(Root, true); } catch (System.Exception) { }
            };
            System.AppDomain.CurrentDomain.ProcessExit += remove;
            System.AppDomain.CurrentDomain.DomainUnload += remove;
        }

        public static void Use()
        {
            App.dataPath = DataPath;
            Directory.CreateDirectory(DataPath);
        }
    }
}
