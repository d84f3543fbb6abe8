// Stand-in for the AssetsTools.NET library, which the package registry here does not serve.
// Loading a class package (classdata.tpk) is accepted, not parsed: values are read through the
// file's own type trees, so a file without them cannot be read.
namespace AssetsTools.NET.Extra;

public class AssetsManager
{
    private readonly Dictionary<string, AssetsFileInstance> files = new();

    public void LoadClassPackage(string path) { }

    public void LoadClassPackage(Stream stream) { }

    public void LoadClassDatabaseFromPackage(string unityVersion) { }

    public AssetsFileInstance LoadAssetsFile(string path, bool loadDeps)
    {
        var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        var inst = new AssetsFileInstance(new AssetsFile(stream));
        files[Path.GetFullPath(path)] = inst;
        return inst;
    }

    public AssetTypeValueField GetBaseField(AssetsFileInstance inst, AssetFileInfo info,
        AssetReadFlags flags = AssetReadFlags.None)
    {
        var tree = inst.file.Metadata.Types[info.TypeIndex].Tree
            ?? throw new NotSupportedException("The file has no type trees, and class packages are not read here");
        using var reader = new BinaryReader(new MemoryStream(inst.file.ReadObject(info)));
        return AssetTypeValueField.Read(tree, reader);
    }

    /// <summary>Closes the file, so that the caller may replace it.</summary>
    public void UnloadAssetsFile(string path)
    {
        if (files.Remove(Path.GetFullPath(path), out var inst)) inst.file.Close();
    }

    public void UnloadAll()
    {
        foreach (var inst in files.Values) inst.file.Close();
        files.Clear();
    }
}

public class AssetsFileInstance
{
    public AssetsFile file;

    public AssetsFileInstance(AssetsFile file) => this.file = file;
}
