// Stand-in for the AssetsTools.NET library, which the package registry here does not serve.
// Reads and writes Unity serialized files (.assets, format versions 17 to 22, little-endian data)
// through their own type trees. Only the members that GameFriend.Unity calls are here.
using System.Buffers.Binary;
using System.Text;

namespace AssetsTools.NET;

public class AssetsFile
{
    public AssetsFileMetadata Metadata { get; } = new();
    public List<AssetFileInfo> AssetInfos { get; } = new();
    public AssetsFileReader Reader { get; }
    internal long DataOffset { get; }
    private readonly uint version;

    public AssetsFile(Stream stream)
    {
        Reader = new AssetsFileReader(stream);
        // The header is big-endian: 20 bytes before version 22, 48 bytes from 22 on.
        byte[] head = Reader.ReadBytes(48);
        version = BinaryPrimitives.ReadUInt32BigEndian(head.AsSpan(8));
        // Only format versions 17 to 22 with little-endian data are read here, and any other file
        // throws; AssetsTools.NET also reads older versions and big-endian files.
        if (version < 17 || version > 22)
            throw new NotSupportedException($"Serialized file version {version} is not supported (17 to 22)");
        if (head[16] != 0)
            throw new NotSupportedException("Big-endian serialized files are not supported");
        DataOffset = version >= 22
            ? BinaryPrimitives.ReadInt64BigEndian(head.AsSpan(32))
            : BinaryPrimitives.ReadUInt32BigEndian(head.AsSpan(12));
        Reader.Position = version >= 22 ? 48 : 20;

        var unityVersion = new List<byte>();
        for (byte b; (b = Reader.ReadByte()) != 0;) unityVersion.Add(b);
        Metadata.UnityVersion = Encoding.ASCII.GetString(unityVersion.ToArray());
        Reader.ReadInt32(); // target platform
        Metadata.TypeTreeEnabled = Reader.ReadByte() != 0;

        int typeCount = Reader.ReadInt32();
        for (int i = 0; i < typeCount; i++)
        {
            int classId = Reader.ReadInt32();
            Reader.ReadByte();  // isStrippedType
            Reader.ReadInt16(); // scriptTypeIndex
            Reader.ReadBytes(classId == (int)AssetClassID.MonoBehaviour ? 32 : 16); // scriptId (MonoBehaviour only) and typeHash
            TypeTreeNode? tree = Metadata.TypeTreeEnabled ? TypeTreeNode.Read(Reader, version) : null;
            if (version >= 21 && Metadata.TypeTreeEnabled) Reader.ReadBytes(Reader.ReadInt32() * 4);
            Metadata.Types.Add((classId, tree));
        }

        int objectCount = Reader.ReadInt32();
        for (int i = 0; i < objectCount; i++)
        {
            Reader.Position = (Reader.Position + 3) & ~3L;
            var info = new AssetFileInfo { PathId = Reader.ReadInt64(), TablePosition = Reader.Position };
            info.ByteOffset = version >= 22 ? Reader.ReadInt64() : Reader.ReadUInt32();
            info.ByteSize = Reader.ReadUInt32();
            info.TypeIndex = Reader.ReadInt32();
            info.TypeId = Metadata.Types[info.TypeIndex].ClassId;
            AssetInfos.Add(info);
        }
    }

    public List<AssetFileInfo> GetAssetsOfType(AssetClassID type) =>
        AssetInfos.Where(i => i.TypeId == (int)type).ToList();

    /// <summary>
    /// Writes the file with the replaced objects. The metadata keeps its size, so it is copied as it
    /// is, with only the object table and the file size updated; each object starts on an 8-byte
    /// boundary.
    /// </summary>
    public void Write(AssetsFileWriter writer)
    {
        var head = new byte[DataOffset];
        Reader.Position = 0;
        Reader.BaseStream.ReadExactly(head);

        var objects = new List<(long start, byte[] data)>();
        long end = 0;
        foreach (var info in AssetInfos.OrderBy(i => i.ByteOffset))
        {
            byte[] data = info.NewData ?? ReadObject(info);
            long start = (end + 7) & ~7L;
            var entry = head.AsSpan((int)info.TablePosition);
            if (version >= 22) BinaryPrimitives.WriteInt64LittleEndian(entry, start);
            else BinaryPrimitives.WriteUInt32LittleEndian(entry, (uint)start);
            BinaryPrimitives.WriteUInt32LittleEndian(entry[(version >= 22 ? 8 : 4)..], (uint)data.Length);
            objects.Add((start, data));
            end = start + data.Length;
        }
        if (version >= 22) BinaryPrimitives.WriteInt64BigEndian(head.AsSpan(24), DataOffset + end);
        else BinaryPrimitives.WriteUInt32BigEndian(head.AsSpan(4), (uint)(DataOffset + end));

        writer.Write(head);
        foreach (var (start, data) in objects)
        {
            writer.Write(new byte[DataOffset + start - writer.BaseStream.Position]);
            writer.Write(data);
        }
    }

    internal byte[] ReadObject(AssetFileInfo info)
    {
        Reader.Position = info.GetAbsoluteByteOffset(this);
        return Reader.ReadBytes((int)info.ByteSize);
    }

    internal void Close() => Reader.Dispose();
}

public class AssetsFileMetadata
{
    public string UnityVersion { get; internal set; } = "";
    public bool TypeTreeEnabled { get; internal set; }
    internal List<(int ClassId, TypeTreeNode? Tree)> Types { get; } = new();
}

public class AssetFileInfo
{
    public long PathId { get; internal set; }
    /// <summary>The class id: 28 Texture2D, 49 TextAsset, 114 MonoBehaviour.</summary>
    public int TypeId { get; internal set; }
    public uint ByteSize { get; internal set; }
    internal long ByteOffset { get; set; }
    internal long TablePosition { get; set; }
    internal int TypeIndex { get; set; }
    internal byte[]? NewData { get; private set; }

    public long GetAbsoluteByteOffset(AssetsFile file) => file.DataOffset + ByteOffset;

    public void SetNewData(byte[] data) => NewData = data;

    public void SetNewData(AssetTypeValueField field)
    {
        using var ms = new MemoryStream();
        using (var w = new BinaryWriter(ms)) field.Write(w);
        NewData = ms.ToArray();
    }
}

public class AssetsFileReader : BinaryReader
{
    public AssetsFileReader(Stream stream) : base(stream) { }

    public long Position
    {
        get => BaseStream.Position;
        set => BaseStream.Position = value;
    }
}

public class AssetsFileWriter : BinaryWriter
{
    public AssetsFileWriter(string path) : base(File.Create(path)) { }
}

public enum AssetClassID
{
    Texture2D = 28,
    TextAsset = 49,
    MonoBehaviour = 114,
}

public enum AssetReadFlags
{
    None = 0,
}
