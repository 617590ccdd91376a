/*
 * Reads, writes and checks a SimpleRequest in the pointer-based layout. At the model's own offset
 * sits a 4-byte offset to a separately allocated body, and that body starts with a 4-byte size and
 * a 4-byte type, followed by the id and Message field models. Every field pass first shifts the
 * shared buffer to the body start, so the body-relative field offsets resolve, and unshifts by the
 * same amount afterwards. Get and Set run as Begin, Fields and End steps in that order, passing
 * End the value Begin returned.
 */
using System.Diagnostics;
using com.dordevik.FBE.Final;
using Buffer = com.dordevik.FBE.Final.Buffer;

namespace com.dordevik.simple.Final.FBE
{
    public class FieldModelSimpleRequest : com.dordevik.FBE.Final.FieldModelValueType<SimpleRequest>
    {
        public readonly FieldModelValueType<System.Guid> id;
        public readonly FieldModelReferenceType<string> Message;

        public const long FBETypeConst = 1;

        public FieldModelSimpleRequest(Buffer buffer, long offset) : base(buffer, offset)
        {
            // Both offsets are body-relative: id follows the 8-byte header, and Message follows id
            // with no gap.
            id = FieldModelValueType<System.Guid>.CreateFieldModel(BaseTypes.UUID, buffer, 8);
            Message = FieldModelReferenceType<string>.CreateFieldModel(BaseTypes.STRING, buffer, id.FBEOffset + id.FBESize);
        }

        /// <summary>
        /// Only the 4-byte pointer lives at FBEOffset; the struct's data is in the body that the
        /// pointer addresses.
        /// </summary>
        public override long FBESize { get => 4; }
        /// <summary>
        /// Bytes allocated for the body: 8 header bytes plus the slots of both fields, without what
        /// the fields' FBEExtra adds.
        /// </summary>
        public long FBEBody { get { long size = 8; size += id.FBESize; size += Message.FBESize; return size; } }
        public override long FBEExtra
        {
            get
            {
                // A pointer slot past the buffer end, or a zero or out-of-range pointer, counts as
                // no extra data.
                if (_buffer.Offset + FBEOffset + FBESize > _buffer.Size)
                    return 0;

                var fbeStructOffset = (long)ReadUInt32(FBEOffset);
                if ((fbeStructOffset == 0) || ((_buffer.Offset + fbeStructOffset + 4) > _buffer.Size))
                    return 0;

                // Field FBEExtra values are read relative to the body, so the shift must bracket
                // them and be undone before returning.
                _buffer.Shift(fbeStructOffset);
                var fbeResult = FBEBody;
                fbeResult += id.FBEExtra;
                fbeResult += Message.FBEExtra;
                _buffer.Unshift(fbeStructOffset);
                return fbeResult;
            }
        }
        public long FBEType { get => FBETypeConst; }

        public override com.dordevik.FBE.Final.FieldModelValueType<SimpleRequest> Clone()
        {
            return new FieldModelSimpleRequest(_buffer, _offset);
        }

        public override bool Verify()
        {
            return Verify(true);
        }

        public bool Verify(bool fbeVerifyType)
        {
            // When the pointer slot itself lies past the buffer end, the check passes.
            if ((_buffer.Offset + FBEOffset + FBESize) > _buffer.Size)
                return true;

            var fbeStructOffset = (long)ReadUInt32(FBEOffset);
            // The pointer must be non-zero and leave room for the 8-byte size and type header.
            if ((fbeStructOffset == 0) || ((_buffer.Offset + fbeStructOffset + 4 + 4) > _buffer.Size))
                return false;

            var fbeStructSize = ReadUInt32(fbeStructOffset);
            if (fbeStructSize < 8)
                return false;

            var fbeStructType = ReadUInt32(fbeStructOffset + 4);
            // With fbeVerifyType false, a body tagged with any type number is accepted.
            if (fbeVerifyType && ((long)fbeStructType != FBEType))
                return false;

            _buffer.Shift(fbeStructOffset);
            var fbeResult = VerifyFields(fbeStructSize);
            _buffer.Unshift(fbeStructOffset);
            return fbeResult;
        }

        /// <summary>
        /// Must run with the buffer shifted to the body. A field that would end beyond
        /// fbeStructSize is treated as absent and ends verification with true; with a size of 8,
        /// for example, neither field is checked.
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
                if ((fbeCurrentOffset + Message.FBESize) > fbeStructSize)
                    return true;
                if (!Message.Verify())
                    return false;
                fbeCurrentOffset += Message.FBESize;
            }
            return true;
        }

        public long GetBegin()
        {
            // Every failure returns 0. A non-zero result is the body offset and means the buffer
            // is now shifted, which GetEnd must undo with that same value.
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

        public override void Get(out SimpleRequest fbeValue)
        {
            Get(out fbeValue, SimpleRequest.Default);
        }

        public override void Get(out SimpleRequest fbeValue, SimpleRequest defaults)
        {
            var fbeBegin = GetBegin();
            if (fbeBegin == 0)
            {
                fbeValue = defaults;
                return;
            }

            // After the shift, offset 0 is the body start, where the size header sits.
            var fbeStructSize = ReadUInt32(0);
            GetFields(out fbeValue, fbeStructSize);
            GetEnd(fbeBegin);
        }

        /// <summary>
        /// A field is read only if it ends within fbeStructSize; otherwise it gets a default. With
        /// a size of 8, for example, id receives a new sequential UUID and Message becomes the
        /// empty string.
        /// </summary>
        public void GetFields(out SimpleRequest fbeValue, long fbeStructSize)
        {
            long fbeCurrentOffset = 8;
            fbeValue = SimpleRequest.Default;

            {
                if ((fbeCurrentOffset + id.FBESize) <= fbeStructSize)
                    id.Get(out fbeValue.id, UuidGenerator.Sequential());
                else
                    fbeValue.id = UuidGenerator.Sequential();
                fbeCurrentOffset += id.FBESize;
            }

            {
                if ((fbeCurrentOffset + Message.FBESize) <= fbeStructSize)
                    Message.Get(out fbeValue.Message);
                else
                    fbeValue.Message = "";
                fbeCurrentOffset += Message.FBESize;
            }
        }

        public long SetBegin()
        {
            Debug.Assert(((_buffer.Offset + FBEOffset + FBESize) <= _buffer.Size), "Model is broken!");
            if ((_buffer.Offset + FBEOffset + FBESize) > _buffer.Size)
                return 0;

            var fbeStructSize = (uint)FBEBody;
            // Allocate gives an absolute position; subtracting _buffer.Offset stores the body
            // offset relative to the current base, which is the value GetBegin later shifts by.
            var fbeStructOffset = (uint)(_buffer.Allocate(fbeStructSize) - _buffer.Offset);
            Debug.Assert(((fbeStructOffset > 0) && ((_buffer.Offset + fbeStructOffset + fbeStructSize) <= _buffer.Size)), "Model is broken!");
            if ((fbeStructOffset == 0) || ((_buffer.Offset + fbeStructOffset + fbeStructSize) > _buffer.Size))
                return 0;

            // Writes the pointer into this model's slot, then the size and type header at the
            // start of the new body.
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
        /// If SetBegin returns 0, no body was allocated and the fields are not written.
        /// </summary>
        public override void Set(SimpleRequest fbeValue)
        {
            var fbeBegin = SetBegin();
            if (fbeBegin == 0)
                return;

            SetFields(fbeValue);
            SetEnd(fbeBegin);
        }

        /// <summary>
        /// Needs the buffer shifted to the body by SetBegin, since both field offsets are
        /// body-relative.
        /// </summary>
        public void SetFields(SimpleRequest fbeValue)
        {
            id.Set(fbeValue.id);
            Message.Set(fbeValue.Message);
        }
    }
}
