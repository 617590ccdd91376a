/*
 * Frames one SimpleRequest as a complete message: a 4-byte total size, then at offset 4 the field
 * model's 4-byte pointer to the struct body. Serialize reserves those 8 bytes, lets the field
 * model allocate and fill the body, then writes the final size. Deserialize and Verify read that
 * size first and refuse a value smaller than the pointer slot.
 */
using com.dordevik.FBE.Final;
using Buffer = com.dordevik.FBE.Final.Buffer;
using System.Diagnostics;

namespace com.dordevik.simple.Final.FBE
{
    public class SimpleRequestModel : Model
    {
        public readonly FieldModelSimpleRequest model;

        public const long FBETypeConst = 1;

        public SimpleRequestModel() : base()
        {
            // Offset 4 leaves room for the size prefix that CreateEnd writes at model.FBEOffset -
            // 4.
            model = new FieldModelSimpleRequest(Buffer, 4);
        }

        public SimpleRequestModel(Buffer buffer) : base(buffer)
        {
            model = new FieldModelSimpleRequest(Buffer, 4);
        }

        /// <summary>
        /// The pointer slot plus the body and field data it points to.
        /// </summary>
        public long FBESize { get => model.FBESize + model.FBEExtra; }
        public long FBEType { get => FBETypeConst; }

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
            // 4 size bytes plus the 4-byte pointer slot, so 8 bytes.
            var fullModelSize = 4 + model.FBESize;
            return Buffer.Allocate(fullModelSize);
        }

        public long CreateEnd(long fbeBegin)
        {
            // The body is allocated after fbeBegin, so measuring up to the current buffer end
            // covers the prefix, the pointer and all body data.
            var fbeEnd = Buffer.Size;
            var fbeFullSize = (uint)(fbeEnd - fbeBegin);
            Write(model.FBEOffset - 4, fbeFullSize);

            return fbeFullSize;
        }

        public long Serialize(SimpleRequest value)
        {
            var fbeBegin = CreateBegin();

            // Set allocates the body, so CreateEnd must follow it for the measured size to include
            // the body.
            model.Set(value);

            return CreateEnd(fbeBegin);
        }

        public long Deserialize(out SimpleRequest value)
        {
            if ((Buffer.Offset + model.FBEOffset - 4) > Buffer.Size)
            {
                // A prefix that cannot be read yields Default and a size of 0.
                value = SimpleRequest.Default;
                return 0;
            }

            var fbeFullSize = ReadUInt32(model.FBEOffset - 4);
            Debug.Assert(((long)fbeFullSize >= model.FBESize), "Model is broken!");
            if ((long)fbeFullSize < model.FBESize)
            {
                value = SimpleRequest.Default;
                return 0;
            }

            model.Get(out value);
            return fbeFullSize;
        }

        public void Next(long prev)
        {
            model.FBEShift(prev);
        }
    }
}
