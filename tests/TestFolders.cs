using System.Runtime.CompilerServices;

namespace Alletia.Tests;

// The program keeps its store, caches and the DPAPI stand-in's key in the per-user folders. For the
// whole test run, before the first test, those folders are pointed at a temporary folder, so a test
// run neither reads nor overwrites the user's own data.
static class TestFolders
{
    [ModuleInitializer]
    internal static void Init()
    {
        var root = Directory.CreateTempSubdirectory("alletia-tests").FullName;
        // GetFolderPath answers "" for a folder that does not exist, so both are made first.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(root, "config")).FullName);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(root, "data")).FullName);
    }
}
