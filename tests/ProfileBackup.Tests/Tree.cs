/*
 * A folder tree that one test makes under the temp folder, with real subfolders for each part of a
 * relative path written with '/', removed again when the test ends.
 */
using System;
using System.IO;

namespace VELNENEX.ProfileBackup.Tests;

sealed class Tree : IDisposable
{
    public readonly string Root = Path.Combine(Path.GetTempPath(), "pb-" + Guid.NewGuid().ToString("N"));

    public Tree() => Directory.CreateDirectory(Root);

    public string At(string rel) => Path.Combine(Root, Path.Combine(rel.Split('/')));

    public string File(string rel, string text = "data")
    {
        var path = At(rel);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        System.IO.File.WriteAllText(path, text);
        return path;
    }

    public string Dir(string rel) => Directory.CreateDirectory(At(rel)).FullName;

    public void Dispose()
    {
        try { Directory.Delete(Root, true); } catch { }
    }
}
