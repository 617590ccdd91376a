/*
 * Frames a SimpleRequest in the final layout with message type 1. Serialize reserves space from
 * the field model's allocation estimate, writes the packed fields, trims the buffer to the bytes
 * written and then writes the header. Verify and Deserialize check that header before reading the
 * fields.
 */
using com.dordevik.FBE.Final;
using Buffer = com.dordevik.FBE.Final.Buffer;
using System.Diagnostics;

namespace com.dordevik.simple.Final.FBE
{
    /// <summary>
    /// Final-format message model: an 8-byte header, size then type, followed by the packed fields.
    /// </summary>
    public class SimpleRequestFinalModel : Model
    {
        readonly FinalModelSimpleRequest _model;

        public const long FBETypeConst = 1;

        /// <summary>
        /// The field model starts at offset 8, so the size sits at 0 and the type at 4 relative to
        /// the buffer offset.
        /// </summary>
        public SimpleRequestFinalModel() : base() { _model = new FinalModelSimpleRequest(Buffer, 8); }
        public SimpleRequestFinalModel(Buffer buffer) : base(buffer) { _model = new FinalModelSimpleRequest(Buffer, 8); }

        public long FBEType { get => FBETypeConst; }

        public bool Verify()
        {
            if ((Buffer.Offset + _model.FBEOffset) > Buffer.Size)
                return false;

            long fbeFullSize = ReadUInt32(_model.FBEOffset - 8);
            long fbeType = ReadUInt32(_model.FBEOffset - 8 + 4);
            if ((fbeFullSize <= 0) || (fbeType != FBEType))
                return false;

            // The stored size must equal 8 plus what the packed fields verify to; a failing field
            // yields long.MaxValue, which never matches.
            return ((8 + _model.Verify()) == fbeFullSize);
        }

        public long Serialize(SimpleRequest value)
        {
            long fbeBegin = Buffer.Size;
            uint fbeType = (uint)FBEType;
            // The reserved size may exceed what Set writes; Resize below shrinks the buffer to
            // fbeBegin plus the real size before the header records it.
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

        public long Deserialize(out SimpleRequest value)
        {
            Debug.Assert(((Buffer.Offset + _model.FBEOffset) <= Buffer.Size), "Model is broken!");
            if ((Buffer.Offset + _model.FBEOffset) > Buffer.Size)
            {
                value = SimpleRequest.Default;
                return 0;
            }

            long fbeFullSize = ReadUInt32(_model.FBEOffset - 8);
            long fbeType = ReadUInt32(_model.FBEOffset - 8 + 4);
            Debug.Assert(((fbeFullSize > 0) && (fbeType == FBEType)), "Model is broken!");
            if ((fbeFullSize <= 0) || (fbeType != FBEType))
            {
                value = SimpleRequest.Default;
                // A bad size or type yields the default value and a return of 8, which covers only
                // the header.
                return 8;
            }

            return 8 + _model.Get(out value);
        }

        public void Next(long prev) { _model.FBEShift(prev); }
    }
}
