/*
 * Holds a single Guid, id, and is tagged with type number 5 for the binary format. Ordering,
 * equality and hashing all look only at id. Clone makes its copy by a full serialize-and-read
 * round trip through two DisconnectRequestModel instances that share one buffer. CreateFieldModel
 * gives generic code the field model for this type at a given buffer and offset.
 */
using com.dordevik.simple.Final.FBE;

namespace com.dordevik.simple.Final;

public struct DisconnectRequest : System.IComparable, System.IComparable<DisconnectRequest>, System.IEquatable<DisconnectRequest>
{
    public System.Guid id;

    public const long FBETypeConst = 5;
    public long FBEType => FBETypeConst;

    /// <summary>
    /// Default is a property, so every read calls UuidGenerator.Sequential again instead of reusing
    /// one stored id.
    /// </summary>
    public static DisconnectRequest Default => new DisconnectRequest { id = com.dordevik.FBE.Final.UuidGenerator.Sequential() };

    public DisconnectRequest(System.Guid id)
    {
        this.id = id;
    }

    /// <summary>
    /// The reader is attached to the writer's buffer, so Deserialize reads exactly the bytes
    /// Serialize just produced, and the copy is rebuilt from those bytes.
    /// </summary>
    public DisconnectRequest Clone()
    {
        var writer = new com.dordevik.simple.Final.FBE.DisconnectRequestModel();
        writer.Serialize(this);
        var reader = new com.dordevik.simple.Final.FBE.DisconnectRequestModel();
        reader.Attach(writer.Buffer);
        reader.Deserialize(out var clone);
        return clone;
    }

    /// <summary>
    /// The unboxing cast throws when other is null or not a DisconnectRequest; otherwise the order
    /// is Guid.CompareTo on id.
    /// </summary>
    public int CompareTo(object other)
    {
        int result = 0;
        result = id.CompareTo(((DisconnectRequest)other).id);
        if (result != 0)
            return result;
        return result;
    }

    public int CompareTo(DisconnectRequest other)
    {
        int result = 0;
        result = id.CompareTo(other.id);
        if (result != 0)
            return result;
        return result;
    }

    public override bool Equals(object other)
    {
        if (!(other is DisconnectRequest))
            return false;
        if (!id.Equals(((DisconnectRequest)other).id))
            return false;
        return true;
    }

    public bool Equals(DisconnectRequest other)
    {
        if (!id.Equals(other.id))
            return false;
        return true;
    }

    public override int GetHashCode()
    {
        // The result is 17 * 31 + id.GetHashCode(), which agrees with Equals because both use only
        // id.
        int hash = 17;
        hash = hash * 31 + id.GetHashCode();
        return hash;
    }
    public static bool operator ==(DisconnectRequest lhs, DisconnectRequest rhs) => lhs.Equals(rhs);
    public static bool operator !=(DisconnectRequest lhs, DisconnectRequest rhs) => !(lhs == rhs);

    public override string ToString()
    {
        var builder = new System.Text.StringBuilder();
        builder.Append("DisconnectRequest(");
        builder.Append("id=");
        builder.Append($"\"{id}\"");
        builder.Append(")");
        return builder.ToString();
    }

    public static com.dordevik.FBE.Final.FieldModelValueType<DisconnectRequest> CreateFieldModel(com.dordevik.FBE.Final.Buffer buffer, long offset)
    {
        return new com.dordevik.simple.Final.FBE.FieldModelDisconnectRequest(buffer, offset);
    }
}
