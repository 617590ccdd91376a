/*
 * Reads, writes and checks the response message, type 2, which holds a Guid id and two uint
 * fields, Length and Hash. FieldModelSimpleResponse stores a 4-byte pointer to a struct with an
 * 8-byte size and type header followed by slots in the order id, Length, Hash. SimpleResponseModel
 * prefixes that with a 4-byte full size. FinalModelSimpleResponse packs the three fields back to
 * back, and SimpleResponseFinalModel puts an 8-byte size and type header in front; every begin
 * call that shifts the shared buffer must be matched by its end call with the same offset.
 */
using System.Diagnostics;
using com.dordevik.FBE.Final;
using Buffer = com.dordevik.FBE.Final.Buffer;

namespace com.dordevik.simple.Final.FBE
{
    public class FieldModelSimpleResponse : FieldModelValueType<SimpleResponse>
    {
        public readonly FieldModelValueType<System.Guid> id;
        public readonly FieldModelValueType<uint> Length;
        public readonly FieldModelValueType<uint> Hash;

        public const long FBETypeConst = 2;

        public FieldModelSimpleResponse(Buffer buffer, long offset) : base(buffer, offset)
        {
            // Slot offsets are relative to the struct start: id at 8 after the header, Length
            // right after id, Hash right after Length. They hold only while the buffer is shifted
            // to the struct.
            id = FieldModelValueType<System.Guid>.CreateFieldModel(BaseTypes.UUID, buffer, 4 + 4);
            Length = FieldModelValueType<uint>.CreateFieldModel(BaseTypes.UINT32, buffer, id.FBEOffset + id.FBESize);
            Hash = FieldModelValueType<uint>.CreateFieldModel(BaseTypes.UINT32, buffer, Length.FBEOffset + Length.FBESize);
        }

        /// <summary>
        /// Only the pointer slot is counted here; the struct lies outside this model's own bytes.
        /// </summary>
        public override long FBESize { get => 4; }
        /// <summary>
        /// Example: if id.FBESize were 16 and both uint slots 4, the body would be 8 + 16 + 4 + 4 =
        /// 32 bytes.
        /// </summary>
        public long FBEBody { get {
            long size = 4 + 4;
            size += id.FBESize;
            size += Length.FBESize;
            size += Hash.FBESize;
            return size;
        } }
        /// <summary>
        /// Reads the pointer and, when it is nonzero and its target lies within the buffer, returns
        /// the struct body plus field extras measured with the buffer shifted to the struct;
        /// otherwise it returns 0.
        /// </summary>
        public override long FBEExtra {
            get {
                if ((_buffer.Offset + FBEOffset + FBESize) > _buffer.Size)
                    return 0;

                uint fbeStructOffset = ReadUInt32(FBEOffset);
                if ((fbeStructOffset == 0) || ((_buffer.Offset + fbeStructOffset + 4) > _buffer.Size))
                    return 0;

                _buffer.Shift(fbeStructOffset);
                long fbeStructSize = FBEBody + id.FBEExtra + Length.FBEExtra + Hash.FBEExtra;
                _buffer.Unshift(fbeStructOffset);
                return fbeStructSize;
            }
        }

        public long FBEType { get => FBETypeConst; }

        public override FieldModelValueType<SimpleResponse> Clone()
        {
            return new FieldModelSimpleResponse(_buffer, _offset);
        }

        public override bool Verify() { return Verify(true); }
        /// <summary>
        /// An out-of-range pointer slot counts as valid. A zero pointer, a truncated header or a
        /// stored size below 8 fails, and so does a type other than 2 when fbeVerifyType is true.
        /// </summary>
        public bool Verify(bool fbeVerifyType)
        {
            if ((_buffer.Offset + FBEOffset + FBESize) > _buffer.Size)
                return true;

            uint fbeStructOffset = ReadUInt32(FBEOffset);
            if ((fbeStructOffset == 0) || ((_buffer.Offset + fbeStructOffset + 4 + 4) > _buffer.Size))
                return false;

            uint fbeStructSize = ReadUInt32(fbeStructOffset);
            if (fbeStructSize < 4 + 4)
                return false;

            uint fbeStructType = ReadUInt32(fbeStructOffset + 4);
            if ((fbeVerifyType) && (fbeStructType != FBEType))
                return false;

            _buffer.Shift(fbeStructOffset);
            bool result = VerifyFields(fbeStructSize);
            _buffer.Unshift(fbeStructOffset);
            return result;
        }

        /// <summary>
        /// Checks slots in order until one would end past the stored size, then accepts the rest
        /// without reading them. Example: a stored size of 8 + id.FBESize verifies id only and
        /// leaves Length and Hash unchecked.
        /// </summary>
        public bool VerifyFields(long fbeStructSize)
        {
            long fbeCurrentSize = 4 + 4;

            if ((fbeCurrentSize + id.FBESize) > fbeStructSize)
                return true;
            if (!id.Verify())
                return false;
            fbeCurrentSize += id.FBESize;

            if ((fbeCurrentSize + Length.FBESize) > fbeStructSize)
                return true;
            if (!Length.Verify())
                return false;
            fbeCurrentSize += Length.FBESize;

            if ((fbeCurrentSize + Hash.FBESize) > fbeStructSize)
                return true;
            if (!Hash.Verify())
                return false;
            fbeCurrentSize += Hash.FBESize;

            return true;
        }

        /// <summary>
        /// On success the buffer stays shifted and the returned struct offset must be passed to
        /// GetEnd; 0 signals failure with no shift. The Debug.Assert calls flag these cases only in
        /// debug builds.
        /// </summary>
        public long GetBegin()
        {
            if ((_buffer.Offset + FBEOffset + FBESize) > _buffer.Size)
                return 0;

            uint fbeStructOffset = ReadUInt32(FBEOffset);
            Debug.Assert(((fbeStructOffset > 0) && ((_buffer.Offset + fbeStructOffset + 4 + 4) <= _buffer.Size)), "Model is broken!");
            if ((fbeStructOffset == 0) || ((_buffer.Offset + fbeStructOffset + 4 + 4) > _buffer.Size))
                return 0;

            uint fbeStructSize = ReadUInt32(fbeStructOffset);
            Debug.Assert((fbeStructSize >= 4 + 4), "Model is broken!");
            if (fbeStructSize < 4 + 4)
                return 0;

            _buffer.Shift(fbeStructOffset);
            return fbeStructOffset;
        }

        public void GetEnd(long fbeBegin)
        {
            _buffer.Unshift(fbeBegin);
        }

        public override void Get(out SimpleResponse fbeValue) { Get(out fbeValue, SimpleResponse.Default); }
        /// <summary>
        /// Falls back to the given defaults when the struct is missing; otherwise ReadUInt32(0)
        /// reads the struct size, because the buffer is shifted to the struct start.
        /// </summary>
        public override void Get(out SimpleResponse fbeValue, SimpleResponse defaults)
        {
            long fbeBegin = GetBegin();
            if (fbeBegin == 0)
            {
                fbeValue = defaults;
                return;
            }

            uint fbeStructSize = ReadUInt32(0);
            GetFields(out fbeValue, fbeStructSize);

            GetEnd(fbeBegin);
        }

        /// <summary>
        /// Slots beyond the stored size take fallbacks instead of buffer data: a value from
        /// UuidGenerator.Sequential for id, and 0 for Length and Hash. The same fallbacks are
        /// passed to each Get for slots that are present.
        /// </summary>
        public void GetFields(out SimpleResponse fbeValue, long fbeStructSize)
        {
            long fbeCurrentSize = 4 + 4;
            fbeValue = SimpleResponse.Default;

            if ((fbeCurrentSize + id.FBESize) <= fbeStructSize)
                id.Get(out fbeValue.id, UuidGenerator.Sequential());
            else
                fbeValue.id = UuidGenerator.Sequential();
            fbeCurrentSize += id.FBESize;

            if ((fbeCurrentSize + Length.FBESize) <= fbeStructSize)
                Length.Get(out fbeValue.Length, 0u);
            else
                fbeValue.Length = 0;
            fbeCurrentSize += Length.FBESize;

            if ((fbeCurrentSize + Hash.FBESize) <= fbeStructSize)
                Hash.Get(out fbeValue.Hash, 0u);
            else
                fbeValue.Hash = 0;
            fbeCurrentSize += Hash.FBESize;

        }

        /// <summary>
        /// Allocates the struct body, stores its offset in the pointer slot and its size and type 2
        /// in its header, then leaves the buffer shifted for SetFields; a return of 0 means nothing
        /// was allocated or shifted.
        /// </summary>
        public long SetBegin()
        {
            Debug.Assert(((_buffer.Offset + FBEOffset + FBESize) <= _buffer.Size), "Model is broken!");
            if ((_buffer.Offset + FBEOffset + FBESize) > _buffer.Size)
                return 0;

            uint fbeStructSize = (uint)(this.FBEBody);
            uint fbeStructOffset = (uint)(_buffer.Allocate(fbeStructSize) - _buffer.Offset);
            Debug.Assert(((fbeStructOffset > 0) && ((_buffer.Offset + fbeStructOffset + fbeStructSize) <= _buffer.Size)), "Model is broken!");
            if ((fbeStructOffset == 0) || ((_buffer.Offset + fbeStructOffset + fbeStructSize) > _buffer.Size))
                return 0;

            Write(FBEOffset, fbeStructOffset);
            Write(fbeStructOffset, fbeStructSize);
            Write(fbeStructOffset + 4, (uint)FBEType);
            _buffer.Shift(fbeStructOffset);
            return fbeStructOffset;
        }

        public void SetEnd(long fbeBegin)
        {
            _buffer.Unshift(fbeBegin);
        }

        /// <summary>
        /// SetEnd runs only when SetBegin succeeded, undoing exactly the shift it made.
        /// </summary>
        public override void Set(SimpleResponse fbeValue)
        {
            long fbeBegin = SetBegin();
            if (fbeBegin == 0)
                return;

            SetFields(fbeValue);

            SetEnd(fbeBegin);
        }

        /// <summary>
        /// Writes each field into its fixed slot; the call order does not change the layout,
        /// because the slot offsets were fixed in the constructor.
        /// </summary>
        public void SetFields(SimpleResponse fbeValue)
        {
            id.Set(fbeValue.id);
            Length.Set(fbeValue.Length);
            Hash.Set(fbeValue.Hash);
        }
    }

    public class SimpleResponseModel : com.dordevik.FBE.Final.Model
    {
        public readonly FieldModelSimpleResponse model;

        public const long FBETypeConst = 2;

        public SimpleResponseModel() : base()
        {
            // The pointer slot is at 4, which leaves offset 0 for the 4-byte full size that
            // CreateEnd fills in.
            model = new FieldModelSimpleResponse(Buffer, 4);
        }

        public SimpleResponseModel(com.dordevik.FBE.Final.Buffer buffer) : base(buffer)
        {
            model = new FieldModelSimpleResponse(Buffer, 4);
        }

        public long FBESize { get { return model.FBESize + model.FBEExtra; } }

        public long FBEType { get { return FBETypeConst; } }

        /// <summary>
        /// Fails when the stored full size is smaller than the pointer slot, then defers to the
        /// struct-level check with type verification on.
        /// </summary>
        public bool Verify()
        {
            if ((Buffer.Offset + model.FBEOffset - 4) > Buffer.Size)
                return false;

            uint fbeFullSize = ReadUInt32(model.FBEOffset - 4);
            if (fbeFullSize < model.FBESize)
                return false;

            return model.Verify();
        }

        /// <summary>
        /// Only the prefix and the pointer slot are allocated here; SetBegin appends the struct
        /// body later.
        /// </summary>
        public long CreateBegin()
        {
            long fbeBegin = Buffer.Allocate(4 + model.FBESize);
            return fbeBegin;
        }

        /// <summary>
        /// The full size is the distance from fbeBegin to the current buffer end, so it includes
        /// the struct body appended by model.Set; it is written to offset 0.
        /// </summary>
        public long CreateEnd(long fbeBegin)
        {
            long fbeEnd = Buffer.Size;
            uint fbeFullSize = (uint)(fbeEnd - fbeBegin);

            Write(model.FBEOffset - 4, fbeFullSize);

            return fbeFullSize;
        }

        public long Serialize(SimpleResponse value)
        {
            long fbeBegin = CreateBegin();
            model.Set(value);
            long fbeResult = CreateEnd(fbeBegin);
            return fbeResult;
        }

        /// <summary>
        /// Returns 0 with the default value when the prefix is unreadable or smaller than the
        /// pointer slot; otherwise it returns the stored full size after reading the value.
        /// </summary>
        public long Deserialize(out SimpleResponse value)
        {
            if ((Buffer.Offset + model.FBEOffset - 4) > Buffer.Size)
            {
                value = SimpleResponse.Default;
                return 0;
            }

            uint fbeFullSize = ReadUInt32(model.FBEOffset - 4);
            Debug.Assert((fbeFullSize >= model.FBESize), "Model is broken!");
            if (fbeFullSize < model.FBESize)
            {
                value = SimpleResponse.Default;
                return 0;
            }

            model.Get(out value);
            return fbeFullSize;
        }

        /// <summary>
        /// Advances the model by prev bytes, for example the size returned by Deserialize, to reach
        /// a following message.
        /// </summary>
        public void Next(long prev)
        {
            model.FBEShift(prev);
        }
    }

    /// <summary>
    /// Packed layout with no pointers or header: each field's offset is set just before use from
    /// the sizes of the fields before it.
    /// </summary>
    public class FinalModelSimpleResponse : com.dordevik.FBE.Final.FinalModelValueType<SimpleResponse>
    {
        public readonly com.dordevik.FBE.Final.FinalModelValueType<System.Guid> id;
        public readonly com.dordevik.FBE.Final.FinalModelValueType<uint> Length;
        public readonly com.dordevik.FBE.Final.FinalModelValueType<uint> Hash;

        public const long FBETypeConst = 2;

        public FinalModelSimpleResponse(com.dordevik.FBE.Final.Buffer buffer, long offset) : base(buffer, offset)
        {
            id = com.dordevik.FBE.Final.FinalModelValueType<System.Guid>.CreateFinalModel(com.dordevik.FBE.Final.BaseTypes.UUID, buffer, 0);
            Length = com.dordevik.FBE.Final.FinalModelValueType<uint>.CreateFinalModel(com.dordevik.FBE.Final.BaseTypes.UINT32, buffer, 0);
            Hash = com.dordevik.FBE.Final.FinalModelValueType<uint>.CreateFinalModel(com.dordevik.FBE.Final.BaseTypes.UINT32, buffer, 0);
        }

        /// <summary>
        /// Sum of what each field asks to reserve for this value; SimpleResponseFinalModel adds its
        /// 8-byte header on top.
        /// </summary>
        public override long FBEAllocationSize(SimpleResponse fbeValue)
        {
            long fbeResult = id.FBEAllocationSize(fbeValue.id) + Length.FBEAllocationSize(fbeValue.Length) + Hash.FBEAllocationSize(fbeValue.Hash);
            return fbeResult;
        }

        public long FBEType { get { return FBETypeConst; } }

        public override com.dordevik.FBE.Final.FinalModelValueType<SimpleResponse> Clone()
        { return new FinalModelSimpleResponse(_buffer, _offset); }

        public override long Verify()
        {
            _buffer.Shift(FBEOffset);
            long result = VerifyFields();
            _buffer.Unshift(FBEOffset);
            return result;
        }

        /// <summary>
        /// Returns the packed size of all three fields, or long.MaxValue as soon as one fails; each
        /// field's offset is the running total of the fields before it.
        /// </summary>
        public long VerifyFields()
        {
            long fbeCurrentSize = 0;
            id.FBEOffset = fbeCurrentSize;
            long fbeIdSize = id.Verify();
            if (fbeIdSize == long.MaxValue) return long.MaxValue;
            fbeCurrentSize += fbeIdSize;
            Length.FBEOffset = fbeCurrentSize;
            long fbeLengthSize = Length.Verify();
            if (fbeLengthSize == long.MaxValue) return long.MaxValue;
            fbeCurrentSize += fbeLengthSize;
            Hash.FBEOffset = fbeCurrentSize;
            long fbeHashSize = Hash.Verify();
            if (fbeHashSize == long.MaxValue) return long.MaxValue;
            fbeCurrentSize += fbeHashSize;
            return fbeCurrentSize;
        }

        public override long Get(out SimpleResponse fbeValue)
        {
            _buffer.Shift(FBEOffset);
            long result = GetFields(out fbeValue);
            _buffer.Unshift(FBEOffset);
            return result;
        }

        /// <summary>
        /// Example: if id consumed 16 bytes and Length 4, Length is read at 16, Hash at 20, and 24
        /// plus Hash's size is returned.
        /// </summary>
        public long GetFields(out SimpleResponse fbeValue)
        {
            long fbeCurrentOffset = 0;
            long fbeCurrentSize = 0;
            fbeValue = SimpleResponse.Default;
            id.FBEOffset = fbeCurrentOffset;
            long fbeIdSize = id.Get(out fbeValue.id);
            fbeCurrentOffset += fbeIdSize;
            fbeCurrentSize += fbeIdSize;
            Length.FBEOffset = fbeCurrentOffset;
            long fbeLengthSize = Length.Get(out fbeValue.Length);
            fbeCurrentOffset += fbeLengthSize;
            fbeCurrentSize += fbeLengthSize;
            Hash.FBEOffset = fbeCurrentOffset;
            long fbeHashSize = Hash.Get(out fbeValue.Hash);
            fbeCurrentOffset += fbeHashSize;
            fbeCurrentSize += fbeHashSize;
            return fbeCurrentSize;
        }

        public override long Set(SimpleResponse fbeValue)
        {
            _buffer.Shift(FBEOffset);
            long result = SetFields(fbeValue);
            _buffer.Unshift(FBEOffset);
            return result;
        }

        /// <summary>
        /// Returns the bytes actually written, which SimpleResponseFinalModel.Serialize uses for
        /// both the buffer resize and the header size.
        /// </summary>
        public long SetFields(SimpleResponse fbeValue)
        {
            long fbeCurrentOffset = 0;
            long fbeCurrentSize = 0;
            id.FBEOffset = fbeCurrentOffset;
            long fbeIdSize = id.Set(fbeValue.id);
            fbeCurrentOffset += fbeIdSize;
            fbeCurrentSize += fbeIdSize;
            Length.FBEOffset = fbeCurrentOffset;
            long fbeLengthSize = Length.Set(fbeValue.Length);
            fbeCurrentOffset += fbeLengthSize;
            fbeCurrentSize += fbeLengthSize;
            Hash.FBEOffset = fbeCurrentOffset;
            long fbeHashSize = Hash.Set(fbeValue.Hash);
            fbeCurrentOffset += fbeHashSize;
            fbeCurrentSize += fbeHashSize;
            return fbeCurrentSize;
        }
    }

    public class SimpleResponseFinalModel : com.dordevik.FBE.Final.Model
    {
        readonly FinalModelSimpleResponse _model;

        public const long FBETypeConst = 2;

        public SimpleResponseFinalModel() : base()
        {
            // Fields start at 8; the message size is at offset 0 and the type at 4, so the header
            // is addressed as FBEOffset - 8 and FBEOffset - 4.
            _model = new FinalModelSimpleResponse(Buffer, 8);
        }

        public SimpleResponseFinalModel(com.dordevik.FBE.Final.Buffer buffer) : base(buffer)
        {
            _model = new FinalModelSimpleResponse(Buffer, 8);
        }

        public long FBEType { get { return FBETypeConst; } }

        /// <summary>
        /// Succeeds only for a positive stored size, type 2, and an exact match between the stored
        /// size and 8 plus the verified field bytes.
        /// </summary>
        public bool Verify()
        {
            if ((Buffer.Offset + _model.FBEOffset) > Buffer.Size)
                return false;

            long fbeMessageSize = ReadUInt32(_model.FBEOffset - 8);
            long fbeMessageType = ReadUInt32(_model.FBEOffset - 4);
            if ((fbeMessageSize <= 0) || (fbeMessageType != FBEType))
                return false;

            long fbeModelSize = _model.Verify();
            return ((8 + fbeModelSize) == fbeMessageSize);
        }

        /// <summary>
        /// Reserves 8 plus the estimate, writes the fields, trims the buffer to the bytes actually
        /// written and only then writes the header, since the real size comes from Set. Returns 0
        /// when the reservation does not fit in the buffer.
        /// </summary>
        public long Serialize(SimpleResponse value)
        {
            long fbeBegin = Buffer.Size;
            uint fbeType = (uint)FBEType;
            uint fbeMessageSize = (uint)(8 + _model.FBEAllocationSize(value));
            uint fbeOffset = (uint)(Buffer.Allocate(fbeMessageSize) - Buffer.Offset);
            Debug.Assert((Buffer.Offset + fbeOffset + fbeMessageSize <= Buffer.Size), "Model is broken!");
            if ((Buffer.Offset + fbeOffset + fbeMessageSize) > Buffer.Size)
                return 0;
            fbeMessageSize = (uint)(8 + _model.Set(value));
            Buffer.Resize(fbeBegin + fbeMessageSize);
            Write(_model.FBEOffset - 8, fbeMessageSize);
            Write(_model.FBEOffset - 4, fbeType);
            return fbeMessageSize;
        }

        /// <summary>
        /// Returns 0 when the header position is outside the buffer, and 8 with the default value
        /// for a bad size or type. Otherwise it returns 8 plus the bytes the fields consumed.
        /// </summary>
        public long Deserialize(out SimpleResponse value)
        {
            Debug.Assert((Buffer.Offset + _model.FBEOffset <= Buffer.Size), "Model is broken!");
            if ((Buffer.Offset + _model.FBEOffset) > Buffer.Size)
            {
                value = SimpleResponse.Default;
                return 0;
            }

            long fbeMessageSize = ReadUInt32(_model.FBEOffset - 8);
            long fbeMessageType = ReadUInt32(_model.FBEOffset - 4);
            Debug.Assert((fbeMessageSize > 0) && (fbeMessageType == FBEType), "Model is broken!");
            if (fbeMessageSize <= 0 || (fbeMessageType != FBEType))
            {
                value = SimpleResponse.Default;
                return 8;
            }
            else
            {
                long fbeModelSize = _model.Get(out value);
                return 8 + fbeModelSize;
            }
        }

        /// <summary>
        /// Moves the model's offset by prev so the next message in the buffer can be read.
        /// </summary>
        public void Next(long prev)
        {
            _model.FBEShift(prev);
        }
    }
}
