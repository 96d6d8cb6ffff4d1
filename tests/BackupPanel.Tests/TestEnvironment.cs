using System.Runtime.CompilerServices;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BackupPanel.Tests;

internal static class TestEnvironment
{
    /// <summary>Settings and the log go to a fresh folder (LocalApplicationData follows XDG_DATA_HOME on Linux).</summary>
    [ModuleInitializer]
    internal static void UseTemporaryAppData() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("bp-tests-").FullName);
}
