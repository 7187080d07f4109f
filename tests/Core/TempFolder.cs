using Telreria;

namespace Tests.Core;

/// <summary>
/// Points the key, option and cache folder at a new empty folder for one test.
/// </summary>
public sealed class TempFolder : IDisposable
{
    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "security-tests-" + Guid.NewGuid().ToString("N"));

    public TempFolder()
    {
        Directory.CreateDirectory(Path);
        Consts.TelreriaSoftwarePath = Path;
    }

    public void Dispose()
    {
        try { Directory.Delete(Path, true); } catch (IOException) { }
    }
}

[CollectionDefinition("Files", DisableParallelization = true)]
public class FilesCollection { }
