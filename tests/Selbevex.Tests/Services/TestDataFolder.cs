using System.Runtime.CompilerServices;
using Selbevex.Studio;

namespace Selbevex.Tests.Services;

static class TestDataFolder
{
    /// <summary>Every start a test runs keeps its settings and cache in one temporary data folder.</summary>
    [ModuleInitializer]
    internal static void Use() =>
        Environment.SetEnvironmentVariable(StudioServices.DataFolderVariable, Directory.CreateTempSubdirectory("selbevex-data").FullName);
}
