/*
 * Carries a Guid id with two uint values, Length and Hash, tagged with type number 2 for the
 * binary format. Ordering, equality and hashing use id alone, so values with the same id are equal
 * whatever Length and Hash hold. Clone copies through a SimpleResponseModel round trip.
 */
using com.dordevik.simple.Final.FBE;

namespace com.dordevik.simple.Final;

public struct SimpleResponse : System.IComparable, System.IComparable<SimpleResponse>, System.IEquatable<SimpleResponse>
{
    public System.Guid id;
    public uint Length;
    public uint Hash;

    public const long FBETypeConst = 2;
    public long FBEType => FBETypeConst;

    /// <summary>
    /// Each read draws a new sequential UUID, with Length and Hash both zero.
    /// </summary>
    public static SimpleResponse Default => new SimpleResponse { id = com.dordevik.FBE.Final.UuidGenerator.Sequential(), Length = 0, Hash = 0 };

    public SimpleResponse(System.Guid id, uint Length, uint Hash)
    {
        this.id = id;
        this.Length = Length;
        this.Hash = Hash;
    }

    public SimpleResponse Clone()
    {
        var writer = new com.dordevik.simple.Final.FBE.SimpleResponseModel();
        writer.Serialize(this);
        var reader = new com.dordevik.simple.Final.FBE.SimpleResponseModel();
        reader.Attach(writer.Buffer);
        reader.Deserialize(out var clone);
        return clone;
    }

    /// <summary>
    /// The unboxing cast throws when other is null or not a SimpleResponse; otherwise the order
    /// follows Guid.CompareTo on id.
    /// </summary>
    public int CompareTo(object other)
    {
        int result = 0;
        result = id.CompareTo(((SimpleResponse)other).id);
        if (result != 0)
            return result;
        return result;
    }

    public int CompareTo(SimpleResponse other)
    {
        int result = 0;
        result = id.CompareTo(other.id);
        if (result != 0)
            return result;
        return result;
    }

    public override bool Equals(object other)
    {
        if (!(other is SimpleResponse))
            return false;
        if (!id.Equals(((SimpleResponse)other).id))
            return false;
        return true;
    }

    public bool Equals(SimpleResponse other)
    {
        if (!id.Equals(other.id))
            return false;
        return true;
    }

    public override int GetHashCode()
    {
        // Gives 17 * 31 + id.GetHashCode(); Length and Hash are left out so the hash agrees with
        // Equals.
        int hash = 17;
        hash = hash * 31 + id.GetHashCode();
        return hash;
    }
    public static bool operator ==(SimpleResponse lhs, SimpleResponse rhs) => lhs.Equals(rhs);
    public static bool operator !=(SimpleResponse lhs, SimpleResponse rhs) => !(lhs == rhs);

    public override string ToString()
    {
        var builder = new System.Text.StringBuilder();
        builder.Append("SimpleResponse(");
        builder.Append("id=");
        builder.Append($"\"{id}\"");
        // The uints print as plain decimal numbers, for example ,Length=5,Hash=42 after the quoted
        // id.
        builder.Append(",Length=");
        builder.Append(Length);
        builder.Append(",Hash=");
        builder.Append(Hash);
        builder.Append(")");
        return builder.ToString();
    }

    public static com.dordevik.FBE.Final.FieldModelValueType<SimpleResponse> CreateFieldModel(com.dordevik.FBE.Final.Buffer buffer, long offset)
    {
        return new com.dordevik.simple.Final.FBE.FieldModelSimpleResponse(buffer, offset);
    }
}
