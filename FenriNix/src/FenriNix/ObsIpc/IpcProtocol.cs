using System;
using System.IO;
using System.IO.Pipes;
using System.Collections.Generic;

namespace FenriNix.ObsIpc;

/// <summary>
/// Owns one pipe connection. Calls are serialized by _lock, so each request is answered before the
/// next one is written.
/// </summary>
internal class IpcProtocol : IDisposable
{
    private readonly NamedPipeClientStream _pipe;
    private readonly BinaryReader _reader;
    private readonly BinaryWriter _writer;
    private readonly object _lock = new object();
    /// <summary>
    /// Starts at 1 and rises by one per call. Each reply must echo the uid of its request.
    /// </summary>
    private ulong _nextUid = 1;

    private static readonly bool Debug = Environment.GetEnvironmentVariable("SLOBS_IPC_DEBUG") == "1";

    public IpcProtocol(string pipeName, int timeoutMs = 10000)
    {
        _pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.None);
        // Throws TimeoutException if no server is listening within timeoutMs.
        _pipe.Connect(timeoutMs);
        _reader = new BinaryReader(_pipe);
        _writer = new BinaryWriter(_pipe);
    }

    public List<IpcValue> Call(string service, string method, params IpcValue[] args)
    {
        lock (_lock)
        {
            ulong uid = _nextUid++;
            WriteCall(uid, service, method, args);
            _pipe.Flush();
            return ReadReply(uid, service, method);
        }
    }

    private void WriteCall(ulong uid, string service, string method, IpcValue[] args)
    {
        using MemoryStream stream = new MemoryStream();
        using BinaryWriter writer = new BinaryWriter(stream);
        // The first 8 body bytes are overwritten once the size is known, and the stored length
        // includes these 8 bytes.
        writer.Write(0L); // placeholder body length

        IpcValue.FromUInt64(uid).WriteTo(writer);
        IpcValue.FromString(service).WriteTo(writer);
        IpcValue.FromString(method).WriteTo(writer);
        writer.Write((uint)args.Length);
        foreach (IpcValue arg in args) arg.WriteTo(writer);

        byte[] body = stream.ToArray();
        long bodyLength = body.Length;
        BitConverter.TryWriteBytes(body.AsSpan(0, 8), bodyLength);

        // Frame layout is an 8-byte header, with bytes 0-3 left zero and bytes 4-7 holding the
        // body length, followed by the body. A 40-byte body gives a 48-byte frame whose header
        // carries 40.
        byte[] frame = new byte[8 + body.Length];
        BitConverter.TryWriteBytes(frame.AsSpan(4, 4), (uint)body.Length);
        body.CopyTo(frame, 8);
        _pipe.Write(frame, 0, frame.Length);

        if (Debug) Console.Error.WriteLine($"[ipc>] {service}::{method} bodyLen={body.Length} frame={Hex(frame)}");
    }

    private static string Hex(byte[] data) => Convert.ToHexString(data);

    private List<IpcValue> ReadReply(ulong uid, string service, string method)
    {
        byte[] header = ReadExact(8);
        // Only bytes 4-7 are read, matching where WriteCall puts the length.
        uint bodyLength = BitConverter.ToUInt32(header, 4);
        byte[] body = ReadExact((int)bodyLength);
        if (Debug) Console.Error.WriteLine($"[ipc<] {service}::{method} hdr={Hex(header)} bodyLen={bodyLength} body={Hex(body)}");

        using MemoryStream stream = new MemoryStream(body);
        using BinaryReader reader = new BinaryReader(stream);

        // Skips the body's own 8-byte length. The field between uid and error is read only to
        // advance the stream.
        _ = reader.ReadInt64();
        IpcValue replyUid = IpcValue.ReadFrom(reader);
        _ = IpcValue.ReadFrom(reader);
        IpcValue error = IpcValue.ReadFrom(reader);

        if (replyUid.UInt64Val != uid)
            throw new ObsIpcException($"OBS IPC reply uid mismatch on {service}::{method}: expected {uid}, got {replyUid.UInt64Val}");

        // A null or non-string error value counts as no error.
        string errorText = error.StringVal ?? "";
        if (errorText.Length > 0) throw new ObsIpcException($"OBS IPC error on {service}::{method}: {errorText}");

        uint count = reader.ReadUInt32();
        List<IpcValue> values = new List<IpcValue>((int)count);
        for (int i = 0; i < count; i++) values.Add(IpcValue.ReadFrom(reader));
        return values;
    }

    private byte[] ReadExact(int count)
    {
        byte[] buffer = new byte[count];
        int offset = 0;
        while (offset < count)
        {
            int read = _reader.Read(buffer, offset, count - offset);
            // A zero-byte read means the server closed the pipe, so the loop would otherwise spin
            // forever.
            if (read == 0) throw new EndOfStreamException($"IPC pipe closed while reading (got {offset}/{count} bytes)");
            offset += read;
        }
        return buffer;
    }

    public void Dispose()
    {
        _reader.Dispose();
        _writer.Dispose();
        _pipe.Dispose();
    }
}

internal class ObsIpcException : Exception { public ObsIpcException(string message) : base(message) { } }
