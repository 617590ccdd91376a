/*
 * Carries a list of ushort values, Symbols, tagged with type number 8 for the binary format; id
 * always returns Guid.Empty. Clone copies through a GetSymbolResponseModel round trip. ToString
 * prints the list length followed by its elements.
 */
using com.dordevik.simple.Final.FBE;

namespace com.dordevik.simple.Final;

public struct GetSymbolResponse : System.IComparable, System.IComparable<GetSymbolResponse>, System.IEquatable<GetSymbolResponse>
{
    /// <summary>
    /// List&lt;ushort&gt; is a reference type, so copies of this struct share one list.
    /// </summary>
    public System.Collections.Generic.List<ushort> Symbols;

    public const long FBETypeConst = 8;
    public System.Guid id => System.Guid.Empty;
    public long FBEType => FBETypeConst;

    /// <summary>
    /// A new empty list on each read, so adding to one Default does not affect another.
    /// </summary>
    public static GetSymbolResponse Default => new GetSymbolResponse { Symbols = new System.Collections.Generic.List<ushort>() };

    /// <summary>
    /// Stores the caller's list reference, so later changes to that list show through this value.
    /// </summary>
    public GetSymbolResponse(System.Collections.Generic.List<ushort> Symbols)
    {
        this.Symbols = Symbols;
    }

    public GetSymbolResponse Clone()
    {
        var writer = new com.dordevik.simple.Final.FBE.GetSymbolResponseModel();
        writer.Serialize(this);
        var reader = new com.dordevik.simple.Final.FBE.GetSymbolResponseModel();
        reader.Attach(writer.Buffer);
        reader.Deserialize(out var clone);
        return clone;
    }

    public int CompareTo(object other)
    {
        int result = 0;
        return result;
    }

    public int CompareTo(GetSymbolResponse other)
    {
        int result = 0;
        return result;
    }

    public override bool Equals(object other)
    {
        if (!(other is GetSymbolResponse))
            return false;
        return true;
    }

    public bool Equals(GetSymbolResponse other)
    {
        return true;
    }

    public override int GetHashCode()
    {
        int hash = 17;
        return hash;
    }
    public static bool operator ==(GetSymbolResponse lhs, GetSymbolResponse rhs) => lhs.Equals(rhs);
    public static bool operator !=(GetSymbolResponse lhs, GetSymbolResponse rhs) => !(lhs == rhs);

    public override string ToString()
    {
        var builder = new System.Text.StringBuilder();
        builder.Append("GetSymbolResponse(");
        if (Symbols != null)
        {
            bool first = true;
            // Count comes first, then the elements: Symbols {3, 7} print as
            // GetSymbolResponse(Symbols=[2][3,7]), and an empty list prints Symbols=[0][].
            builder.Append("Symbols=[").Append(Symbols.Count).Append("]"); builder.Append("[");
            foreach (var item in Symbols!)
            {
                builder.Append(first ? "" : ",");
                builder.Append(item);
                first = false;
            }
            builder.Append("]");
        }
        else
            builder.Append("Symbols=[0][]");
        builder.Append(")");
        return builder.ToString();
    }

    public static com.dordevik.FBE.Final.FieldModelValueType<GetSymbolResponse> CreateFieldModel(com.dordevik.FBE.Final.Buffer buffer, long offset)
    {
        return new com.dordevik.simple.Final.FBE.FieldModelGetSymbolResponse(buffer, offset);
    }
}
