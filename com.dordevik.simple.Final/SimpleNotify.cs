/*
 * Carries one string, Notification, tagged with type number 4 for the binary format; id always
 * returns Guid.Empty. Clone copies through a SimpleNotifyModel round trip, and ToString quotes the
 * text.
 */
using com.dordevik.simple.Final.FBE;

namespace com.dordevik.simple.Final;

public struct SimpleNotify : System.IComparable, System.IComparable<SimpleNotify>, System.IEquatable<SimpleNotify>
{
    public string Notification;

    public const long FBETypeConst = 4;
    public System.Guid id => System.Guid.Empty;
    public long FBEType => FBETypeConst;

    /// <summary>
    /// Default uses the empty string, while the constructor stores whatever it is given, including
    /// null.
    /// </summary>
    public static SimpleNotify Default => new SimpleNotify { Notification = "" };

    public SimpleNotify(string Notification)
    {
        this.Notification = Notification;
    }

    public SimpleNotify Clone()
    {
        var writer = new com.dordevik.simple.Final.FBE.SimpleNotifyModel();
        writer.Serialize(this);
        var reader = new com.dordevik.simple.Final.FBE.SimpleNotifyModel();
        reader.Attach(writer.Buffer);
        reader.Deserialize(out var clone);
        return clone;
    }

    public int CompareTo(object other)
    {
        int result = 0;
        return result;
    }

    public int CompareTo(SimpleNotify other)
    {
        int result = 0;
        return result;
    }

    public override bool Equals(object other)
    {
        if (!(other is SimpleNotify))
            return false;
        return true;
    }

    public bool Equals(SimpleNotify other)
    {
        return true;
    }

    public override int GetHashCode()
    {
        int hash = 17;
        return hash;
    }
    public static bool operator ==(SimpleNotify lhs, SimpleNotify rhs) => lhs.Equals(rhs);
    public static bool operator !=(SimpleNotify lhs, SimpleNotify rhs) => !(lhs == rhs);

    public override string ToString()
    {
        var builder = new System.Text.StringBuilder();
        builder.Append("SimpleNotify(");
        builder.Append("Notification=");
        // A null value prints bare and an empty one prints quoted, so SimpleNotify(null) gives
        // SimpleNotify(Notification=null) while Default gives SimpleNotify(Notification="").
        if (Notification != null)
            builder.Append($"\"{Notification}\"");
        else
            builder.Append("null");
        builder.Append(")");
        return builder.ToString();
    }

    public static com.dordevik.FBE.Final.FieldModelValueType<SimpleNotify> CreateFieldModel(com.dordevik.FBE.Final.Buffer buffer, long offset)
    {
        return new com.dordevik.simple.Final.FBE.FieldModelSimpleNotify(buffer, offset);
    }
}
