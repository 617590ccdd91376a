// FastBinaryEncoding runtime (namespace com.dordevik.FBE.Final) that the generated code of com.dordevik.simple.Final
// builds on; no package serves it, so it holds only the members the generated code calls. Little-endian throughout.
// A final frame is [u32 size incl. header][u32 type][fields packed]; a standard frame is [u32 size][u32 struct offset]
// with the struct block [u32 size][u32 type][fields] and strings/vectors behind pointers.
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace com.dordevik.FBE.Final;

public enum BaseTypes { UINT16, UINT32, DOUBLE, UUID, STRING }

public static class UuidGenerator
{
    /// <summary>Time-ordered UUID, so ids made one after another sort in making order.</summary>
    public static Guid Sequential() => Guid.CreateVersion7();
}

/// <summary>Growable byte buffer; reads and writes are relative to <see cref="Offset"/>, which models shift.</summary>
public class Buffer
{
    /// <summary>
    /// Data can be longer than Size, because Resize keeps spare capacity; only the first Size bytes
    /// are content.
    /// </summary>
    public byte[] Data { get; private set; } = Array.Empty<byte>();
    public long Size { get; private set; }
    /// <summary>
    /// Every Read and Write adds Offset to its position, so models can use offsets relative to a
    /// frame or struct start while earlier bytes stay in front.
    /// </summary>
    public long Offset { get; private set; }

    /// <summary>
    /// The whole array counts as content here, so Size becomes buffer.Length.
    /// </summary>
    public void Attach(byte[] buffer, long offset) => Attach(buffer, buffer.Length, offset);
    /// <summary>
    /// The array is used as given, not copied, so writes through this buffer change the caller's
    /// bytes.
    /// </summary>
    public void Attach(byte[] buffer, long size, long offset) { Data = buffer; Size = size; Offset = offset; }

    /// <summary>Grows the size by size bytes and returns where they start.</summary>
    public long Allocate(long size)
    {
        // The new bytes start at the old Size, an absolute position; callers that store it as a
        // pointer subtract Offset. Resize may replace Data, so a reference to the old array taken
        // before the call no longer sees later writes.
        long offset = Size;
        Resize(Size + size);
        return offset;
    }

    public void Resize(long size)
    {
        // Capacity at least doubles, so a run of small allocations copies the content only a few
        // times. For example, with 16 bytes of Data and Size 10, Resize(20) makes a 32-byte array
        // and copies the 10 content bytes.
        if (size > Data.Length)
        {
            var data = new byte[Math.Max(size, 2 * Data.Length)];
            Array.Copy(Data, data, Size);
            Data = data;
        }
        Size = size;
        // When the buffer shrinks below Offset, Offset is pulled back to Size so it never points
        // past the content.
        if (Offset > Size)
            Offset = Size;
    }

    public void Remove(long offset, long size)
    {
        // The bytes after the removed range move down over it; for example, with Size 10,
        // Remove(2, 3) moves bytes 5..9 to 2..6 and leaves Size 7.
        Array.Copy(Data, offset + size, Data, offset, Size - size - offset);
        Size -= size;
        // An Offset after the range keeps pointing at the same byte (6 becomes 3 in the example
        // above); an Offset inside the range moves to the range start, 2.
        if (Offset >= offset + size)
            Offset -= size;
        else if (Offset >= offset)
            Offset = Math.Min(offset, Size);
    }

    /// <summary>
    /// The array is kept, so its capacity is reused by the next writes.
    /// </summary>
    public void Reset() { Size = 0; Offset = 0; }
    public void Shift(long offset) => Offset += offset;
    public void Unshift(long offset) => Offset -= offset;

    /// <summary>
    /// The position is Offset plus offset, cast to int, and the value is read in the machine's byte
    /// order. MemoryMarshal throws ArgumentOutOfRangeException when the array has fewer than
    /// sizeof(T) bytes there, so the models check with Fits first.
    /// </summary>
    internal T Read<T>(long offset) where T : unmanaged => MemoryMarshal.Read<T>(Data.AsSpan((int)(Offset + offset)));
    internal void Write<T>(long offset, T value) where T : unmanaged => MemoryMarshal.Write(Data.AsSpan((int)(Offset + offset)), in value);
}

/// <summary>Base of the message models: one buffer, attached to the bytes to read or grown by the bytes written.</summary>
public class Model
{
    public Buffer Buffer { get; }

    public Model() : this(new Buffer()) { }
    public Model(Buffer buffer) { Buffer = buffer; }

    /// <summary>
    /// The other buffer's array is shared rather than copied, together with its size and offset.
    /// </summary>
    public void Attach(Buffer buffer) => Buffer.Attach(buffer.Data, buffer.Size, buffer.Offset);
    public void Attach(byte[] buffer, long offset) => Buffer.Attach(buffer, offset);

    protected uint ReadUInt32(long offset) => Buffer.Read<uint>(offset);
    protected void Write(long offset, uint value) => Buffer.Write(offset, value);
}

/// <summary>Base of the field and final models: a place in a buffer, relative to its offset.</summary>
public abstract class FieldModelBase
{
    protected Buffer _buffer;
    protected long _offset;

    protected FieldModelBase(Buffer buffer, long offset) { _buffer = buffer; _offset = offset; }

    /// <summary>
    /// FBEOffset is relative to the buffer's Offset; the vector models move it to step from item to
    /// item.
    /// </summary>
    public long FBEOffset { get => _offset; set => _offset = value; }
    public virtual long FBESize => 0;
    public virtual long FBEExtra => 0;
    public void FBEShift(long size) => _offset += size;

    /// <summary>
    /// This checks that size bytes starting at this field end within Size. For example, with buffer
    /// Offset 8, FBEOffset 4 and Size 16, 4 bytes fit (8 + 4 + 4 = 16) but 8 do not.
    /// </summary>
    protected bool Fits(long size) => _buffer.Offset + FBEOffset + size <= _buffer.Size;
    protected uint ReadUInt32(long offset) => _buffer.Read<uint>(offset);
    protected void Write(long offset, uint value) => _buffer.Write(offset, value);
}

public abstract class FieldModelValueType<T> : FieldModelBase
{
    protected FieldModelValueType(Buffer buffer, long offset) : base(buffer, offset) { }

    public abstract FieldModelValueType<T> Clone();
    public abstract bool Verify();
    public abstract void Get(out T value);
    public abstract void Get(out T value, T defaults);
    public abstract void Set(T value);

    /// <summary>
    /// The cast goes through object because the compiler cannot convert a concrete model to
    /// FieldModelValueType&lt;T&gt; directly. The chosen model's element type must equal T, or the
    /// cast throws InvalidCastException, for example UINT16 with T = uint.
    /// </summary>
    public static FieldModelValueType<T> CreateFieldModel(BaseTypes type, Buffer buffer, long offset) => (FieldModelValueType<T>)(type switch
    {
        BaseTypes.UINT16 => (object)new FieldModelPrimitive<ushort>(buffer, offset),
        BaseTypes.UINT32 => new FieldModelPrimitive<uint>(buffer, offset),
        BaseTypes.DOUBLE => new FieldModelPrimitive<double>(buffer, offset),
        _ => new FieldModelPrimitive<Guid>(buffer, offset),
    });
}

internal sealed class FieldModelPrimitive<T> : FieldModelValueType<T> where T : unmanaged
{
    public FieldModelPrimitive(Buffer buffer, long offset) : base(buffer, offset) { }

    public override long FBESize => Unsafe.SizeOf<T>();
    public override FieldModelValueType<T> Clone() => new FieldModelPrimitive<T>(_buffer, _offset);
    /// <summary>
    /// A fixed-size value has nothing to check beyond its size, so any bytes pass.
    /// </summary>
    public override bool Verify() => true;
    public override void Get(out T value) => Get(out value, default);
    /// <summary>
    /// Past the end of the buffer, the caller's default comes back instead of a read.
    /// </summary>
    public override void Get(out T value, T defaults) => value = Fits(FBESize) ? _buffer.Read<T>(FBEOffset) : defaults;
    public override void Set(T value)
    {
        // Out of range, the write is dropped without notice.
        if (Fits(FBESize))
            _buffer.Write(FBEOffset, value);
    }
}

public abstract class FieldModelReferenceType<T> : FieldModelBase
{
    protected FieldModelReferenceType(Buffer buffer, long offset) : base(buffer, offset) { }

    public abstract bool Verify();
    public abstract void Get(out T value);
    public abstract void Set(T value);

    /// <summary>STRING is the only reference type of the protocol.</summary>
    public static FieldModelReferenceType<T> CreateFieldModel(BaseTypes type, Buffer buffer, long offset) => (FieldModelReferenceType<T>)(object)new FieldModelString(buffer, offset);
}

/// <summary>A 4-byte pointer to [u32 length][UTF-8 bytes]; pointer 0 is the empty string.</summary>
internal sealed class FieldModelString : FieldModelReferenceType<string>
{
    public FieldModelString(Buffer buffer, long offset) : base(buffer, offset) { }

    public override long FBESize => 4;
    /// <summary>
    /// This is the size of the string block: 4 bytes for the length plus the text. A length of 5
    /// gives 9, and a missing block gives 0.
    /// </summary>
    public override long FBEExtra => Block() is var block and > 0 ? 4 + ReadUInt32(block) : 0;

    /// <summary>Offset of the string block, or 0 when there is none.</summary>
    private uint Block()
    {
        if (!Fits(FBESize))
            return 0;
        uint block = ReadUInt32(FBEOffset);
        // A pointer whose 4-byte length header would run past Size counts as no block, so Get
        // returns "" rather than reading out of range.
        return (_buffer.Offset + block + 4 > _buffer.Size) ? 0 : block;
    }

    /// <summary>
    /// Verify adds the check that Block leaves out: the text bytes must also end within Size.
    /// </summary>
    public override bool Verify() => Block() is var block && (block == 0 || _buffer.Offset + block + 4 + ReadUInt32(block) <= _buffer.Size);

    public override void Get(out string value)
    {
        uint block = Block();
        value = (block == 0) ? "" : System.Text.Encoding.UTF8.GetString(_buffer.Data, (int)(_buffer.Offset + block + 4), (int)ReadUInt32(block));
    }

    public override void Set(string value)
    {
        if (!Fits(FBESize))
            return;
        var bytes = System.Text.Encoding.UTF8.GetBytes(value);
        // The block goes at the end of the buffer, and its pointer is stored relative to Offset.
        // For example, with Offset 8 and Size 40, "abc" allocates 7 bytes at 40, so the pointer is
        // 32, the length goes to 40 and the bytes to 44..46. Each Set allocates a new block, and
        // blocks from earlier calls stay in the buffer.
        uint block = (uint)(_buffer.Allocate(4 + bytes.Length) - _buffer.Offset);
        Write(FBEOffset, block);
        Write(block, (uint)bytes.Length);
        // Data is read after Allocate, so the bytes go into the grown array.
        bytes.CopyTo(_buffer.Data, _buffer.Offset + block + 4);
    }
}

/// <summary>A 4-byte pointer to [u32 count][items]; pointer 0 is the empty vector.</summary>
public class FieldModelVectorValueType<T, TModel> : FieldModelBase where TModel : FieldModelValueType<T>
{
    /// <summary>
    /// One item model serves every item; Get and Set move its FBEOffset, which is left past the
    /// last item afterwards.
    /// </summary>
    private readonly TModel _model;

    public FieldModelVectorValueType(TModel model, Buffer buffer, long offset) : base(buffer, offset) { _model = model; }

    public override long FBESize => 4;
    /// <summary>
    /// For example, three ushort items give 4 + 3 × 2 = 10.
    /// </summary>
    public override long FBEExtra => Block() is var block and > 0 ? 4 + ReadUInt32(block) * _model.FBESize : 0;

    private uint Block()
    {
        if (!Fits(FBESize))
            return 0;
        uint block = ReadUInt32(FBEOffset);
        return (_buffer.Offset + block + 4 > _buffer.Size) ? 0 : block;
    }

    public bool Verify() => Block() is var block && (block == 0 || _buffer.Offset + block + 4 + ReadUInt32(block) * _model.FBESize <= _buffer.Size);

    public void Get(ref List<T> values)
    {
        // The list is cleared first, so a missing block yields an empty list rather than keeping
        // old items.
        values.Clear();
        uint block = Block();
        if (block == 0)
            return;
        // Items start right after the 4-byte count.
        _model.FBEOffset = block + 4;
        for (long i = ReadUInt32(block); i > 0; i--, _model.FBEShift(_model.FBESize))
        {
            _model.Get(out T value);
            values.Add(value);
        }
    }

    public void Set(List<T> values)
    {
        if (!Fits(FBESize))
            return;
        // One Allocate takes room for the count and every item, so all the item writes below fall
        // within range.
        uint block = (uint)(_buffer.Allocate(4 + values.Count * _model.FBESize) - _buffer.Offset);
        Write(FBEOffset, block);
        Write(block, (uint)values.Count);
        _model.FBEOffset = block + 4;
        foreach (var value in values)
        {
            _model.Set(value);
            _model.FBEShift(_model.FBESize);
        }
    }
}

/// <summary>Final models return byte counts; long.MaxValue from Verify means the bytes do not hold a value.</summary>
public abstract class FinalModelValueType<T> : FieldModelBase
{
    protected FinalModelValueType(Buffer buffer, long offset) : base(buffer, offset) { }

    /// <summary>
    /// This gives the bytes Set would write, for sizing a buffer before serializing into it.
    /// </summary>
    public abstract long FBEAllocationSize(T value);
    public abstract FinalModelValueType<T> Clone();
    public abstract long Verify();
    /// <summary>
    /// Get and Set return the bytes they used, or 0 when the value does not fit, and containers
    /// advance by that amount.
    /// </summary>
    public abstract long Get(out T value);
    public abstract long Set(T value);

    public static FinalModelValueType<T> CreateFinalModel(BaseTypes type, Buffer buffer, long offset) => (FinalModelValueType<T>)(type switch
    {
        BaseTypes.UINT16 => (object)new FinalModelPrimitive<ushort>(buffer, offset),
        BaseTypes.UINT32 => new FinalModelPrimitive<uint>(buffer, offset),
        BaseTypes.DOUBLE => new FinalModelPrimitive<double>(buffer, offset),
        _ => new FinalModelPrimitive<Guid>(buffer, offset),
    });
}

internal sealed class FinalModelPrimitive<T> : FinalModelValueType<T> where T : unmanaged
{
    public FinalModelPrimitive(Buffer buffer, long offset) : base(buffer, offset) { }

    public override long FBESize => Unsafe.SizeOf<T>();
    public override long FBEAllocationSize(T value) => FBESize;
    public override FinalModelValueType<T> Clone() => new FinalModelPrimitive<T>(_buffer, _offset);
    /// <summary>
    /// long.MaxValue marks a value that would run past Size.
    /// </summary>
    public override long Verify() => Fits(FBESize) ? FBESize : long.MaxValue;

    public override long Get(out T value)
    {
        // Out of range, the value is default and 0 bytes are counted.
        value = Fits(FBESize) ? _buffer.Read<T>(FBEOffset) : default;
        return Fits(FBESize) ? FBESize : 0;
    }

    public override long Set(T value)
    {
        if (!Fits(FBESize))
            return 0;
        _buffer.Write(FBEOffset, value);
        return FBESize;
    }
}

public abstract class FinalModelReferenceType<T> : FieldModelBase
{
    protected FinalModelReferenceType(Buffer buffer, long offset) : base(buffer, offset) { }

    public abstract long FBEAllocationSize(T value);
    public abstract long Verify();
    public abstract long Get(out T value);
    public abstract long Set(T value);

    /// <summary>STRING is the only reference type of the protocol.</summary>
    public static FinalModelReferenceType<T> CreateFinalModel(BaseTypes type, Buffer buffer, long offset) => (FinalModelReferenceType<T>)(object)new FinalModelString(buffer, offset);
}

/// <summary>[u32 length][UTF-8 bytes] in place.</summary>
internal sealed class FinalModelString : FinalModelReferenceType<string>
{
    public FinalModelString(Buffer buffer, long offset) : base(buffer, offset) { }

    public override long FBEAllocationSize(string value) => 4 + System.Text.Encoding.UTF8.GetByteCount(value);
    /// <summary>
    /// Fits(4) runs first, so the length is read only from inside the buffer. A length of 5 with 9
    /// bytes left gives 9; with 8 left it gives long.MaxValue.
    /// </summary>
    public override long Verify() => Fits(4) && Fits(4 + ReadUInt32(FBEOffset)) ? 4 + ReadUInt32(FBEOffset) : long.MaxValue;

    public override long Get(out string value)
    {
        long size = Verify();
        // Verify both checks and sizes the string, so the decode runs only on bytes known to be
        // inside the buffer.
        value = (size == long.MaxValue) ? "" : System.Text.Encoding.UTF8.GetString(_buffer.Data, (int)(_buffer.Offset + FBEOffset + 4), (int)(size - 4));
        return (size == long.MaxValue) ? 0 : size;
    }

    public override long Set(string value)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(value);
        // Nothing is written unless the length and all the bytes fit, so a too-small buffer gets
        // neither part of a string nor a stale length.
        if (!Fits(4 + bytes.Length))
            return 0;
        Write(FBEOffset, (uint)bytes.Length);
        bytes.CopyTo(_buffer.Data, _buffer.Offset + FBEOffset + 4);
        return 4 + bytes.Length;
    }
}

/// <summary>[u32 count][items packed].</summary>
public class FinalModelVectorValueType<T, TModel> : FieldModelBase where TModel : FinalModelValueType<T>
{
    private readonly TModel _model;

    public FinalModelVectorValueType(TModel model, Buffer buffer, long offset) : base(buffer, offset) { _model = model; }

    /// <summary>
    /// For example, the strings ["ab", "c"] take 4 + 6 + 5 = 15 bytes.
    /// </summary>
    public long FBEAllocationSize(List<T> values) => 4 + values.Sum(value => _model.FBEAllocationSize(value));

    /// <summary>
    /// Items can differ in size, so Verify walks them one by one and moves the shared item model by
    /// each size. Any item that does not fit makes the whole vector long.MaxValue.
    /// </summary>
    public long Verify()
    {
        if (!Fits(4))
            return long.MaxValue;
        long size = 4;
        _model.FBEOffset = FBEOffset + 4;
        for (long i = ReadUInt32(FBEOffset); i > 0; i--)
        {
            long item = _model.Verify();
            if (item == long.MaxValue)
                return long.MaxValue;
            _model.FBEShift(item);
            size += item;
        }
        return size;
    }

    public long Get(out List<T> values)
    {
        values = new List<T>();
        if (!Fits(4))
            return 0;
        long size = 4;
        _model.FBEOffset = FBEOffset + 4;
        for (long i = ReadUInt32(FBEOffset); i > 0; i--)
        {
            // An item that does not fit comes back as its default with 0 bytes, so the shift is 0
            // and the next item is read at the same place.
            long item = _model.Get(out T value);
            values.Add(value);
            _model.FBEShift(item);
            size += item;
        }
        return size;
    }

    public long Set(List<T> values)
    {
        if (!Fits(4))
            return 0;
        // The count goes in before the items, taken from the list rather than from what the items
        // manage to write.
        Write(FBEOffset, (uint)values.Count);
        long size = 4;
        _model.FBEOffset = FBEOffset + 4;
        foreach (var value in values)
        {
            long item = _model.Set(value);
            _model.FBEShift(item);
            size += item;
        }
        return size;
    }
}

public interface ISenderListener
{
    /// <summary>Takes the bytes to send and returns how many went out; by default all of them.</summary>
    long OnSend(byte[] buffer, long offset, long size) => size;
    void OnSendLog(string message) { }
}

public interface IReceiverListener
{
    void OnReceiveLog(string message) { }
}

public interface IClientListener : ISenderListener, IReceiverListener { }

public abstract class Sender
{
    public Buffer Buffer { get; }
    public bool Logging { get; set; }

    protected Sender(bool final) : this(new Buffer(), final) { }
    protected Sender(Buffer buffer, bool final) { Buffer = buffer; }

    public long SendSerialized(ISenderListener listener, long serialized) => Flush(Buffer, listener, serialized);

    /// <summary>Hands the buffer's bytes, the newly serialized ones included, to the listener and drops what it sent.</summary>
    internal static long Flush(Buffer buffer, ISenderListener listener, long serialized)
    {
        // When nothing new was serialized, nothing is sent, even if older unsent bytes are
        // waiting.
        if (serialized <= 0)
            return 0;
        // Moving Offset past the new bytes makes the next serialization write behind them.
        buffer.Shift(serialized);
        // All bytes from the start of the buffer are offered, including older ones that were not
        // sent yet.
        long sent = listener.OnSend(buffer.Data, 0, buffer.Size);
        // For example, 20 bytes serialized at Offset 0: Shift makes Offset 20, and if the listener
        // sends 12, Remove(0, 12) leaves the 8 unsent bytes at the front with Offset 8, so they go
        // out first on the next Flush.
        buffer.Remove(0, sent);
        return sent;
    }
}

public abstract class Receiver
{
    private readonly Buffer _buffer;
    private readonly bool _final;
    public bool Logging { get; set; }

    protected Receiver(bool final) : this(new Buffer(), final) { }
    protected Receiver(Buffer buffer, bool final) { _buffer = buffer; _final = final; }

    public void Receive(byte[] buffer, long offset, long size) => ReceiveFrames(_buffer, _final, buffer, offset, size, OnReceive);

    internal abstract bool OnReceive(long type, byte[] buffer, long offset, long size);

    /// <summary>Appends the bytes to pending and hands on each whole frame; a partial frame waits for the rest.</summary>
    internal static void ReceiveFrames(Buffer pending, bool final, byte[] buffer, long offset, long size, Func<long, byte[], long, long, bool> onReceive)
    {
        // Incoming bytes are appended after the unprocessed tail left by earlier calls.
        long end = pending.Allocate(size);
        Array.Copy(buffer, offset, pending.Data, end, size);
        long position = 0;
        // 8 bytes are the least that hold a frame's size and the u32 after it.
        while (pending.Size - position >= 8)
        {
            long frame = pending.Read<uint>(position);
            // A frame that has not fully arrived waits for more bytes; a size below 8 also stops
            // the loop, and those bytes stay pending.
            if (frame < 8 || pending.Size - position < frame)
                break;
            // A final frame has its type at +4. A standard frame has the struct offset at +4, and
            // its type sits 4 bytes into the struct block; for example, with a frame at 0 and
            // struct offset 8, the type is read at 12.
            long type = final ? pending.Read<uint>(position + 4) : pending.Read<uint>(position + pending.Read<uint>(position + 4) + 4);
            // The handler gets the pending array and the frame's position. The bytes are valid
            // only during the call, because Remove and later Allocate calls move or replace them.
            // The handler's return value is not used.
            onReceive(type, pending.Data, position, frame);
            // For example, 30 pending bytes holding frames of 12 and 25 bytes: the first frame is
            // handed on, the second lacks 7 bytes, and the Remove below leaves 18 bytes for the
            // next call.
            position += frame;
        }
        pending.Remove(0, position);
    }
}

public abstract class Client
{
    private readonly Buffer _receiveBuffer;
    private readonly bool _final;
    public Buffer SendBuffer { get; }
    public bool Logging { get; set; }
    /// <summary>
    /// Reset takes this lock, so ResetRequests does not run at the same time as other code that
    /// holds it.
    /// </summary>
    protected object Lock { get; } = new object();
    /// <summary>Time of the last request sent, kept strictly increasing by the requests.</summary>
    protected DateTime Timestamp { get; set; }

    protected Client(bool final) : this(new Buffer(), new Buffer(), final) { }
    protected Client(Buffer sendBuffer, Buffer receiveBuffer, bool final) { SendBuffer = sendBuffer; _receiveBuffer = receiveBuffer; _final = final; }

    public long SendSerialized(ISenderListener listener, long serialized) => Sender.Flush(SendBuffer, listener, serialized);
    public void Receive(byte[] buffer, long offset, long size) => Receiver.ReceiveFrames(_receiveBuffer, _final, buffer, offset, size, OnReceive);

    /// <summary>Drops the buffered bytes and fails every pending request.</summary>
    public void Reset()
    {
        lock (Lock)
            ResetRequests();
    }

    /// <summary>
    /// The base clears both buffers and keeps their arrays.
    /// </summary>
    internal virtual void ResetRequests() { SendBuffer.Reset(); _receiveBuffer.Reset(); }
    /// <summary>
    /// The base has no pending requests to check, so it does nothing.
    /// </summary>
    internal virtual void WatchdogRequests(DateTime utc) { }
    internal abstract bool OnReceive(long type, byte[] buffer, long offset, long size);
}
