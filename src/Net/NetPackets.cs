/*
 * NetWriter and NetReader are a matching pair for the game's binary messages. The writer puts the
 * Msg type byte first and then each field in call order. The reader takes the type in its
 * constructor, so fields must be read back in the same order they were written. Bad or truncated
 * input throws InvalidDataException or EndOfStreamException, and nothing guesses at the rest.
 */
using System.IO;
using System.Text;
using Microsoft.Xna.Framework;

namespace FpsBase.Net;

// Arma un mensaje. Un mensaje entero entra en un datagrama, así que nunca parte nada.
public sealed class NetWriter
{
    private readonly BinaryWriter _w;
    private readonly MemoryStream _ms = new MemoryStream(64);

    public NetWriter(Msg type)
    {
        _w = new BinaryWriter(_ms, Encoding.UTF8);
        _w.Write((byte)type);
    }

    public NetWriter Byte(byte v) { _w.Write(v); return this; }
    public NetWriter Bool(bool v) { _w.Write(v); return this; }
    public NetWriter Int(int v) { _w.Write(v); return this; }
    public NetWriter UInt(uint v) { _w.Write(v); return this; }
    public NetWriter Long(long v) { _w.Write(v); return this; }
    public NetWriter Float(float v) { _w.Write(v); return this; }
    /// <summary>
    /// A null is written as an empty string, so the reader never gets null.
    /// </summary>
    public NetWriter Str(string v) { _w.Write(v ?? ""); return this; }

    public NetWriter Vec(Vector3 v)
    {
        _w.Write(v.X);
        _w.Write(v.Y);
        _w.Write(v.Z);
        return this;
    }

    /// <summary>
    /// Writes a ushort count and then the first n bytes of b, which NetReader.Bytes reads back
    /// against its own max.
    /// </summary>
    public NetWriter Bytes(byte[] b, int n)
    {
        _w.Write((ushort)n);
        _w.Write(b, 0, n);
        return this;
    }

    public byte[] ToArray()
    {
        // Flushing first pushes buffered bytes into the stream, and ToArray copies only the
        // written length.
        _w.Flush();
        return _ms.ToArray();
    }
}

// Lee un mensaje. Un dato corrupto o cortado deja de leer y ya: nadie lo termina de adivinar.
public sealed class NetReader
{
    private readonly BinaryReader _r;
    public readonly Msg Type;

    // Un paquete vacio lanza InvalidDataException: el que llama lo trata como corrupto.
    public NetReader(byte[] data)
    {
        if (data == null || data.Length == 0)
        {
            throw new InvalidDataException("mensaje vacío");
        }

        _r = new BinaryReader(new MemoryStream(data, false), Encoding.UTF8);
        Type = (Msg)_r.ReadByte();
    }

    public byte Byte() { return _r.ReadByte(); }
    public bool Bool() { return _r.ReadBoolean(); }
    public int Int() { return _r.ReadInt32(); }
    public uint UInt() { return _r.ReadUInt32(); }
    public long Long() { return _r.ReadInt64(); }

    public float Float()
    {
        float v = _r.ReadSingle();
        // Rejecting NaN and infinities also covers each component that Vec reads.
        if (float.IsNaN(v) || float.IsInfinity(v))
        {
            throw new InvalidDataException("número inválido");
        }

        return v;
    }

    // Corta el texto al máximo pedido.
    public string Str(int max = 64)
    {
        string s = _r.ReadString();
        // The whole string is still consumed, so later fields stay aligned; an 80-char name with
        // the default max comes back as its first 64 chars.
        return s.Length <= max ? s : s.Substring(0, max);
    }

    public Vector3 Vec() { return new Vector3(Float(), Float(), Float()); }

    public byte[] Bytes(int max)
    {
        int n = _r.ReadUInt16();
        // The count is checked before any bytes are read.
        if (n > max)
        {
            throw new InvalidDataException("demasiado largo");
        }

        byte[] b = _r.ReadBytes(n);
        // ReadBytes returns fewer bytes at end of stream instead of throwing.
        if (b.Length != n)
        {
            throw new InvalidDataException("cortado");
        }

        return b;
    }
}
