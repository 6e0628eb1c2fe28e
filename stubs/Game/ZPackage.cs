// Stand-in for the game's network package: values written in order and read back in order.
using System.IO;
using UnityEngine;

public partial class ZPackage
{
    public readonly MemoryStream m_stream;
    private readonly BinaryWriter _writer;
    private readonly BinaryReader _reader;

    public ZPackage() : this(new byte[0]) { }

    public ZPackage(byte[] data)
    {
        m_stream = new MemoryStream();
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
        _writer = new BinaryWriter(m_stream);
        _reader = new BinaryReader(m_stream);
    }

    public byte[] GetArray() => m_stream.ToArray();
    public int Size() => (int)m_stream.Length;

    private BinaryWriter W { get { m_stream.Position = m_stream.Length; return _writer; } }

    public void Write(int data) => W.Write(data);
    public void Write(long data) => W.Write(data);
    public void Write(float data) => W.Write(data);
    public void Write(bool data) => W.Write(data);
    public void Write(string data) => W.Write(data);
    public void Write(Vector3 v) { var w = W; w.Write(v.x); w.Write(v.y); w.Write(v.z); }
    public void Write(Quaternion q) { var w = W; w.Write(q.x); w.Write(q.y); w.Write(q.z); w.Write(q.w); }

    // Reads go on from where the last read stopped; writes always append.
    private long _read;
    private BinaryReader R { get { m_stream.Position = _read; return _reader; } }
    private T Done<T>(T value) { _read = m_stream.Position; return value; }

    /// <summary>
    /// This class has no ReadLong, though Write(long) appends eight bytes. The game's package
    /// offers ReadLong to read them back.
    /// </summary>
    public int ReadInt() => Done(R.ReadInt32());
    public float ReadSingle() => Done(R.ReadSingle());
    public bool ReadBool() => Done(R.ReadBoolean());
    public string ReadString() => Done(R.ReadString());
    public Vector3 ReadVector3() { var r = R; return Done(new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle())); }
    public Quaternion ReadQuaternion() { var r = R; return Done(new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle())); }
}
