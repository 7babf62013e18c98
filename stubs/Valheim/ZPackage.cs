// Stand-in for the game's ZPackage (Valheim): a byte buffer written and read in order.
using System;
using System.IO;

public partial class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public ZPackage(byte[] data) : this()
    {
        m_stream.Write(data, 0, data.Length);
        SetPos(0);
    }

    public ZPackage(string base64) : this(Convert.FromBase64String(base64))
    {
    }

    public void SetPos(int pos) => m_stream.Position = pos;
    public byte[] GetArray() => m_stream.ToArray();
    public string GetBase64() => Convert.ToBase64String(GetArray());

    public void Write(int data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data ?? "");

    public int ReadInt() => m_reader.ReadInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
}
