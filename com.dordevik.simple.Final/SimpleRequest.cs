/*
 * Carries a Guid id and a Message string, tagged with type number 1. FieldModelSimpleRequest
 * writes that number into the body header and checks it on Verify. Ordering, equality and hashing
 * use id alone, so two values with the same id but different Message are equal. Clone copies
 * through a SimpleRequestModel round trip.
 */
using com.dordevik.simple.Final.FBE;

namespace com.dordevik.simple.Final;

public struct SimpleRequest : System.IComparable, System.IComparable<SimpleRequest>, System.IEquatable<SimpleRequest>
{
    public System.Guid id;
    public string Message;

    public const long FBETypeConst = 1;
    public long FBEType => FBETypeConst;

    /// <summary>
    /// A fresh sequential UUID is drawn on each read; FieldModelSimpleRequest and
    /// FinalModelSimpleRequest both start from this before reading fields.
    /// </summary>
    public static SimpleRequest Default => new SimpleRequest { id = com.dordevik.FBE.Final.UuidGenerator.Sequential(), Message = "" };

    public SimpleRequest(System.Guid id, string Message)
    {
        this.id = id;
        this.Message = Message;
    }

    public SimpleRequest Clone()
    {
        var writer = new com.dordevik.simple.Final.FBE.SimpleRequestModel();
        writer.Serialize(this);
        var reader = new com.dordevik.simple.Final.FBE.SimpleRequestModel();
        reader.Attach(writer.Buffer);
        reader.Deserialize(out var clone);
        return clone;
    }

    /// <summary>
    /// The unboxing cast throws when other is null or not a SimpleRequest.
    /// </summary>
    public int CompareTo(object other)
    {
        int result = 0;
        result = id.CompareTo(((SimpleRequest)other).id);
        if (result != 0)
            return result;
        return result;
    }

    public int CompareTo(SimpleRequest other)
    {
        int result = 0;
        result = id.CompareTo(other.id);
        if (result != 0)
            return result;
        return result;
    }

    public override bool Equals(object other)
    {
        if (!(other is SimpleRequest))
            return false;
        if (!id.Equals(((SimpleRequest)other).id))
            return false;
        return true;
    }

    public bool Equals(SimpleRequest other)
    {
        if (!id.Equals(other.id))
            return false;
        return true;
    }

    public override int GetHashCode()
    {
        // Gives 17 * 31 + id.GetHashCode(), agreeing with Equals because Message is left out of
        // both.
        int hash = 17;
        hash = hash * 31 + id.GetHashCode();
        return hash;
    }
    public static bool operator ==(SimpleRequest lhs, SimpleRequest rhs) => lhs.Equals(rhs);
    public static bool operator !=(SimpleRequest lhs, SimpleRequest rhs) => !(lhs == rhs);

    public override string ToString()
    {
        var builder = new System.Text.StringBuilder();
        builder.Append("SimpleRequest(");
        builder.Append("id=");
        builder.Append($"\"{id}\"");
        builder.Append(",Message=");
        // A null Message prints as Message=null and an empty one as Message="", so the two stay
        // distinguishable in the text.
        if (Message != null)
            builder.Append($"\"{Message}\"");
        else
            builder.Append("null");
        builder.Append(")");
        return builder.ToString();
    }

    public static com.dordevik.FBE.Final.FieldModelValueType<SimpleRequest> CreateFieldModel(com.dordevik.FBE.Final.Buffer buffer, long offset)
    {
        return new com.dordevik.simple.Final.FBE.FieldModelSimpleRequest(buffer, offset);
    }
}
