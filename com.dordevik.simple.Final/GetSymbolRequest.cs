/*
 * A request with no data fields, tagged with type number 7 for the binary format. With nothing to
 * compare, any two instances compare as 0, are equal and share hash 17, and id is always
 * Guid.Empty. Clone still goes through a serialize-and-read round trip with GetSymbolRequestModel.
 */
using com.dordevik.simple.Final.FBE;

namespace com.dordevik.simple.Final;

public struct GetSymbolRequest : System.IComparable, System.IComparable<GetSymbolRequest>, System.IEquatable<GetSymbolRequest>
{
    public const long FBETypeConst = 7;
    /// <summary>
    /// Computed rather than stored: reads always give Guid.Empty, and nothing can be assigned to
    /// it.
    /// </summary>
    public System.Guid id => System.Guid.Empty;
    public long FBEType => FBETypeConst;

    public static GetSymbolRequest Default => new GetSymbolRequest { };

    public GetSymbolRequest Clone()
    {
        var writer = new com.dordevik.simple.Final.FBE.GetSymbolRequestModel();
        writer.Serialize(this);
        var reader = new com.dordevik.simple.Final.FBE.GetSymbolRequestModel();
        reader.Attach(writer.Buffer);
        reader.Deserialize(out var clone);
        return clone;
    }

    public int CompareTo(object other)
    {
        int result = 0;
        return result;
    }

    public int CompareTo(GetSymbolRequest other)
    {
        int result = 0;
        return result;
    }

    public override bool Equals(object other)
    {
        if (!(other is GetSymbolRequest))
            return false;
        return true;
    }

    public bool Equals(GetSymbolRequest other)
    {
        return true;
    }

    public override int GetHashCode()
    {
        int hash = 17;
        return hash;
    }
    public static bool operator ==(GetSymbolRequest lhs, GetSymbolRequest rhs) => lhs.Equals(rhs);
    public static bool operator !=(GetSymbolRequest lhs, GetSymbolRequest rhs) => !(lhs == rhs);

    public override string ToString()
    {
        var builder = new System.Text.StringBuilder();
        builder.Append("GetSymbolRequest(");
        // Prints GetSymbolRequest(), since there are no fields to list.
        builder.Append(")");
        return builder.ToString();
    }

    public static com.dordevik.FBE.Final.FieldModelValueType<GetSymbolRequest> CreateFieldModel(com.dordevik.FBE.Final.Buffer buffer, long offset)
    {
        return new com.dordevik.simple.Final.FBE.FieldModelGetSymbolRequest(buffer, offset);
    }
}
