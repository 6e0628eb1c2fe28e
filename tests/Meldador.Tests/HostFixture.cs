using System;
using System.IO;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Meldador.Tests
{
    /// <summary>Starts the host once: the stand-in world with every plug-in of Meldador.dll loaded.</summary>
    public sealed class HostFixture
    {
        public static readonly string ConfigDir = Path.Combine(Path.GetTempPath(), "meldador-tests-" + Guid.NewGuid().ToString("N"));
        public static string CfgPath => Path.Combine(ConfigDir, "MiteRia.Meldador.cfg");

        public HostFixture()
        {
            Directory.CreateDirectory(ConfigDir);
            // A key no module binds, left by an older version.
            File.WriteAllText(CfgPath, "[옛 구역]\n\n옛 키 = 1\n");
            Host.Host.Start(ConfigDir);
            Host.Host.Step(5);
        }

        public static string Output => Host.Host.Output.ToString();

        /// <summary>How much the host has printed so far; Since(mark) reads what came after.</summary>
        public static int Mark => Host.Host.Output.Length;
        public static string Since(int mark) => Output.Substring(mark);
    }

    [CollectionDefinition("Host")]
    public sealed class HostCollection : ICollectionFixture<HostFixture> { }
}
