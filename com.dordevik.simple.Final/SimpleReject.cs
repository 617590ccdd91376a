/*
 * Carries a Guid id with an Error string, tagged with type number 3 for the binary format.
 * Ordering, equality and hashing use id alone, so two values with the same id but different Error
 * are equal and hash alike. Clone copies through a SimpleRejectModel round trip.
 */
using com.dordevik.simple.Final.FBE;

namespace com.dordevik.simple.Final;

public struct SimpleReject : System.IComparable, System.IComparable<SimpleReject>, System.IEquatable<SimpleReject>
{
    public System.Guid id;
    public string Error;

    public const long FBETypeConst = 3;
    public long FBEType => FBETypeConst;

    /// <summary>
    /// Each read of Default draws a new sequential UUID and sets Error to the empty string.
    /// </summary>
    public static SimpleReject Default => new SimpleReject { id = com.dordevik.FBE.Final.UuidGenerator.Sequential(), Error = "" };

    public SimpleReject(System.Guid id, string Error)
    {
        this.id = id;
        this.Error = Error;
    }

    public SimpleReject Clone()
    {
        var writer = new com.dordevik.simple.Final.FBE.SimpleRejectModel();
        writer.Serialize(this);
        var reader = new com.dordevik.simple.Final.FBE.SimpleRejectModel();
        reader.Attach(writer.Buffer);
        reader.Deserialize(out var clone);
        return clone;
    }

    /// <summary>
    /// The unboxing cast throws when other is null or not a SimpleReject.
    /// </summary>
    public int CompareTo(object other)
    {
        int result = 0;
        result = id.CompareTo(((SimpleReject)other).id);
        if (result != 0)
            return result;
        return result;
    }

    public int CompareTo(SimpleReject other)
    {
        int result = 0;
        result = id.CompareTo(other.id);
        if (result != 0)
            return result;
        return result;
    }

    public override bool Equals(object other)
    {
        if (!(other is SimpleReject))
            return false;
        if (!id.Equals(((SimpleReject)other).id))
            return false;
        return true;
    }

    public bool Equals(SimpleReject other)
    {
        if (!id.Equals(other.id))
            return false;
        return true;
    }

    public override int GetHashCode()
    {
        // Gives 17 * 31 + id.GetHashCode(); Error is left out so the hash agrees with Equals.
        int hash = 17;
        hash = hash * 31 + id.GetHashCode();
        return hash;
    }
    public static bool operator ==(SimpleReject lhs, SimpleReject rhs) => lhs.Equals(rhs);
    public static bool operator !=(SimpleReject lhs, SimpleReject rhs) => !(lhs == rhs);

    public override string ToString()
    {
        var builder = new System.Text.StringBuilder();
        builder.Append("SimpleReject(");
        builder.Append("id=");
        builder.Append($"\"{id}\"");
        builder.Append(",Error=");
        // A present Error is quoted and a null one printed bare, so an empty Error shows as
        // Error="" and a null one as Error=null.
        if (Error != null)
            builder.Append($"\"{Error}\"");
        else
            builder.Append("null");
        builder.Append(")");
        return builder.ToString();
    }

    public static com.dordevik.FBE.Final.FieldModelValueType<SimpleReject> CreateFieldModel(com.dordevik.FBE.Final.Buffer buffer, long offset)
    {
        return new com.dordevik.simple.Final.FBE.FieldModelSimpleReject(buffer, offset);
    }
}
