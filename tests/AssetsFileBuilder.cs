/*
 * Assembles a complete serialized file in memory for the tests, laid out the way the AssetsFile
 * reader expects. AddType stores a class id with its type tree nodes and returns the type's index,
 * which Add pairs with an object's path id and bytes; Data and WriteString produce those bytes.
 * Build first writes the metadata (Unity version, platform, type trees with their string buffers,
 * then the object table) into its own stream. It then places the data start and each object's
 * start from that, and writes the big-endian header last, because the header holds the metadata
 * and file sizes.
 */
using System.Buffers.Binary;
using System.Text;
using AssetsTools.NET;

namespace GameFriend.Tests;

/// <summary>Builds a small Unity serialized file (.assets) from the format's facts, for the tests.</summary>
internal class AssetsFileBuilder
{
    /// <summary>A type tree node; Aligned sets metaFlags 0x4000.</summary>
    public record Node(int Level, string Type, string Name, int Size = -1, bool Aligned = false, bool Array = false);

    // Names that the tree takes from Unity's common strings (offset with bit 31 set).
    private static readonly Dictionary<string, uint> Common = new() { ["Array"] = 49, ["int"] = 222, ["m_Name"] = 427, ["string"] = 840 };

    /// <summary>
    /// One entry per AddType call; an object's type field is an index into this list, not a class
    /// id.
    /// </summary>
    private readonly List<(int classId, Node[] tree)> types = new();
    private readonly List<(long pathId, int type, byte[] data)> objects = new();

    /// <summary>
    /// Unity's layout for a string field: an Array child flagged aligned, holding an int size and
    /// char data. The stub reader treats a string whose Array child is aligned as aligned after its
    /// bytes.
    /// </summary>
    public static IEnumerable<Node> StringNode(int level, string name) => new Node[]
    {
        new(level, "string", name),
        new(level + 1, "Array", "Array", Aligned: true, Array: true),
        new(level + 2, "int", "size", 4),
        new(level + 2, "char", "data", 1),
    };

    public int AddType(int classId, IEnumerable<Node> tree)
    {
        types.Add((classId, tree.ToArray()));
        return types.Count - 1;
    }

    public AssetsFileBuilder Add(long pathId, int type, byte[] data)
    {
        objects.Add((pathId, type, data));
        return this;
    }

    /// <summary>An object's bytes as the writer makes them.</summary>
    public static byte[] Data(Action<BinaryWriter> write)
    {
        var ms = new MemoryStream();
        using (var w = new BinaryWriter(ms)) write(w);
        return ms.ToArray();
    }

    /// <summary>A string field: its length, its UTF-8 bytes, then aligned to 4.</summary>
    public static void WriteString(BinaryWriter w, string s)
    {
        // Padding counts from the start of the object's own stream, which is also where the stub
        // reader aligns, since it reads each object from a stream of its bytes alone. "Test" takes
        // 4 + 4 bytes and no pad; "Regular" takes 4 + 7 and one 0 byte.
        var bytes = Encoding.UTF8.GetBytes(s);
        w.Write(bytes.Length);
        w.Write(bytes);
        while (w.BaseStream.Position % 4 != 0) w.Write((byte)0);
    }

    public byte[] Build(uint version)
    {
        int headerSize = version >= 22 ? 48 : 20;
        var meta = new MemoryStream();
        var w = new BinaryWriter(meta);
        // The Unity version ends with a 0 byte, where the reader stops collecting characters.
        w.Write(Encoding.ASCII.GetBytes("2021.3.5f1\0"));
        w.Write(19);       // target platform
        w.Write((byte)1);  // type trees enabled
        w.Write(types.Count);
        foreach (var (classId, tree) in types)
        {
            w.Write(classId);
            w.Write((byte)0);
            // Script type index -1, then script id and type hash all zero: 32 bytes for
            // MonoBehaviour and 16 for other classes, the widths the reader skips.
            w.Write((short)-1);
            w.Write(new byte[classId == (int)AssetClassID.MonoBehaviour ? 32 : 16]);
            var strings = new MemoryStream();
            w.Write(tree.Length);
            // The buffer size is counted ahead to match what StringOffset appends, name by name
            // and duplicates included. For StringNode(1, "m_Name"), the names string, m_Name,
            // Array and int are common and add 0, while size, char and data add 5 each, giving 15
            // bytes.
            w.Write(tree.Sum(n => (Common.ContainsKey(n.Type) ? 0 : n.Type.Length + 1) + (Common.ContainsKey(n.Name) ? 0 : n.Name.Length + 1)));
            for (int i = 0; i < tree.Length; i++)
            {
                var n = tree[i];
                w.Write((ushort)1);
                w.Write((byte)n.Level);
                w.Write((byte)(n.Array ? 1 : 0));
                // Both offsets are written before the buffer exists in the file; the buffer itself
                // follows all the nodes, the order in which the reader takes them.
                w.Write(StringOffset(strings, n.Type));
                w.Write(StringOffset(strings, n.Name));
                // Size stays -1 for nodes that are not primitives.
                w.Write(n.Size);
                w.Write(i);
                w.Write(n.Aligned ? 0x4000 : 0);
                // From version 19 each node carries an 8-byte ref type hash, left zero.
                if (version >= 19) w.Write(0UL);
            }
            w.Write(strings.ToArray());
            // From version 21 the reader takes a count and skips that many ints after each type; 0
            // means none.
            if (version >= 21) w.Write(0);
        }

        w.Write(objects.Count);
        var starts = new List<long>();
        long end = 0;
        foreach (var (pathId, type, data) in objects)
        {
            while ((headerSize + meta.Position) % 4 != 0) w.Write((byte)0);
            // Each object starts at the previous end rounded up to 8, e.g. an end of 13 gives 16.
            // AssetsFile.Write uses the same rule, which lets a rewritten file equal a fresh
            // build.
            long start = (end + 7) & ~7L;
            // The padding before each entry aligns it to 4 counted from the file start, matching
            // the reader's alignment of its absolute position.
            w.Write(pathId);
            if (version >= 22) w.Write(start); else w.Write((uint)start);
            w.Write((uint)data.Length);
            w.Write(type);
            starts.Add(start);
            end = start + data.Length;
        }
        // Script types and externals are zero counts. The reader stops before them, but they still
        // count toward the metadata length that sets the data start.
        w.Write(0); // script types
        w.Write(0); // externals

        // The data start is the metadata's end rounded up to 16, e.g. 48 + 150 = 198 gives 208.
        long dataOffset = (headerSize + meta.Length + 15) & ~15L;
        // The array starts zero-filled, so unset header bytes stay 0, including the endianness
        // byte at 16 (0 is little-endian), and gaps between objects are zeros.
        var file = new byte[dataOffset + end];
        var head = file.AsSpan();
        BinaryPrimitives.WriteUInt32BigEndian(head[8..], version);
        // Version 22 puts the metadata size at 20, the file size at 24 and the data start at 32.
        // Older versions use 0, 4 and 12.
        if (version >= 22)
        {
            BinaryPrimitives.WriteUInt32BigEndian(head[20..], (uint)meta.Length);
            BinaryPrimitives.WriteInt64BigEndian(head[24..], file.Length);
            BinaryPrimitives.WriteInt64BigEndian(head[32..], dataOffset);
        }
        else
        {
            BinaryPrimitives.WriteUInt32BigEndian(head, (uint)meta.Length);
            BinaryPrimitives.WriteUInt32BigEndian(head[4..], (uint)file.Length);
            BinaryPrimitives.WriteUInt32BigEndian(head[12..], (uint)dataOffset);
        }
        meta.ToArray().CopyTo(file, headerSize);
        for (int i = 0; i < objects.Count; i++) objects[i].data.CopyTo(file, dataOffset + starts[i]);
        return file;
    }

    private static uint StringOffset(MemoryStream strings, string s)
    {
        // Bit 31 marks an offset into Unity's common strings, which the reader resolves from its
        // own table instead of this buffer.
        if (Common.TryGetValue(s, out uint common)) return common | 0x80000000;
        uint offset = (uint)strings.Length;
        strings.Write(Encoding.ASCII.GetBytes(s + "\0"));
        return offset;
    }
}
