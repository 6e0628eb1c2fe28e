// Stand-in for the game's network package: values written in order and read back in order.
using System.IO;

public class ZPackage
{
    private readonly MemoryStream _stream;
    private readonly BinaryWriter _writer;
    private readonly BinaryReader _reader;

    public ZPackage() : this(new byte[0]) { }

    public ZPackage(byte[] data)
    {
        _stream = new MemoryStream();
        _stream.Write(data, 0, data.Length);
        _stream.Position = 0;
        _writer = new BinaryWriter(_stream);
        _reader = new BinaryReader(_stream);
    }

    public byte[] GetArray() => _stream.ToArray();
    public int Size() => (int)_stream.Length;

    private BinaryWriter W { get { _stream.Position = _stream.Length; return _writer; } }

    public void Write(int data) => W.Write(data);
    public void Write(bool data) => W.Write(data);
    public void Write(string data) => W.Write(data);

    // Reads go on from where the last read stopped; writes always append.
    private long _read;
    private BinaryReader R { get { _stream.Position = _read; return _reader; } }
    private T Done<T>(T value) { _read = _stream.Position; return value; }

    public int ReadInt() => Done(R.ReadInt32());
    public bool ReadBool() => Done(R.ReadBoolean());
    public string ReadString() => Done(R.ReadString());
}
