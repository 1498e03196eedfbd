// Pipe tests and the VR3 tests (which move the working directory) share process-wide state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>A fresh folder under the temp path, deleted on Dispose; Enter() makes it the working directory until then.</summary>
sealed class TempDir : IDisposable
{
    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "asltests-" + Guid.NewGuid().ToString("N"));
    string previous;

    public TempDir() => Directory.CreateDirectory(Path);

    public TempDir Enter() { previous = Directory.GetCurrentDirectory(); Directory.SetCurrentDirectory(Path); return this; }

    public string Write(string relative, string text)
    {
        string file = System.IO.Path.Combine(Path, relative);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file));
        File.WriteAllText(file, text);
        return file;
    }

    public void Dispose()
    {
        if (previous != null) Directory.SetCurrentDirectory(previous);
        Directory.Delete(Path, true);
    }
}
