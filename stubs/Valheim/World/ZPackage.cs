// The game's stand-in: ZPackage, a byte package that really writes and reads back its values.
using System;
using System.IO;
using System.Text;
using UnityEngine;

public class ZPackage
{
    private MemoryStream m_stream = new MemoryStream();
    private BinaryWriter m_writer;
    private BinaryReader m_reader;

    public ZPackage() { Init(); }
    public ZPackage(byte[] data) { Init(); Load(data); }
    public ZPackage(byte[] data, int dataSize) { Init(); m_writer.Write(data, 0, dataSize); m_stream.Position = 0; }
    public ZPackage(string base64String) { Init(); if (!string.IsNullOrEmpty(base64String)) Load(Convert.FromBase64String(base64String)); }

    private void Init() { m_writer = new BinaryWriter(m_stream, Encoding.UTF8, true); m_reader = new BinaryReader(m_stream, Encoding.UTF8, true); }

    public void Load(byte[] data) { Clear(); m_writer.Write(data); m_stream.Position = 0; }
    public void Clear() { m_writer.Flush(); m_stream.SetLength(0); m_stream.Position = 0; }
    public void SetPos(int pos) => m_stream.Position = pos;
    public int GetPos() => (int)m_stream.Position;
    public int Size() { m_writer.Flush(); return (int)m_stream.Length; }
    public byte[] GetArray() { m_writer.Flush(); return m_stream.ToArray(); }
    public string GetBase64() => Convert.ToBase64String(GetArray());
    public ZPackage Clone() => new ZPackage(GetArray());
    public int GetHash() { int h = 17; foreach (byte b in GetArray()) h = h * 31 + b; return h; }

    public void Write(ZPackage pkg) { byte[] a = pkg.GetArray(); m_writer.Write(a.Length); m_writer.Write(a); }
    public void Write(byte[] array) { m_writer.Write(array.Length); m_writer.Write(array); }
    public void Write(byte[] array, int offset, int length) { m_writer.Write(length); m_writer.Write(array, offset, length); }
    public void Write(byte data) => m_writer.Write(data);
    public void Write(sbyte data) => m_writer.Write(data);
    public void Write(char data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(short data) => m_writer.Write(data);
    public void Write(ushort data) => m_writer.Write(data);
    public void Write(int data) => m_writer.Write(data);
    public void Write(uint data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(ulong data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(double data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data ?? "");
    public void Write(ZDOID id) { m_writer.Write(id.UserID); m_writer.Write(id.ID); }
    public void Write(Vector3 v) { m_writer.Write(v.x); m_writer.Write(v.y); m_writer.Write(v.z); }
    public void Write(Vector2i v) { m_writer.Write(v.x); m_writer.Write(v.y); }
    public void Write(Vector2s v) { m_writer.Write(v.x); m_writer.Write(v.y); }
    public void Write(Quaternion q) { m_writer.Write(q.x); m_writer.Write(q.y); m_writer.Write(q.z); m_writer.Write(q.w); }

    public ZPackage ReadPackage() { int n = m_reader.ReadInt32(); return new ZPackage(m_reader.ReadBytes(n)); }
    public ZPackage ReadCompressedPackage()
    {
        using var src = new MemoryStream(ReadByteArray());
        using var gz = new System.IO.Compression.GZipStream(src, System.IO.Compression.CompressionMode.Decompress);
        using var dst = new MemoryStream(); gz.CopyTo(dst);
        return new ZPackage(dst.ToArray());
    }
    public byte[] ReadByteArray() { int n = m_reader.ReadInt32(); return m_reader.ReadBytes(n); }
    /// <summary>
    /// This stub can write char, sbyte, short, ushort, ulong and Vector2i but has no matching
    /// readers, which the game's ZPackage provides.
    /// </summary>
    public byte ReadByte() => m_reader.ReadByte();
    public bool ReadBool() => m_reader.ReadBoolean();
    public int ReadInt() => m_reader.ReadInt32();
    public uint ReadUInt() => m_reader.ReadUInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public double ReadDouble() => m_reader.ReadDouble();
    public string ReadString() => m_reader.ReadString();
    public ZDOID ReadZDOID() { long u = m_reader.ReadInt64(); uint id = m_reader.ReadUInt32(); return new ZDOID(u, id); }
    public Vector3 ReadVector3() { float x = m_reader.ReadSingle(), y = m_reader.ReadSingle(), z = m_reader.ReadSingle(); return new Vector3(x, y, z); }
    public Vector2s ReadVector2s() { short x = m_reader.ReadInt16(), y = m_reader.ReadInt16(); return new Vector2s(x, y); }
    public Quaternion ReadQuaternion() { float x = m_reader.ReadSingle(), y = m_reader.ReadSingle(), z = m_reader.ReadSingle(), w = m_reader.ReadSingle(); return new Quaternion(x, y, z, w); }
}
