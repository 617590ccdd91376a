/*
 * Reads, writes and checks the reject message (type 3, a Guid id and an Error string) in two
 * layouts over a shared buffer. In the field layout the message holds a 4-byte pointer to a
 * struct. That struct has an 8-byte size and type header and then fixed-size field slots, and
 * SimpleRejectModel puts a 4-byte full size in front of it. In the final layout the fields are
 * packed back to back after an 8-byte size and type header, and SimpleRejectFinalModel wraps that
 * layout. Struct-level methods shift the buffer to the struct start before touching fields and
 * unshift afterwards, so field offsets stay relative to that start.
 */
using System.Diagnostics;
using com.dordevik.FBE.Final;
using Buffer = com.dordevik.FBE.Final.Buffer;

namespace com.dordevik.simple.Final.FBE
{
    public class FieldModelSimpleReject : com.dordevik.FBE.Final.FieldModelValueType<SimpleReject>
    {
        public readonly FieldModelValueType<System.Guid> id;
        public readonly FieldModelReferenceType<string> Error;

        public const long FBETypeConst = 3;

        public FieldModelSimpleReject(Buffer buffer, long offset) : base(buffer, offset)
        {
            // The id slot starts at 8, right after the struct's 4-byte size and 4-byte type, and
            // Error follows directly after id's slot; these offsets hold only while the buffer is
            // shifted to the struct start.
            id = FieldModelValueType<System.Guid>.CreateFieldModel(BaseTypes.UUID, buffer, 8);
            Error = FieldModelReferenceType<string>.CreateFieldModel(BaseTypes.STRING, buffer, id.FBEOffset + id.FBESize);
        }

        /// <summary>
        /// Only the 4-byte pointer to the struct lives at this model's offset; the struct itself is
        /// counted by FBEBody and FBEExtra.
        /// </summary>
        public override long FBESize { get => 4; }
        /// <summary>
        /// Header plus both field slots; for example, if id.FBESize were 16 and Error.FBESize 4,
        /// the body would be 8 + 16 + 4 = 28 bytes.
        /// </summary>
        public long FBEBody { get { long size = 8; size += id.FBESize; size += Error.FBESize; return size; } }
        public override long FBEExtra
        {
            get
            {
                // Returns 0 when the pointer slot lies past the buffer end or the pointer is 0,
                // which means no struct body has been written.
                if (_buffer.Offset + FBEOffset + FBESize > _buffer.Size)
                    return 0;

                var fbeStructOffset = (long)ReadUInt32(FBEOffset);
                if ((fbeStructOffset == 0) || ((_buffer.Offset + fbeStructOffset + 4) > _buffer.Size))
                    return 0;

                // Field extras are measured with the buffer shifted to the struct start because
                // the field models use struct-relative offsets; the unshift restores the caller's
                // view.
                _buffer.Shift(fbeStructOffset);
                var fbeResult = FBEBody;
                fbeResult += id.FBEExtra;
                fbeResult += Error.FBEExtra;
                _buffer.Unshift(fbeStructOffset);
                return fbeResult;
            }
        }
        public long FBEType { get => FBETypeConst; }

        public override com.dordevik.FBE.Final.FieldModelValueType<SimpleReject> Clone()
        {
            return new FieldModelSimpleReject(_buffer, _offset);
        }

        /// <summary>
        /// Verify() always checks that the stored type equals 3; Verify(false) skips only that
        /// check.
        /// </summary>
        public override bool Verify()
        {
            return Verify(true);
        }

        public bool Verify(bool fbeVerifyType)
        {
            // A pointer slot that does not fit in the buffer is reported as valid. A zero pointer,
            // a struct header past the end, or a stored size under 8 is rejected.
            if ((_buffer.Offset + FBEOffset + FBESize) > _buffer.Size)
                return true;

            var fbeStructOffset = (long)ReadUInt32(FBEOffset);
            if ((fbeStructOffset == 0) || ((_buffer.Offset + fbeStructOffset + 4 + 4) > _buffer.Size))
                return false;

            var fbeStructSize = ReadUInt32(fbeStructOffset);
            if (fbeStructSize < 8)
                return false;

            var fbeStructType = ReadUInt32(fbeStructOffset + 4);
            if (fbeVerifyType && ((long)fbeStructType != FBEType))
                return false;

            _buffer.Shift(fbeStructOffset);
            var fbeResult = VerifyFields(fbeStructSize);
            _buffer.Unshift(fbeStructOffset);
            return fbeResult;
        }

        /// <summary>
        /// Walks the slots in order; once a slot would end past the stored struct size, the
        /// remaining slots are accepted without checks, so a struct shorter than FBEBody still
        /// verifies. Example: with a stored size of 8, no field is checked and the result is true.
        /// </summary>
        public bool VerifyFields(long fbeStructSize)
        {
            long fbeCurrentOffset = 8;

            {
                if ((fbeCurrentOffset + id.FBESize) > fbeStructSize)
                    return true;
                if (!id.Verify())
                    return false;
                fbeCurrentOffset += id.FBESize;
            }
            {
                if ((fbeCurrentOffset + Error.FBESize) > fbeStructSize)
                    return true;
                if (!Error.Verify())
                    return false;
                fbeCurrentOffset += Error.FBESize;
            }
            return true;
        }

        /// <summary>
        /// Leaves the buffer shifted to the struct start and returns the struct offset, which
        /// GetEnd must receive to undo the shift; 0 means nothing was shifted. The Debug.Assert
        /// calls fire only in debug builds, before the same checks return 0.
        /// </summary>
        public long GetBegin()
        {
            if ((_buffer.Offset + FBEOffset + FBESize) > _buffer.Size)
                return 0;

            var fbeStructOffset = (long)ReadUInt32(FBEOffset);
            Debug.Assert(((fbeStructOffset > 0) && ((_buffer.Offset + fbeStructOffset + 4 + 4) <= _buffer.Size)), "Model is broken!");
            if ((fbeStructOffset == 0) || ((_buffer.Offset + fbeStructOffset + 4 + 4) > _buffer.Size))
                return 0;

            var fbeStructSize = ReadUInt32(fbeStructOffset);
            Debug.Assert((fbeStructSize >= 8), "Model is broken!");
            if (fbeStructSize < 8)
                return 0;

            _buffer.Shift(fbeStructOffset);
            return fbeStructOffset;
        }

        public void GetEnd(long fbeBegin)
        {
            _buffer.Unshift(fbeBegin);
        }

        public override void Get(out SimpleReject fbeValue)
        {
            Get(out fbeValue, SimpleReject.Default);
        }

        public override void Get(out SimpleReject fbeValue, SimpleReject defaults)
        {
            // When the struct cannot be located the caller's defaults are returned and GetEnd is
            // not called, since GetBegin did not shift.
            var fbeBegin = GetBegin();
            if (fbeBegin == 0)
            {
                fbeValue = defaults;
                return;
            }

            // Offset 0 is the struct's own size field now that the buffer is shifted.
            var fbeStructSize = ReadUInt32(0);
            GetFields(out fbeValue, fbeStructSize);
            GetEnd(fbeBegin);
        }

        public void GetFields(out SimpleReject fbeValue, long fbeStructSize)
        {
            // Slots outside the stored struct size get fallback values: a new value from
            // UuidGenerator.Sequential for id and an empty string for Error. The offset still
            // advances by each slot size, so later slots line up with FBEBody.
            long fbeCurrentOffset = 8;
            fbeValue = SimpleReject.Default;

            {
                if ((fbeCurrentOffset + id.FBESize) <= fbeStructSize)
                    id.Get(out fbeValue.id, UuidGenerator.Sequential());
                else
                    fbeValue.id = UuidGenerator.Sequential();
                fbeCurrentOffset += id.FBESize;
            }

            {
                if ((fbeCurrentOffset + Error.FBESize) <= fbeStructSize)
                    Error.Get(out fbeValue.Error);
                else
                    fbeValue.Error = "";
                fbeCurrentOffset += Error.FBESize;
            }
        }

        /// <summary>
        /// Allocates FBEBody bytes, writes their offset into this model's pointer slot and fills
        /// the size and type header. It then shifts the buffer there so SetFields writes at
        /// struct-relative offsets, and SetEnd must follow with the returned value.
        /// </summary>
        public long SetBegin()
        {
            Debug.Assert(((_buffer.Offset + FBEOffset + FBESize) <= _buffer.Size), "Model is broken!");
            if ((_buffer.Offset + FBEOffset + FBESize) > _buffer.Size)
                return 0;

            var fbeStructSize = (uint)FBEBody;
            var fbeStructOffset = (uint)(_buffer.Allocate(fbeStructSize) - _buffer.Offset);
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

        public override void Set(SimpleReject fbeValue)
        {
            // A zero from SetBegin means nothing was allocated or shifted, so Set returns without
            // writing fields or unshifting.
            var fbeBegin = SetBegin();
            if (fbeBegin == 0)
                return;

            SetFields(fbeValue);
            SetEnd(fbeBegin);
        }

        public void SetFields(SimpleReject fbeValue)
        {
            id.Set(fbeValue.id);
            Error.Set(fbeValue.Error);
        }
    }

    public class SimpleRejectModel : Model
    {
        public readonly FieldModelSimpleReject model;

        public const long FBETypeConst = 3;

        public SimpleRejectModel() : base()
        {
            // The pointer slot sits at 4 because offset 0 holds the 4-byte full message size
            // written by CreateEnd.
            model = new FieldModelSimpleReject(Buffer, 4);
        }

        public SimpleRejectModel(Buffer buffer) : base(buffer)
        {
            model = new FieldModelSimpleReject(Buffer, 4);
        }

        /// <summary>
        /// Pointer slot plus the struct body and any extra bytes its fields occupy, as read from
        /// the buffer.
        /// </summary>
        public long FBESize { get => model.FBESize + model.FBEExtra; }
        public long FBEType { get => FBETypeConst; }

        /// <summary>
        /// Rejects a buffer whose stored full size is smaller than the 4-byte pointer slot, then
        /// verifies the struct itself with the type check on.
        /// </summary>
        public bool Verify()
        {
            if ((Buffer.Offset + model.FBEOffset - 4) > Buffer.Size)
                return false;

            var fbeFullSize = ReadUInt32(model.FBEOffset - 4);
            if (fbeFullSize < model.FBESize)
                return false;

            return model.Verify();
        }

        public long CreateBegin()
        {
            // Reserves the size prefix and the pointer slot only; the struct body is allocated
            // later by model.Set.
            var fullModelSize = 4 + model.FBESize;
            return Buffer.Allocate(fullModelSize);
        }

        public long CreateEnd(long fbeBegin)
        {
            // Everything appended since fbeBegin, including the struct body from model.Set, counts
            // toward the full size written at offset 0.
            var fbeEnd = Buffer.Size;
            var fbeFullSize = (uint)(fbeEnd - fbeBegin);
            Write(model.FBEOffset - 4, fbeFullSize);

            return fbeFullSize;
        }

        /// <summary>
        /// CreateBegin, model.Set and CreateEnd must run in this order, because the full size is
        /// known only once the struct body has been allocated.
        /// </summary>
        public long Serialize(SimpleReject value)
        {
            var fbeBegin = CreateBegin();

            model.Set(value);

            return CreateEnd(fbeBegin);
        }

        public long Deserialize(out SimpleReject value)
        {
            // Returns 0 and the default value when the buffer is too short or the stored full size
            // is smaller than the pointer slot; otherwise it returns the stored full size.
            if ((Buffer.Offset + model.FBEOffset - 4) > Buffer.Size)
            {
                value = SimpleReject.Default;
                return 0;
            }

            var fbeFullSize = ReadUInt32(model.FBEOffset - 4);
            Debug.Assert(((long)fbeFullSize >= model.FBESize), "Model is broken!");
            if ((long)fbeFullSize < model.FBESize)
            {
                value = SimpleReject.Default;
                return 0;
            }

            model.Get(out value);
            return fbeFullSize;
        }

        /// <summary>
        /// Moves the model's offset forward by prev, such as a size returned from an earlier
        /// Deserialize.
        /// </summary>
        public void Next(long prev)
        {
            model.FBEShift(prev);
        }
    }

    /// <summary>
    /// Packed layout with no pointers: fields are written back to back, so each field's offset is
    /// set just before use from the sizes of the fields before it.
    /// </summary>
    public class FinalModelSimpleReject : com.dordevik.FBE.Final.FinalModelValueType<SimpleReject>
    {
        public readonly FinalModelValueType<System.Guid> id;
        public readonly FinalModelReferenceType<string> Error;

        public const long FBETypeConst = 3;

        public FinalModelSimpleReject(Buffer buffer, long offset) : base(buffer, offset)
        {
            // Both field offsets start at 0 and are reassigned on every Verify, Get and Set call.
            id = FinalModelValueType<System.Guid>.CreateFinalModel(BaseTypes.UUID, buffer, 0);
            Error = FinalModelReferenceType<string>.CreateFinalModel(BaseTypes.STRING, buffer, 0);
        }

        /// <summary>
        /// Sums the sizes the two fields ask to reserve for this value;
        /// SimpleRejectFinalModel.Serialize uses this sum to allocate space before writing.
        /// </summary>
        public override long FBEAllocationSize(SimpleReject fbeValue)
        {
            return 0 + id.FBEAllocationSize(fbeValue.id) + Error.FBEAllocationSize(fbeValue.Error);
        }

        public long FBEType { get => FBETypeConst; }

        public override com.dordevik.FBE.Final.FinalModelValueType<SimpleReject> Clone()
        {
            return new FinalModelSimpleReject(_buffer, _offset);
        }

        public override long Verify()
        {
            _buffer.Shift(FBEOffset);
            var fbeResult = VerifyFields();
            _buffer.Unshift(FBEOffset);
            return fbeResult;
        }

        /// <summary>
        /// Returns the total packed size of the fields, or long.MaxValue as soon as any field
        /// fails, so callers can compare the result with a stored size.
        /// </summary>
        public long VerifyFields()
        {
            long fbeCurrentSize = 0;

            {
                id.FBEOffset = fbeCurrentSize;
                var size = id.Verify();
                if (size == long.MaxValue)
                    return long.MaxValue;
                fbeCurrentSize += size;
            }
            {
                Error.FBEOffset = fbeCurrentSize;
                var size = Error.Verify();
                if (size == long.MaxValue)
                    return long.MaxValue;
                fbeCurrentSize += size;
            }
            return fbeCurrentSize;
        }

        public override long Get(out SimpleReject fbeValue)
        {
            _buffer.Shift(FBEOffset);
            var fbeResult = GetFields(out fbeValue);
            _buffer.Unshift(FBEOffset);
            return fbeResult;
        }

        /// <summary>
        /// Each field's read size moves the next field's offset, so Error starts right after
        /// however many bytes id consumed.
        /// </summary>
        public long GetFields(out SimpleReject fbeValue)
        {
            long fbeCurrentOffset = 0;
            long fbeCurrentSize = 0;
            fbeValue = SimpleReject.Default;

            {
                id.FBEOffset = fbeCurrentOffset;
                var size = id.Get(out fbeValue.id);
                fbeCurrentOffset += size;
                fbeCurrentSize += size;
            }
            {
                Error.FBEOffset = fbeCurrentOffset;
                var size = Error.Get(out fbeValue.Error);
                fbeCurrentOffset += size;
                fbeCurrentSize += size;
            }
            return fbeCurrentSize;
        }

        public override long Set(SimpleReject fbeValue)
        {
            _buffer.Shift(FBEOffset);
            var fbeResult = SetFields(fbeValue);
            _buffer.Unshift(FBEOffset);
            return fbeResult;
        }

        /// <summary>
        /// Returns the bytes actually written, which Serialize uses to trim the buffer and fill the
        /// header.
        /// </summary>
        public long SetFields(SimpleReject fbeValue)
        {
            long fbeCurrentOffset = 0;
            long fbeCurrentSize = 0;

            {
                id.FBEOffset = fbeCurrentOffset;
                var size = id.Set(fbeValue.id);
                fbeCurrentOffset += size;
                fbeCurrentSize += size;
            }
            {
                Error.FBEOffset = fbeCurrentOffset;
                var size = Error.Set(fbeValue.Error);
                fbeCurrentOffset += size;
                fbeCurrentSize += size;
            }
            return fbeCurrentSize;
        }
    }

    public class SimpleRejectFinalModel : Model
    {
        readonly FinalModelSimpleReject _model;

        public const long FBETypeConst = 3;

        /// <summary>
        /// The packed fields start at 8, after the 4-byte full size and 4-byte type that Serialize
        /// writes.
        /// </summary>
        public SimpleRejectFinalModel() : base() { _model = new FinalModelSimpleReject(Buffer, 8); }
        public SimpleRejectFinalModel(Buffer buffer) : base(buffer) { _model = new FinalModelSimpleReject(Buffer, 8); }

        public long FBEType { get => FBETypeConst; }

        /// <summary>
        /// Passes only when the stored size is positive, the stored type is 3, and 8 plus the
        /// verified field size equals the stored size exactly.
        /// </summary>
        public bool Verify()
        {
            if ((Buffer.Offset + _model.FBEOffset) > Buffer.Size)
                return false;

            long fbeFullSize = ReadUInt32(_model.FBEOffset - 8);
            long fbeType = ReadUInt32(_model.FBEOffset - 8 + 4);
            if ((fbeFullSize <= 0) || (fbeType != FBEType))
                return false;

            return ((8 + _model.Verify()) == fbeFullSize);
        }

        /// <summary>
        /// Reserves 8 plus the allocation estimate and writes the fields. It then resizes the
        /// buffer to fbeBegin plus the real size and writes the header last, since the real size is
        /// known only after Set. Example: with an estimate of 40 and 36 bytes written, 48 is
        /// reserved, the buffer ends at fbeBegin + 44, and 44 is the size written.
        /// </summary>
        public long Serialize(SimpleReject value)
        {
            long fbeBegin = Buffer.Size;
            uint fbeType = (uint)FBEType;
            uint fbeFullSize = (uint)(8 + _model.FBEAllocationSize(value));
            uint fbeStructOffset = (uint)(Buffer.Allocate(fbeFullSize) - Buffer.Offset);
            Debug.Assert(((Buffer.Offset + fbeStructOffset + fbeFullSize) <= Buffer.Size), "Model is broken!");
            if ((Buffer.Offset + fbeStructOffset + fbeFullSize) > Buffer.Size)
                return 0;

            fbeFullSize = (uint)(8 + _model.Set(value));
            Buffer.Resize(fbeBegin + fbeFullSize);
            Write(_model.FBEOffset - 8, fbeFullSize);
            Write(_model.FBEOffset - 8 + 4, fbeType);

            return fbeFullSize;
        }

        /// <summary>
        /// Returns 0 when the header position is past the buffer end, and 8 with the default value
        /// when the size or type is wrong. Otherwise it returns 8 plus the bytes the fields
        /// consumed.
        /// </summary>
        public long Deserialize(out SimpleReject value)
        {
            Debug.Assert(((Buffer.Offset + _model.FBEOffset) <= Buffer.Size), "Model is broken!");
            if ((Buffer.Offset + _model.FBEOffset) > Buffer.Size)
            {
                value = SimpleReject.Default;
                return 0;
            }

            long fbeFullSize = ReadUInt32(_model.FBEOffset - 8);
            long fbeType = ReadUInt32(_model.FBEOffset - 8 + 4);
            Debug.Assert(((fbeFullSize > 0) && (fbeType == FBEType)), "Model is broken!");
            if ((fbeFullSize <= 0) || (fbeType != FBEType))
            {
                value = SimpleReject.Default;
                return 8;
            }

            return 8 + _model.Get(out value);
        }

        public void Next(long prev) { _model.FBEShift(prev); }
    }
}
