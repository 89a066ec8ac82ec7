using System;
using System.Text;
using System.IO;

namespace FenriNix.ObsIpc;

/// <summary>
/// A tagged union in which Type selects the single meaningful field and all others keep their
/// defaults.
/// </summary>
internal struct IpcValue
{
    public IpcValueType Type;
    public float FloatVal;
    public double DoubleVal;
    public int Int32Val;
    public long Int64Val;
    public uint UInt32Val;
    public ulong UInt64Val;
    public string? StringVal;
    public byte[]? BinaryVal;

    public static IpcValue Null() => new IpcValue { Type = IpcValueType.Null };
    public static IpcValue FromFloat(float value) => new IpcValue { Type = IpcValueType.Float, FloatVal = value };
    public static IpcValue FromDouble(double value) => new IpcValue { Type = IpcValueType.Double, DoubleVal = value };
    public static IpcValue FromInt32(int value) => new IpcValue { Type = IpcValueType.Int32, Int32Val = value };
    public static IpcValue FromInt64(long value) => new IpcValue { Type = IpcValueType.Int64, Int64Val = value };
    public static IpcValue FromUInt32(uint value) => new IpcValue { Type = IpcValueType.UInt32, UInt32Val = value };
    public static IpcValue FromUInt64(ulong value) => new IpcValue { Type = IpcValueType.UInt64, UInt64Val = value };
    public static IpcValue FromString(string value) => new IpcValue { Type = IpcValueType.String, StringVal = value };
    public static IpcValue FromBinary(byte[] value) => new IpcValue { Type = IpcValueType.Binary, BinaryVal = value };

    public void WriteTo(BinaryWriter writer)
    {
        // Every value is a uint tag followed by its payload. BinaryWriter writes both in
        // little-endian order.
        writer.Write((uint)Type);
        switch (Type)
        {
            // Null still carries a 4-byte zero payload, which ReadNull consumes, so both sides
            // must keep it.
            case IpcValueType.Null: writer.Write(0U); break;
            case IpcValueType.Float: writer.Write(FloatVal); break;
            case IpcValueType.Double: writer.Write(DoubleVal); break;
            case IpcValueType.Int32: writer.Write(Int32Val); break;
            case IpcValueType.Int64: writer.Write(Int64Val); break;
            case IpcValueType.UInt32: writer.Write(UInt32Val); break;
            case IpcValueType.UInt64: writer.Write(UInt64Val); break;
            case IpcValueType.String:
                // The prefix counts UTF-8 bytes, not chars: "é" is sent with length 2. A null
                // string is sent as empty.
                byte[] text = Encoding.UTF8.GetBytes(StringVal ?? "");
                writer.Write((uint)text.Length);
                writer.Write(text);
                break;
            case IpcValueType.Binary:
                byte[] data = BinaryVal ?? Array.Empty<byte>();
                writer.Write((uint)data.Length);
                writer.Write(data);
                break;
        }
    }

    public static IpcValue ReadFrom(BinaryReader reader)
    {
        // An unknown tag throws because its payload size cannot be known, and reading cannot
        // resume after it.
        IpcValueType type = (IpcValueType)reader.ReadUInt32();
        return type switch
        {
            IpcValueType.Null => ReadNull(reader),
            IpcValueType.Float => FromFloat(reader.ReadSingle()),
            IpcValueType.Double => FromDouble(reader.ReadDouble()),
            IpcValueType.Int32 => FromInt32(reader.ReadInt32()),
            IpcValueType.Int64 => FromInt64(reader.ReadInt64()),
            IpcValueType.UInt32 => FromUInt32(reader.ReadUInt32()),
            IpcValueType.UInt64 => FromUInt64(reader.ReadUInt64()),
            IpcValueType.String => FromString(ReadString(reader)),
            IpcValueType.Binary => FromBinary(ReadBinary(reader)),
            _ => throw new InvalidDataException($"Unknown IPC value type: {type}")
        };
    }

    private static IpcValue ReadNull(BinaryReader reader)
    {
        reader.ReadUInt32();
        return Null();
    }

    private static string ReadString(BinaryReader reader)
    {
        uint length = reader.ReadUInt32();
        // ReadBytes returns fewer bytes without throwing when the stream ends early, so a short
        // body yields a truncated string.
        return Encoding.UTF8.GetString(reader.ReadBytes((int)length));
    }

    private static byte[] ReadBinary(BinaryReader reader)
    {
        uint length = reader.ReadUInt32();
        return reader.ReadBytes((int)length);
    }

    /// <summary>
    /// Float and Double are formatted with the current culture, so the decimal separator may vary.
    /// </summary>
    public override string ToString()
    {
        return Type switch
        {
            IpcValueType.Null => "null",
            IpcValueType.Float => FloatVal.ToString(),
            IpcValueType.Double => DoubleVal.ToString(),
            IpcValueType.Int32 => Int32Val.ToString(),
            IpcValueType.Int64 => Int64Val.ToString(),
            IpcValueType.UInt32 => UInt32Val.ToString(),
            IpcValueType.UInt64 => UInt64Val.ToString(),
            IpcValueType.String => StringVal ?? "",
            IpcValueType.Binary => $"[{BinaryVal?.Length ?? 0} bytes]",
            _ => "unknown"
        };
    }
}
