// Stand-in for the game's ZPackage (a little-endian byte buffer) and its stable string hash.
using System.IO;

public class ZPackage
{
    readonly MemoryStream m_stream = new MemoryStream();
    readonly BinaryWriter m_writer;
    readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public ZPackage(byte[] data) : this()
    {
        m_writer.Write(data);
        m_stream.Position = 0;
    }

    public void Write(int data) => m_writer.Write(data);
    public void Write(uint data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data);
    public void Write(ZPackage pkg) => Write(pkg.GetArray());

    public void Write(byte[] array)
    {
        m_writer.Write(array.Length);
        m_writer.Write(array);
    }

    public void WriteNumItems(int count) => m_writer.Write(count);

    public int ReadInt() => m_reader.ReadInt32();
    public uint ReadUInt() => m_reader.ReadUInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());
    public byte[] ReadByteArray() => ReadByteArray(ReadInt());

    public byte[] ReadByteArray(int count)
    {
        byte[] bytes = m_reader.ReadBytes(count);
        if (bytes.Length != count)
            throw new EndOfStreamException();
        return bytes;
    }

    public int ReadNumItems() => m_reader.ReadInt32();
    public byte[] GetArray() => m_stream.ToArray();
    public int GetPos() => (int)m_stream.Position;
    public void SetPos(int pos) => m_stream.Position = pos;
    public int Size() => (int)m_stream.Length;
}

public static class StringExtensionMethods
{
    // FNV-1a over the UTF-16 code units: the same on every run and process.
    public static int GetStableHashCode(this string str)
    {
        uint hash = 2166136261;
        foreach (char c in str)
            hash = (hash ^ c) * 16777619;
        return (int)hash;
    }
}
