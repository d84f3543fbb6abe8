// Stand-in for the AssetsTools.NET library, which the package registry here does not serve.
// A type tree node, and an object's value read and written through its type tree.
using System.Text;

namespace AssetsTools.NET;

internal class TypeTreeNode
{
    private static readonly Dictionary<uint, string> CommonStrings = LoadCommonStrings();

    public string Type = "", Name = "";
    public int ByteSize;
    public bool IsArray;
    public bool Aligned;
    public List<TypeTreeNode> Children = new();

    /// <summary>Reads a type tree (its nodes depth first, then the string buffer) and returns its root.</summary>
    public static TypeTreeNode Read(BinaryReader r, uint version)
    {
        int nodeCount = r.ReadInt32(), stringBufferSize = r.ReadInt32();
        var nodes = new (int level, TypeTreeNode node, uint type, uint name)[nodeCount];
        for (int i = 0; i < nodeCount; i++)
        {
            r.ReadUInt16(); // version
            int level = r.ReadByte();
            var node = new TypeTreeNode { IsArray = (r.ReadByte() & 1) != 0 };
            uint type = r.ReadUInt32(), name = r.ReadUInt32();
            node.ByteSize = r.ReadInt32();
            r.ReadInt32(); // index
            node.Aligned = (r.ReadInt32() & 0x4000) != 0;
            if (version >= 19) r.ReadUInt64(); // refTypeHash
            nodes[i] = (level, node, type, name);
        }
        byte[] strings = r.ReadBytes(stringBufferSize);

        var path = new List<TypeTreeNode>();
        foreach (var (level, node, type, name) in nodes)
        {
            node.Type = GetString(strings, type);
            node.Name = GetString(strings, name);
            if (level > 0) path[level - 1].Children.Add(node);
            path.RemoveRange(level, path.Count - level);
            path.Add(node);
        }
        return path[0];
    }

    private static string GetString(byte[] buffer, uint offset)
    {
        if ((offset & 0x80000000) != 0) return CommonStrings[offset & 0x7FFFFFFF];
        int end = Array.IndexOf(buffer, (byte)0, (int)offset);
        return Encoding.UTF8.GetString(buffer, (int)offset, (end < 0 ? buffer.Length : end) - (int)offset);
    }

    /// <summary>Unity's built-in strings; each one's offset counts the strings before it and their 0 bytes.</summary>
    private static Dictionary<uint, string> LoadCommonStrings()
    {
        using var stream = typeof(TypeTreeNode).Assembly.GetManifestResourceStream("unity-common-strings.txt")!;
        var strings = new Dictionary<uint, string>();
        uint offset = 0;
        foreach (string line in new StreamReader(stream).ReadToEnd().Split('\n'))
        {
            string s = line.TrimEnd('\r');
            if (s.Length == 0) continue;
            strings[offset] = s;
            offset += (uint)s.Length + 1;
        }
        return strings;
    }
}

public class AssetTypeValueField
{
    private static readonly HashSet<string> SignedTypes = new() { "SInt8", "SInt16", "short", "int", "SInt32", "SInt64", "long long" };

    private TypeTreeNode? template;
    private object? value;
    private readonly List<AssetTypeValueField> children = new();

    /// <summary>True for the field that the indexer gives for a name that the object lacks.</summary>
    public bool IsDummy => template == null;

    public AssetTypeValueField this[string name] =>
        children.FirstOrDefault(c => c.template!.Name == name) ?? new AssetTypeValueField();

    public string AsString
    {
        get => (string)value!;
        set => this.value = value;
    }

    public int AsInt => (int)AsLong;
    public uint AsUInt => (uint)AsLong;
    public ulong AsULong => (ulong)AsLong;

    /// <summary>A primitive is kept as its raw bytes; a signed one narrower than 8 bytes is sign-extended.</summary>
    private long AsLong
    {
        get
        {
            ulong raw = (ulong)value!;
            int shift = 64 - 8 * template!.ByteSize;
            return SignedTypes.Contains(template.Type) ? (long)(raw << shift) >> shift : (long)raw;
        }
    }

    internal static AssetTypeValueField Read(TypeTreeNode node, BinaryReader r)
    {
        var field = new AssetTypeValueField { template = node };
        if (node.IsArray)
        {
            int count = r.ReadInt32();
            if (node.Type == "TypelessData") field.value = r.ReadBytes(count);
            else for (int i = 0; i < count; i++) field.children.Add(Read(node.Children[1], r));
        }
        else if (node.Type == "string")
        {
            field.value = Encoding.UTF8.GetString(r.ReadBytes(r.ReadInt32()));
        }
        else if (node.Children.Count == 0)
        {
            // Float and double fields are also kept here as raw little-endian bits, so AsInt on
            // one gives its bit pattern; AssetsTools.NET reads them as numbers.
            byte[] bytes = r.ReadBytes(node.ByteSize);
            ulong raw = 0;
            for (int i = bytes.Length - 1; i >= 0; i--) raw = raw << 8 | bytes[i];
            field.value = raw;
        }
        else
        {
            foreach (var child in node.Children) field.children.Add(Read(child, r));
        }
        if (AlignsAfter(node)) r.BaseStream.Position = (r.BaseStream.Position + 3) & ~3L;
        return field;
    }

    internal void Write(BinaryWriter w)
    {
        var node = template!;
        if (node.IsArray)
        {
            if (value is byte[] bytes) { w.Write(bytes.Length); w.Write(bytes); }
            else { w.Write(children.Count); foreach (var child in children) child.Write(w); }
        }
        else if (node.Type == "string")
        {
            byte[] bytes = Encoding.UTF8.GetBytes(AsString);
            w.Write(bytes.Length);
            w.Write(bytes);
        }
        else if (node.Children.Count == 0)
        {
            ulong raw = (ulong)value!;
            for (int i = 0; i < node.ByteSize; i++) w.Write((byte)(raw >> (8 * i)));
        }
        else
        {
            foreach (var child in children) child.Write(w);
        }
        if (AlignsAfter(node))
            while (w.BaseStream.Position % 4 != 0) w.Write((byte)0);
    }

    /// <summary>A string's Array child carries the align flag, so the string aligns after its bytes.</summary>
    private static bool AlignsAfter(TypeTreeNode node) =>
        node.Aligned || (node.Type == "string" && node.Children.Any(c => c.Aligned));
}
