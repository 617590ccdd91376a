/*
 * Reads, writes and checks a SimpleRequest in the compact layout, where id and Message are packed
 * back to back from FBEOffset with no pointer, size or type header. Field positions are not fixed:
 * before each field, the running byte count becomes that field's FBEOffset. Fields must therefore
 * be handled in declaration order, and the reused field-model objects carry that offset state
 * between calls. Get, Set and Verify each shift the buffer to FBEOffset around the field pass and
 * return the number of bytes the struct occupies.
 */
using com.dordevik.FBE.Final;
using Buffer = com.dordevik.FBE.Final.Buffer;

namespace com.dordevik.simple.Final.FBE
{
    public class FinalModelSimpleRequest : com.dordevik.FBE.Final.FinalModelValueType<SimpleRequest>
    {
        public readonly FinalModelValueType<System.Guid> id;
        public readonly FinalModelReferenceType<string> Message;

        public const long FBETypeConst = 1;

        public FinalModelSimpleRequest(Buffer buffer, long offset) : base(buffer, offset)
        {
            // Offset 0 is only a starting value; each pass overwrites both offsets before use.
            id = FinalModelValueType<System.Guid>.CreateFinalModel(BaseTypes.UUID, buffer, 0);
            Message = FinalModelReferenceType<string>.CreateFinalModel(BaseTypes.STRING, buffer, 0);
        }

        public override long FBEAllocationSize(SimpleRequest fbeValue)
        {
            // The struct's size for a value is just the sum of its fields' sizes, because nothing
            // else is written.
            return 0 + id.FBEAllocationSize(fbeValue.id) + Message.FBEAllocationSize(fbeValue.Message);
        }

        public long FBEType { get => FBETypeConst; }

        public override com.dordevik.FBE.Final.FinalModelValueType<SimpleRequest> Clone()
        {
            return new FinalModelSimpleRequest(_buffer, _offset);
        }

        public override long Verify()
        {
            _buffer.Shift(FBEOffset);
            var fbeResult = VerifyFields();
            _buffer.Unshift(FBEOffset);
            return fbeResult;
        }

        /// <summary>
        /// long.MaxValue from either field marks invalid data and is passed up unchanged. Otherwise
        /// sizes add up: if id reports 16 and Message 10, Message was checked at offset 16 and the
        /// result is 26.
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
                Message.FBEOffset = fbeCurrentSize;
                var size = Message.Verify();
                if (size == long.MaxValue)
                    return long.MaxValue;
                fbeCurrentSize += size;
            }
            return fbeCurrentSize;
        }

        public override long Get(out SimpleRequest fbeValue)
        {
            _buffer.Shift(FBEOffset);
            var fbeResult = GetFields(out fbeValue);
            _buffer.Unshift(FBEOffset);
            return fbeResult;
        }

        public long GetFields(out SimpleRequest fbeValue)
        {
            long fbeCurrentOffset = 0;
            long fbeCurrentSize = 0;
            // Default assigns the out value first, so it is fully set before the fields overwrite
            // id and Message.
            fbeValue = SimpleRequest.Default;

            {
                id.FBEOffset = fbeCurrentOffset;
                var size = id.Get(out fbeValue.id);
                fbeCurrentOffset += size;
                fbeCurrentSize += size;
            }
            {
                Message.FBEOffset = fbeCurrentOffset;
                var size = Message.Get(out fbeValue.Message);
                fbeCurrentOffset += size;
                fbeCurrentSize += size;
            }
            return fbeCurrentSize;
        }

        public override long Set(SimpleRequest fbeValue)
        {
            _buffer.Shift(FBEOffset);
            var fbeResult = SetFields(fbeValue);
            _buffer.Unshift(FBEOffset);
            return fbeResult;
        }

        /// <summary>
        /// As in GetFields, each field is written at the sum of the sizes returned before it, and
        /// the total is returned.
        /// </summary>
        public long SetFields(SimpleRequest fbeValue)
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
                Message.FBEOffset = fbeCurrentOffset;
                var size = Message.Set(fbeValue.Message);
                fbeCurrentOffset += size;
                fbeCurrentSize += size;
            }
            return fbeCurrentSize;
        }
    }
}
