using System.Runtime.CompilerServices;
using Xunit;

// The language and the data folder are process-wide, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FlameSending.Tests;

static class TestSetup
{
    /// <summary>Keeps the app's data folder (Log.Folder) out of the real profile.</summary>
    [ModuleInitializer]
    internal static void DataFolder() =>
        Environment.SetEnvironmentVariable("FLAME_CLIENT_DATA", Directory.CreateTempSubdirectory("flame-data-").FullName);

    internal static string Folder() => Directory.CreateTempSubdirectory("flame-test-").FullName;
}
