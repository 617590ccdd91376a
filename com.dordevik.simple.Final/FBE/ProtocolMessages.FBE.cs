/*
 * Encodes and decodes SimpleNotify and DisconnectRequest in two layouts, and NewMdNotify in the
 * pointer-based one, reading and writing a shared Buffer. In the pointer-based layout each struct
 * puts a 4-byte slot in its parent that holds the offset of a separately allocated body; the body
 * starts with a 4-byte size word and a 4-byte type id, and its fields sit at fixed offsets after
 * that. The final layout writes fields back to back, with no pointers and no per-struct header.
 * Every struct access shifts the buffer's base offset to the struct and unshifts it afterwards, so
 * field offsets stay relative, and each Begin call must be paired with its End call using the same
 * value. The Model subclasses add the outer framing: a 4-byte size prefix for the pointer layout,
 * and an 8-byte size-and-type header for the final layout.
 */
using System;
using System.Diagnostics;
using com.dordevik.FBE.Final;
using Buffer = com.dordevik.FBE.Final.Buffer;

namespace com.dordevik.simple.Final.FBE
{

    // Fast Binary Encoding SimpleNotify field model
    public class FieldModelSimpleNotify : FieldModelValueType<SimpleNotify>
    {
        /// <summary>
        /// String field model. Its offset is relative to whatever base the buffer is shifted to,
        /// which is always the body while fields are read or written.
        /// </summary>
        public readonly FieldModelReferenceType<string> Notification;

        /// <summary>
        /// Type id that SetBegin writes into the body header and that Verify compares when
        /// fbeVerifyType is true. SimpleNotifyModel and SimpleNotifyFinalModel declare the same
        /// value 4.
        /// </summary>
        public const long FBETypeConst = 4;

        public FieldModelSimpleNotify(Buffer buffer, long offset) : base(buffer, offset)
        {
            // 4 + 4 skips the body's size word and type word, so the string's slot sits at body
            // offset 8.
            Notification = FieldModelReferenceType<string>.CreateFieldModel(BaseTypes.STRING, buffer, 4 + 4);
        }

        public override long FBESize { get => 4; }
        /// <summary>
        /// Fixed part of the body: the 8-byte header plus each field's slot size. SetBegin
        /// allocates exactly this many bytes. Anything a field stores beyond its slot is left out
        /// here and reported through FBEExtra instead.
        /// </summary>
        public long FBEBody { get {
            long size = 4 + 4;
            size += Notification.FBESize;
            return size;
        } }
        /// <summary>
        /// Bytes this struct uses outside its slot: the body plus what the fields report beyond it.
        /// Returns 0 when the slot lies past the buffer end or holds a zero pointer. The shift lets
        /// Notification.FBEExtra read its own slot relative to the body.
        /// </summary>
        public override long FBEExtra {
            get {
                if ((_buffer.Offset + FBEOffset + FBESize) > _buffer.Size)
                    return 0;

                uint fbeStructOffset = ReadUInt32(FBEOffset);
                if ((fbeStructOffset == 0) || ((_buffer.Offset + fbeStructOffset + 4) > _buffer.Size))
                    return 0;

                _buffer.Shift(fbeStructOffset);
                long fbeStructSize = FBEBody + Notification.FBEExtra;
                _buffer.Unshift(fbeStructOffset);
                return fbeStructSize;
            }
        }

        public long FBEType { get => FBETypeConst; }

        /// <summary>
        /// The copy is built over the same buffer and offset, so reads and writes through either
        /// one touch the same bytes.
        /// </summary>
        public override FieldModelValueType<SimpleNotify> Clone()
        {
            return new FieldModelSimpleNotify(_buffer, _offset);
        }

        public override bool Verify() { return Verify(true); }
        /// <summary>
        /// Returns true when the slot itself lies beyond the buffer end, which treats the struct as
        /// not present. Returns false for a zero pointer, a body too short for its 8-byte header, a
        /// recorded size below 8, or a type id other than 4 when fbeVerifyType is true. Field
        /// checks run with the base shifted to the body, and the shift is undone before returning.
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
        /// fbeStructSize is the size recorded in the body header. A field that would end past it
        /// counts as not written, so a body with fewer fields still passes. For example, a recorded
        /// size of 8 means header only, and the check returns true before Notification is examined.
        /// </summary>
        public bool VerifyFields(long fbeStructSize)
        {
            long fbeCurrentSize = 4 + 4;

            if ((fbeCurrentSize + Notification.FBESize) > fbeStructSize)
                return true;
            if (!Notification.Verify())
                return false;
            fbeCurrentSize += Notification.FBESize;

            return true;
        }

        /// <summary>
        /// Follows the slot to the body, leaves the buffer shifted there, and returns the body
        /// offset for GetEnd. Returns 0 without shifting when the slot is out of range, the pointer
        /// is zero or too close to the end, or the size word is under 8. The asserts report these
        /// cases only in debug builds.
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
            // Undoes the Shift made by GetBegin; the argument must be the value GetBegin returned.
            _buffer.Unshift(fbeBegin);
        }

        public override void Get(out SimpleNotify fbeValue) { Get(out fbeValue, SimpleNotify.Default); }
        /// <summary>
        /// A zero from GetBegin yields the caller's defaults and skips GetEnd, since no shift
        /// happened. Otherwise offset 0 now addresses the body, so ReadUInt32(0) is the size word
        /// that GetFields uses to decide which fields exist.
        /// </summary>
        public override void Get(out SimpleNotify fbeValue, SimpleNotify defaults)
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
        /// Starts from SimpleNotify.Default and overwrites each field that fits inside
        /// fbeStructSize. A Notification that does not fit becomes the empty string; with a
        /// recorded size of 8, for instance, only the header exists, so Notification is "".
        /// </summary>
        public void GetFields(out SimpleNotify fbeValue, long fbeStructSize)
        {
            long fbeCurrentSize = 4 + 4;
            fbeValue = SimpleNotify.Default;

            if ((fbeCurrentSize + Notification.FBESize) <= fbeStructSize)
                Notification.Get(out fbeValue.Notification);
            else
                fbeValue.Notification = "";
            fbeCurrentSize += Notification.FBESize;

        }

        /// <summary>
        /// Allocates a new body at the end of the buffer and points the slot at FBEOffset to it.
        /// On success the buffer is left shifted to the body, and the returned offset must go to
        /// SetEnd.
        /// </summary>
        public long SetBegin()
        {
            // The parent slot must already lie inside the buffer. At top level,
            // SimpleNotifyModel.CreateBegin reserves it before Set runs.
            Debug.Assert(((_buffer.Offset + FBEOffset + FBESize) <= _buffer.Size), "Model is broken!");
            if ((_buffer.Offset + FBEOffset + FBESize) > _buffer.Size)
                return 0;

            uint fbeStructSize = (uint)(this.FBEBody);
            // Allocate returns an absolute position. Subtracting the current base turns it into
            // the relative pointer stored in the slot. The uint casts require the body size and
            // offset to fit in 32 bits.
            uint fbeStructOffset = (uint)(_buffer.Allocate(fbeStructSize) - _buffer.Offset);
            Debug.Assert(((fbeStructOffset > 0) && ((_buffer.Offset + fbeStructOffset + fbeStructSize) <= _buffer.Size)), "Model is broken!");
            if ((fbeStructOffset == 0) || ((_buffer.Offset + fbeStructOffset + fbeStructSize) > _buffer.Size))
                return 0;

            // The slot and the header are written before the shift because these offsets are
            // relative to the parent's base, not the body's.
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
        /// If SetBegin returns 0, nothing is written and no shift needs undoing. Otherwise the
        /// fields are written relative to the body and the shift is then reversed.
        /// </summary>
        public override void Set(SimpleNotify fbeValue)
        {
            long fbeBegin = SetBegin();
            if (fbeBegin == 0)
                return;

            SetFields(fbeValue);

            SetEnd(fbeBegin);
        }

        public void SetFields(SimpleNotify fbeValue)
        {
            // Runs with the base shifted to the body, so Notification writes at body offset 8.
            Notification.Set(fbeValue.Notification);
        }
    }

    // Fast Binary Encoding SimpleNotify model
    public class SimpleNotifyModel : Model
    {
        /// <summary>
        /// Pointer-layout struct whose slot sits at offset 4, after the 4-byte size prefix that
        /// CreateEnd writes at offset 0.
        /// </summary>
        public readonly FieldModelSimpleNotify model;

        public const long FBETypeConst = 4;

        public SimpleNotifyModel() : base() { model = new FieldModelSimpleNotify(base.Buffer, 4); }
        public SimpleNotifyModel(Buffer buffer) : base(buffer) { model = new FieldModelSimpleNotify(base.Buffer, 4); }

        /// <summary>
        /// Encoded size excluding the prefix: the 4-byte slot plus the body and anything beyond it
        /// that FBEExtra reports.
        /// </summary>
        public long FBESize { get => model.FBESize + model.FBEExtra; }
        public long FBEType { get => FBETypeConst; }

        /// <summary>
        /// Fails when the size prefix lies outside the buffer or records fewer bytes than the slot
        /// needs. Otherwise it delegates to the struct check, which also checks the type id.
        /// </summary>
        public bool Verify()
        {
            if ((Buffer.Offset + model.FBEOffset - 4) > Buffer.Size)
                return false;

            uint fbeSize = ReadUInt32(model.FBEOffset - 4);
            if (fbeSize < model.FBESize)
                return false;

            return model.Verify();
        }

        public long CreateBegin()
        {
            // Reserves the prefix and the slot, 4 + 4 = 8 bytes, before the struct allocates its
            // body, so the slot is in range when SetBegin asserts it. Returns where the
            // reservation starts.
            long fbeBegin = Buffer.Allocate(4 + model.FBESize);
            return fbeBegin;
        }

        /// <summary>
        /// The message size is everything allocated since fbeBegin: the reserved 8 bytes plus the
        /// body. It is written into the prefix and returned. For example, if fbeBegin is 0 and the
        /// buffer now ends at 30, the prefix records 30.
        /// </summary>
        public long CreateEnd(long fbeBegin)
        {
            long fbeEnd = Buffer.Size;
            uint fbeSize = (uint)(fbeEnd - fbeBegin);
            Write(model.FBEOffset - 4, fbeSize);
            return fbeSize;
        }

        public long Serialize(SimpleNotify value)
        {
            // These three steps must run in this order. The reservation makes the slot valid for
            // Set, and CreateEnd measures the buffer only after the body has been appended.
            long fbeBegin = CreateBegin();
            model.Set(value);
            long fbeSize = CreateEnd(fbeBegin);
            return fbeSize;
        }

        /// <summary>
        /// Returns 0 with defaults when the prefix is out of range or smaller than the slot.
        /// Otherwise it returns the size read from the prefix, not a count of the bytes consumed by
        /// Get.
        /// </summary>
        public long Deserialize(out SimpleNotify value)
        {
            if ((Buffer.Offset + model.FBEOffset - 4) > Buffer.Size)
            {
                value = SimpleNotify.Default;
                return 0;
            }

            uint fbeSize = ReadUInt32(model.FBEOffset - 4);
            Debug.Assert(fbeSize >= model.FBESize, "Model is broken!");
            if (fbeSize < model.FBESize)
            {
                value = SimpleNotify.Default;
                return 0;
            }

            model.Get(out value);
            return fbeSize;
        }

        /// <summary>
        /// Passes prev to FBEShift on the inner model, whose offset is what Verify and Deserialize
        /// use to find the slot and prefix.
        /// </summary>
        public void Next(long prev) { model.FBEShift(prev); }
    }

    // Fast Binary Encoding SimpleNotify final model
    public class FinalModelSimpleNotify : FinalModelValueType<SimpleNotify>
    {
        /// <summary>
        /// Final-layout string model. Its offset is reassigned before every use, because in this
        /// layout each field starts where the previous one ended.
        /// </summary>
        public readonly FinalModelReferenceType<string> Notification;

        public const long FBETypeConst = 4;

        public FinalModelSimpleNotify(Buffer buffer, long offset) : base(buffer, offset)
        {
            // Created at offset 0. Verify, Get and Set set the real offset after shifting the base
            // to the struct start.
            Notification = FinalModelReferenceType<string>.CreateFinalModel(BaseTypes.STRING, buffer, 0);
        }

        /// <summary>
        /// Bytes Set will need for fbeValue, summed over the fields; with a single field this is
        /// just the string's allocation size. SimpleNotifyFinalModel.Serialize allocates this
        /// amount before writing.
        /// </summary>
        public override long FBEAllocationSize(SimpleNotify fbeValue)
        {
            long fbeAllocationSize = 0;
            fbeAllocationSize += Notification.FBEAllocationSize(fbeValue.Notification);
            return fbeAllocationSize;
        }

        public long FBEType { get => FBETypeConst; }

        public override FinalModelValueType<SimpleNotify> Clone()
        {
            return new FinalModelSimpleNotify(_buffer, _offset);
        }

        /// <summary>
        /// Returns the bytes covered starting at FBEOffset, or long.MaxValue when a field fails.
        /// The shift lets field offsets count from 0.
        /// </summary>
        public override long Verify()
        {
            _buffer.Shift(FBEOffset);
            long fbeResult = VerifyFields();
            _buffer.Unshift(FBEOffset);
            return fbeResult;
        }

        /// <summary>
        /// Each field's offset is the running size so far. A field result of long.MaxValue stops
        /// the walk and is passed upward unchanged.
        /// </summary>
        public long VerifyFields()
        {
            long fbeCurrentSize = 0;
            long fbeFieldSize;

            Notification.FBEOffset = fbeCurrentSize;
            if ((fbeFieldSize = Notification.Verify()) == long.MaxValue)
                return long.MaxValue;
            fbeCurrentSize += fbeFieldSize;

            return fbeCurrentSize;
        }

        /// <summary>
        /// Returns the number of bytes read; SimpleNotifyFinalModel adds its 8-byte header to this.
        /// </summary>
        public override long Get(out SimpleNotify fbeValue)
        {
            _buffer.Shift(FBEOffset);
            long fbeResult = GetFields(out fbeValue);
            _buffer.Unshift(FBEOffset);
            return fbeResult;
        }

        /// <summary>
        /// Starts from SimpleNotify.Default, reads Notification at offset 0, and advances the
        /// cursor by the bytes it reports, which gives the struct's size.
        /// </summary>
        public long GetFields(out SimpleNotify fbeValue)
        {
            long fbeCurrentOffset = 0;
            long fbeCurrentSize = 0;
            fbeValue = SimpleNotify.Default;

            long fbeFieldSize;

            Notification.FBEOffset = fbeCurrentOffset;
            fbeFieldSize = Notification.Get(out fbeValue.Notification);
            fbeCurrentOffset += fbeFieldSize;
            fbeCurrentSize += fbeFieldSize;

            return fbeCurrentSize;
        }

        /// <summary>
        /// Writes the fields starting at FBEOffset and returns the bytes actually written.
        /// Serialize uses this count to resize its allocation.
        /// </summary>
        public override long Set(SimpleNotify fbeValue)
        {
            _buffer.Shift(FBEOffset);
            long fbeResult = SetFields(fbeValue);
            _buffer.Unshift(FBEOffset);
            return fbeResult;
        }

        public long SetFields(SimpleNotify fbeValue)
        {
            long fbeCurrentOffset = 0;
            long fbeCurrentSize = 0;

            long fbeFieldSize;

            Notification.FBEOffset = fbeCurrentOffset;
            fbeFieldSize = Notification.Set(fbeValue.Notification);
            fbeCurrentOffset += fbeFieldSize;
            fbeCurrentSize += fbeFieldSize;

            return fbeCurrentSize;
        }
    }

    // Fast Binary Encoding SimpleNotify final model
    public class SimpleNotifyFinalModel : Model
    {
        /// <summary>
        /// Struct placed at 8, after an 8-byte header: the full size at offset 0, then the type id
        /// at offset 4.
        /// </summary>
        readonly FinalModelSimpleNotify _model;

        public const long FBETypeConst = 4;

        public SimpleNotifyFinalModel() : base() { _model = new FinalModelSimpleNotify(base.Buffer, 8); }
        public SimpleNotifyFinalModel(Buffer buffer) : base(buffer) { _model = new FinalModelSimpleNotify(base.Buffer, 8); }

        public long FBEType { get => FBETypeConst; }

        /// <summary>
        /// The header must carry a nonzero full size and type id 4. The full size must then equal 8
        /// plus the bytes the struct verifies; for example, a 20-byte message passes only if its
        /// fields account for exactly 12 bytes.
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

        public long Serialize(SimpleNotify value)
        {
            // Allocates 8 plus the predicted struct size, writes the struct, then resizes the
            // buffer to fbeBegin + 8 + the bytes Set reported. The header is written last because
            // its full size comes from Set's result.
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

        public long Deserialize(out SimpleNotify value)
        {
            // Returns 0 with defaults when the struct start lies past the buffer end. Returns 8
            // with defaults when the header's size is zero or its type differs. Otherwise returns
            // 8 plus the bytes the struct read.
            Debug.Assert(((Buffer.Offset + _model.FBEOffset) <= Buffer.Size), "Model is broken!");
            if ((Buffer.Offset + _model.FBEOffset) > Buffer.Size)
            {
                value = SimpleNotify.Default;
                return 0;
            }

            long fbeFullSize = ReadUInt32(_model.FBEOffset - 8);
            long fbeType = ReadUInt32(_model.FBEOffset - 8 + 4);
            Debug.Assert(((fbeFullSize > 0) && (fbeType == FBEType)), "Model is broken!");
            if ((fbeFullSize <= 0) || (fbeType != FBEType))
            {
                value = SimpleNotify.Default;
                return 8;
            }

            return 8 + _model.Get(out value);
        }

        /// <summary>
        /// Passes prev to FBEShift on the inner model, whose offset locates the header for Verify
        /// and Deserialize.
        /// </summary>
        public void Next(long prev) { _model.FBEShift(prev); }
    }

    // Fast Binary Encoding DisconnectRequest field model
    public class FieldModelDisconnectRequest : FieldModelValueType<DisconnectRequest>
    {
        /// <summary>
        /// UUID field at body offset 8, read and written with the base shifted to the body.
        /// </summary>
        public readonly FieldModelValueType<Guid> id;

        /// <summary>
        /// Type id stored in and checked against the body header; DisconnectRequestModel and
        /// DisconnectRequestFinalModel declare the same value 5.
        /// </summary>
        public const long FBETypeConst = 5;

        public FieldModelDisconnectRequest(Buffer buffer, long offset) : base(buffer, offset)
        {
            id = FieldModelValueType<Guid>.CreateFieldModel(BaseTypes.UUID, buffer, 4 + 4);
        }

        public override long FBESize { get => 4; }
        /// <summary>
        /// Header of 8 bytes plus the slot of the single id field; SetBegin allocates exactly this
        /// amount.
        /// </summary>
        public long FBEBody { get {
            long size = 4 + 4;
            size += id.FBESize;
            return size;
        } }
        /// <summary>
        /// Same rules as SimpleNotify: 0 for an out-of-range slot or a zero pointer, otherwise the
        /// body size plus whatever id reports beyond its slot.
        /// </summary>
        public override long FBEExtra {
            get {
                if ((_buffer.Offset + FBEOffset + FBESize) > _buffer.Size)
                    return 0;

                uint fbeStructOffset = ReadUInt32(FBEOffset);
                if ((fbeStructOffset == 0) || ((_buffer.Offset + fbeStructOffset + 4) > _buffer.Size))
                    return 0;

                _buffer.Shift(fbeStructOffset);
                long fbeStructSize = FBEBody + id.FBEExtra;
                _buffer.Unshift(fbeStructOffset);
                return fbeStructSize;
            }
        }

        public long FBEType { get => FBETypeConst; }

        public override FieldModelValueType<DisconnectRequest> Clone()
        {
            return new FieldModelDisconnectRequest(_buffer, _offset);
        }

        public override bool Verify() { return Verify(true); }
        /// <summary>
        /// Same checks as the SimpleNotify version, with 5 as the expected type id.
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
        /// An id that would end past the recorded size counts as absent and passes; only an id that
        /// fits is checked.
        /// </summary>
        public bool VerifyFields(long fbeStructSize)
        {
            long fbeCurrentSize = 4 + 4;

            if ((fbeCurrentSize + id.FBESize) > fbeStructSize)
                return true;
            if (!id.Verify())
                return false;
            fbeCurrentSize += id.FBESize;

            return true;
        }

        /// <summary>
        /// Returns the body offset and leaves the buffer shifted to it, or returns 0 without
        /// shifting when the slot, the pointer or the size word is invalid; GetEnd must receive the
        /// returned value.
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

        public override void Get(out DisconnectRequest fbeValue) { Get(out fbeValue, DisconnectRequest.Default); }
        /// <summary>
        /// A zero from GetBegin returns the caller's defaults with no shift to undo. Otherwise
        /// ReadUInt32(0) reads the body's size word.
        /// </summary>
        public override void Get(out DisconnectRequest fbeValue, DisconnectRequest defaults)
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
        /// An id inside the recorded size is read with UuidGenerator.Sequential() as its fallback;
        /// an id outside it is set directly from UuidGenerator.Sequential(). A missing id therefore
        /// comes from the generator instead of keeping the value from DisconnectRequest.Default.
        /// </summary>
        public void GetFields(out DisconnectRequest fbeValue, long fbeStructSize)
        {
            long fbeCurrentSize = 4 + 4;
            fbeValue = DisconnectRequest.Default;

            if ((fbeCurrentSize + id.FBESize) <= fbeStructSize)
                id.Get(out fbeValue.id, UuidGenerator.Sequential());
            else
                fbeValue.id = UuidGenerator.Sequential();
            fbeCurrentSize += id.FBESize;

        }

        /// <summary>
        /// Allocates the body, points the slot at it, writes size and type 5, and leaves the buffer
        /// shifted to the body. Returns 0 without writing when the slot lies outside the buffer or
        /// the allocation is out of range.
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
        /// Nothing is written when SetBegin returns 0. Otherwise id is written at body offset 8,
        /// and the shift is then undone.
        /// </summary>
        public override void Set(DisconnectRequest fbeValue)
        {
            long fbeBegin = SetBegin();
            if (fbeBegin == 0)
                return;

            SetFields(fbeValue);

            SetEnd(fbeBegin);
        }

        public void SetFields(DisconnectRequest fbeValue)
        {
            id.Set(fbeValue.id);
        }
    }

    // Fast Binary Encoding DisconnectRequest model
    public class DisconnectRequestModel : Model
    {
        /// <summary>
        /// Pointer-layout struct whose slot sits at offset 4, after the 4-byte size prefix.
        /// </summary>
        public readonly FieldModelDisconnectRequest model;

        public const long FBETypeConst = 5;

        public DisconnectRequestModel() : base() { model = new FieldModelDisconnectRequest(base.Buffer, 4); }
        public DisconnectRequestModel(Buffer buffer) : base(buffer) { model = new FieldModelDisconnectRequest(base.Buffer, 4); }

        /// <summary>
        /// The 4-byte slot plus the body and any extra bytes the struct reports, excluding the
        /// prefix.
        /// </summary>
        public long FBESize { get => model.FBESize + model.FBEExtra; }
        public long FBEType { get => FBETypeConst; }

        /// <summary>
        /// Rejects an out-of-range prefix or one smaller than the slot, then delegates to the
        /// struct check, which includes type id 5.
        /// </summary>
        public bool Verify()
        {
            if ((Buffer.Offset + model.FBEOffset - 4) > Buffer.Size)
                return false;

            uint fbeSize = ReadUInt32(model.FBEOffset - 4);
            if (fbeSize < model.FBESize)
                return false;

            return model.Verify();
        }

        public long CreateBegin()
        {
            // Reserves 8 bytes, prefix plus slot, so the slot is valid when SetBegin runs.
            long fbeBegin = Buffer.Allocate(4 + model.FBESize);
            return fbeBegin;
        }

        /// <summary>
        /// Writes into the prefix everything allocated since fbeBegin, and returns that size.
        /// </summary>
        public long CreateEnd(long fbeBegin)
        {
            long fbeEnd = Buffer.Size;
            uint fbeSize = (uint)(fbeEnd - fbeBegin);
            Write(model.FBEOffset - 4, fbeSize);
            return fbeSize;
        }

        /// <summary>
        /// CreateBegin, Set and CreateEnd must run in this order, so that the slot exists before
        /// Set and the size is measured after the body is appended.
        /// </summary>
        public long Serialize(DisconnectRequest value)
        {
            long fbeBegin = CreateBegin();
            model.Set(value);
            long fbeSize = CreateEnd(fbeBegin);
            return fbeSize;
        }

        /// <summary>
        /// Returns 0 with defaults on an out-of-range or undersized prefix; otherwise returns the
        /// size from the prefix after reading the struct.
        /// </summary>
        public long Deserialize(out DisconnectRequest value)
        {
            if ((Buffer.Offset + model.FBEOffset - 4) > Buffer.Size)
            {
                value = DisconnectRequest.Default;
                return 0;
            }

            uint fbeSize = ReadUInt32(model.FBEOffset - 4);
            Debug.Assert(fbeSize >= model.FBESize, "Model is broken!");
            if (fbeSize < model.FBESize)
            {
                value = DisconnectRequest.Default;
                return 0;
            }

            model.Get(out value);
            return fbeSize;
        }

        /// <summary>
        /// Forwards prev to FBEShift on the inner model.
        /// </summary>
        public void Next(long prev) { model.FBEShift(prev); }
    }

    // Fast Binary Encoding DisconnectRequest final model
    public class FinalModelDisconnectRequest : FinalModelValueType<DisconnectRequest>
    {
        /// <summary>
        /// Final-layout UUID model; its offset is set to 0 relative to the shifted struct start
        /// before each use.
        /// </summary>
        public readonly FinalModelValueType<Guid> id;

        public const long FBETypeConst = 5;

        public FinalModelDisconnectRequest(Buffer buffer, long offset) : base(buffer, offset)
        {
            id = FinalModelValueType<Guid>.CreateFinalModel(BaseTypes.UUID, buffer, 0);
        }

        /// <summary>
        /// Bytes Set will need for fbeValue; with one field this is the id's allocation size, used
        /// by Serialize to size its allocation.
        /// </summary>
        public override long FBEAllocationSize(DisconnectRequest fbeValue)
        {
            long fbeAllocationSize = 0;
            fbeAllocationSize += id.FBEAllocationSize(fbeValue.id);
            return fbeAllocationSize;
        }

        public long FBEType { get => FBETypeConst; }

        public override FinalModelValueType<DisconnectRequest> Clone()
        {
            return new FinalModelDisconnectRequest(_buffer, _offset);
        }

        /// <summary>
        /// Returns the bytes covered from FBEOffset, or long.MaxValue when the id fails.
        /// </summary>
        public override long Verify()
        {
            _buffer.Shift(FBEOffset);
            long fbeResult = VerifyFields();
            _buffer.Unshift(FBEOffset);
            return fbeResult;
        }

        /// <summary>
        /// The id starts at the running size 0; a long.MaxValue result is passed upward unchanged.
        /// </summary>
        public long VerifyFields()
        {
            long fbeCurrentSize = 0;
            long fbeFieldSize;

            id.FBEOffset = fbeCurrentSize;
            if ((fbeFieldSize = id.Verify()) == long.MaxValue)
                return long.MaxValue;
            fbeCurrentSize += fbeFieldSize;

            return fbeCurrentSize;
        }

        public override long Get(out DisconnectRequest fbeValue)
        {
            _buffer.Shift(FBEOffset);
            long fbeResult = GetFields(out fbeValue);
            _buffer.Unshift(FBEOffset);
            return fbeResult;
        }

        /// <summary>
        /// Starts from DisconnectRequest.Default and reads id at offset 0. The bytes id reports
        /// become the struct size.
        /// </summary>
        public long GetFields(out DisconnectRequest fbeValue)
        {
            long fbeCurrentOffset = 0;
            long fbeCurrentSize = 0;
            fbeValue = DisconnectRequest.Default;

            long fbeFieldSize;

            id.FBEOffset = fbeCurrentOffset;
            fbeFieldSize = id.Get(out fbeValue.id);
            fbeCurrentOffset += fbeFieldSize;
            fbeCurrentSize += fbeFieldSize;

            return fbeCurrentSize;
        }

        public override long Set(DisconnectRequest fbeValue)
        {
            _buffer.Shift(FBEOffset);
            long fbeResult = SetFields(fbeValue);
            _buffer.Unshift(FBEOffset);
            return fbeResult;
        }

        /// <summary>
        /// Writes id at offset 0 relative to the shifted base and returns the bytes written, which
        /// DisconnectRequestFinalModel uses for its header size.
        /// </summary>
        public long SetFields(DisconnectRequest fbeValue)
        {
            long fbeCurrentOffset = 0;
            long fbeCurrentSize = 0;

            long fbeFieldSize;

            id.FBEOffset = fbeCurrentOffset;
            fbeFieldSize = id.Set(fbeValue.id);
            fbeCurrentOffset += fbeFieldSize;
            fbeCurrentSize += fbeFieldSize;

            return fbeCurrentSize;
        }
    }

    // Fast Binary Encoding DisconnectRequest final model
    public class DisconnectRequestFinalModel : Model
    {
        /// <summary>
        /// Struct placed at 8, behind an 8-byte header of full size then type id.
        /// </summary>
        readonly FinalModelDisconnectRequest _model;

        public const long FBETypeConst = 5;

        public DisconnectRequestFinalModel() : base() { _model = new FinalModelDisconnectRequest(base.Buffer, 8); }
        public DisconnectRequestFinalModel(Buffer buffer) : base(buffer) { _model = new FinalModelDisconnectRequest(base.Buffer, 8); }

        public long FBEType { get => FBETypeConst; }

        /// <summary>
        /// Requires a nonzero full size and type id 5 in the header, and 8 plus the verified struct
        /// bytes must equal the full size exactly.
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
        /// Allocates 8 plus the predicted size and writes the struct. It then resizes the buffer to
        /// fbeBegin + 8 + the bytes actually written, and writes the header last because its size
        /// comes from Set.
        /// </summary>
        public long Serialize(DisconnectRequest value)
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
        /// Returns 0 with defaults when the struct start lies past the buffer end, 8 with defaults
        /// on a bad header, and otherwise 8 plus the bytes read.
        /// </summary>
        public long Deserialize(out DisconnectRequest value)
        {
            Debug.Assert(((Buffer.Offset + _model.FBEOffset) <= Buffer.Size), "Model is broken!");
            if ((Buffer.Offset + _model.FBEOffset) > Buffer.Size)
            {
                value = DisconnectRequest.Default;
                return 0;
            }

            long fbeFullSize = ReadUInt32(_model.FBEOffset - 8);
            long fbeType = ReadUInt32(_model.FBEOffset - 8 + 4);
            Debug.Assert(((fbeFullSize > 0) && (fbeType == FBEType)), "Model is broken!");
            if ((fbeFullSize <= 0) || (fbeType != FBEType))
            {
                value = DisconnectRequest.Default;
                return 8;
            }

            return 8 + _model.Get(out value);
        }

        /// <summary>
        /// Forwards prev to FBEShift on the inner model.
        /// </summary>
        public void Next(long prev) { _model.FBEShift(prev); }
    }

    // Fast Binary Encoding NewMdNotify field model
    public class FieldModelNewMdNotify : FieldModelValueType<NewMdNotify>
    {
        /// <summary>
        /// Three fields laid out consecutively after the 8-byte body header; each offset is derived
        /// from the previous field's offset and size in the constructor.
        /// </summary>
        public readonly FieldModelValueType<ushort> symbolkey;
        public readonly FieldModelValueType<double> ask;
        public readonly FieldModelValueType<double> bid;

        /// <summary>
        /// Type id 6, written by SetBegin and compared by Verify when fbeVerifyType is true.
        /// </summary>
        public const long FBETypeConst = 6;

        public FieldModelNewMdNotify(Buffer buffer, long offset) : base(buffer, offset)
        {
            symbolkey = FieldModelValueType<ushort>.CreateFieldModel(BaseTypes.UINT16, buffer, 4 + 4);
            // Offsets chain: if the key's slot is 2 bytes and each double's is 8, then symbolkey
            // sits at 8, ask at 10 and bid at 18. Reordering these lines would misplace ask and
            // bid.
            ask = FieldModelValueType<double>.CreateFieldModel(BaseTypes.DOUBLE, buffer, symbolkey.FBEOffset + symbolkey.FBESize);
            bid = FieldModelValueType<double>.CreateFieldModel(BaseTypes.DOUBLE, buffer, ask.FBEOffset + ask.FBESize);
        }

        public override long FBESize { get => 4; }
        /// <summary>
        /// Header plus the three slots; under the same sizes this is 8 + 2 + 8 + 8 = 26 bytes, the
        /// amount SetBegin allocates.
        /// </summary>
        public long FBEBody { get {
            long size = 4 + 4;
            size += symbolkey.FBESize;
            size += ask.FBESize;
            size += bid.FBESize;
            return size;
        } }
        public override long FBEExtra {
            get {
                if ((_buffer.Offset + FBEOffset + FBESize) > _buffer.Size)
                    return 0;

                uint fbeStructOffset = ReadUInt32(FBEOffset);
                if ((fbeStructOffset == 0) || ((_buffer.Offset + fbeStructOffset + 4) > _buffer.Size))
                    return 0;

                _buffer.Shift(fbeStructOffset);
                // Runs with the base shifted to the body, so each field's FBEExtra reads its slot
                // relative to the body.
                long fbeStructSize = FBEBody + symbolkey.FBEExtra + ask.FBEExtra + bid.FBEExtra;
                _buffer.Unshift(fbeStructOffset);
                return fbeStructSize;
            }
        }

        public long FBEType { get => FBETypeConst; }

        public override FieldModelValueType<NewMdNotify> Clone()
        {
            return new FieldModelNewMdNotify(_buffer, _offset);
        }

        public override bool Verify() { return Verify(true); }
        /// <summary>
        /// Same header checks as the other field models, with 6 as the expected type id.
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
        /// Fields are checked in layout order. The first field that would end past fbeStructSize
        /// stops the walk with true, so a body recorded at 18 bytes under the sizes above verifies
        /// symbolkey and ask but skips bid.
        /// </summary>
        public bool VerifyFields(long fbeStructSize)
        {
            long fbeCurrentSize = 4 + 4;

            if ((fbeCurrentSize + symbolkey.FBESize) > fbeStructSize)
                return true;
            if (!symbolkey.Verify())
                return false;
            fbeCurrentSize += symbolkey.FBESize;

            if ((fbeCurrentSize + ask.FBESize) > fbeStructSize)
                return true;
            if (!ask.Verify())
                return false;
            fbeCurrentSize += ask.FBESize;

            if ((fbeCurrentSize + bid.FBESize) > fbeStructSize)
                return true;
            if (!bid.Verify())
                return false;
            fbeCurrentSize += bid.FBESize;

            return true;
        }

        /// <summary>
        /// Returns the body offset and leaves the buffer shifted to it, or 0 without shifting when
        /// the slot, the pointer or the size word is invalid.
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

        public override void Get(out NewMdNotify fbeValue) { Get(out fbeValue, NewMdNotify.Default); }
        /// <summary>
        /// Defaults are returned, with no shift, when GetBegin returns 0. Otherwise the body's size
        /// word at relative offset 0 limits which fields GetFields reads.
        /// </summary>
        public override void Get(out NewMdNotify fbeValue, NewMdNotify defaults)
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
        /// Starts from NewMdNotify.Default. Each field that fits inside fbeStructSize is read, and
        /// each one that does not becomes 0 or 0.0. A body recorded at 18 bytes under the sizes
        /// above yields symbolkey and ask from the data and bid = 0.0.
        /// </summary>
        public void GetFields(out NewMdNotify fbeValue, long fbeStructSize)
        {
            long fbeCurrentSize = 4 + 4;
            fbeValue = NewMdNotify.Default;

            if ((fbeCurrentSize + symbolkey.FBESize) <= fbeStructSize)
                symbolkey.Get(out fbeValue.symbolkey);
            else
                fbeValue.symbolkey = 0;
            fbeCurrentSize += symbolkey.FBESize;

            if ((fbeCurrentSize + ask.FBESize) <= fbeStructSize)
                ask.Get(out fbeValue.ask, 0.0);
            else
                fbeValue.ask = 0.0;
            fbeCurrentSize += ask.FBESize;

            if ((fbeCurrentSize + bid.FBESize) <= fbeStructSize)
                bid.Get(out fbeValue.bid, 0.0);
            else
                fbeValue.bid = 0.0;
            fbeCurrentSize += bid.FBESize;

        }

        /// <summary>
        /// Allocates the full fixed body, so all three fields always get space. It writes size and
        /// type 6 and leaves the buffer shifted to the body, or returns 0 without writing when the
        /// slot or allocation is out of range.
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
        /// Nothing is written when SetBegin returns 0. Otherwise the three fields are written into
        /// the body, and the shift is undone afterwards.
        /// </summary>
        public override void Set(NewMdNotify fbeValue)
        {
            long fbeBegin = SetBegin();
            if (fbeBegin == 0)
                return;

            SetFields(fbeValue);

            SetEnd(fbeBegin);
        }

        /// <summary>
        /// Runs with the base shifted to the body, so each field writes at the fixed offset
        /// assigned in the constructor.
        /// </summary>
        public void SetFields(NewMdNotify fbeValue)
        {
            symbolkey.Set(fbeValue.symbolkey);
            ask.Set(fbeValue.ask);
            bid.Set(fbeValue.bid);
        }
    }
}
