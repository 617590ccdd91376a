using System.Buffers.Binary;
using System.Text.Json;

namespace MELRORO.Modules.Lighter
{
    /// <summary>
    /// Fields are native string pointers; exactly one of the key pair or Err is expected to be set,
    /// and the memory is owned by native code.
    /// </summary>
    public struct ApiKeyResponse
    {
        public nint PrivateKey; // *C.char
        public nint PublicKey;  // *C.char
        public nint Err;        // *C.char
    }

    /// <summary>
    /// Check Err first: Str is non-null only on success.
    /// </summary>
    public struct StrOrErr
    {
        public nint Str;   // *C.char  — non-null on success
        public nint Err;   // *C.char  — non-null on failure
    }

    public struct SignedTxResponse
    {
        /// <summary>
        /// Layout must match the native struct field for field; reordering breaks marshalling.
        /// </summary>
        public byte TxType;          // uint8
        public nint TxInfo;          // *C.char
        public nint TxHash;          // *C.char
        public nint MessageToSign;   // *C.char
        public nint Err;             // *C.char
    }

}
