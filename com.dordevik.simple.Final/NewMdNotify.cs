/*
 * Carries a ushort symbolkey with ask and bid as doubles, tagged with type number 6 for the binary
 * format; id always returns Guid.Empty. Clone copies through a NewMdNotifyModel round trip, and
 * ToString prints all three fields.
 */
using System.Globalization;
using com.dordevik.simple.Final.FBE;

namespace com.dordevik.simple.Final;

public struct NewMdNotify : System.IComparable, System.IComparable<NewMdNotify>, System.IEquatable<NewMdNotify>
{
    public ushort symbolkey;
    public double ask;
    public double bid;

    public const long FBETypeConst = 6;
    public System.Guid id => System.Guid.Empty;
    public long FBEType => FBETypeConst;

    /// <summary>
    /// All three fields are zero.
    /// </summary>
    public static NewMdNotify Default => new NewMdNotify { symbolkey = 0, ask = 0, bid = 0 };

    /// <summary>
    /// Stores the values as given, with no range checks.
    /// </summary>
    public NewMdNotify(ushort symbolkey, double ask, double bid)
    {
        this.symbolkey = symbolkey;
        this.ask = ask;
        this.bid = bid;
    }

    public NewMdNotify Clone()
    {
        var writer = new com.dordevik.simple.Final.FBE.NewMdNotifyModel();
        writer.Serialize(this);
        var reader = new com.dordevik.simple.Final.FBE.NewMdNotifyModel();
        reader.Attach(writer.Buffer);
        reader.Deserialize(out var clone);
        return clone;
    }

    public int CompareTo(object other)
    {
        int result = 0;
        return result;
    }

    public int CompareTo(NewMdNotify other)
    {
        int result = 0;
        return result;
    }

    public override bool Equals(object other)
    {
        if (!(other is NewMdNotify))
            return false;
        return true;
    }

    public bool Equals(NewMdNotify other)
    {
        return true;
    }

    public override int GetHashCode()
    {
        int hash = 17;
        return hash;
    }
    public static bool operator ==(NewMdNotify lhs, NewMdNotify rhs) => lhs.Equals(rhs);
    public static bool operator !=(NewMdNotify lhs, NewMdNotify rhs) => !(lhs == rhs);

    public override string ToString()
    {
        var builder = new System.Text.StringBuilder();
        builder.Append("NewMdNotify(");
        builder.Append("symbolkey=");
        builder.Append(symbolkey);
        builder.Append(",ask=");
        // InvariantCulture keeps the decimal separator a period whatever the current culture, so
        // NewMdNotify(3, 1.25, 1.2) always prints NewMdNotify(symbolkey=3,ask=1.25,bid=1.2).
        builder.Append(ask.ToString(CultureInfo.InvariantCulture));
        builder.Append(",bid=");
        builder.Append(bid.ToString(CultureInfo.InvariantCulture));
        builder.Append(")");
        return builder.ToString();
    }

    public static com.dordevik.FBE.Final.FieldModelValueType<NewMdNotify> CreateFieldModel(com.dordevik.FBE.Final.Buffer buffer, long offset)
    {
        return new com.dordevik.simple.Final.FBE.FieldModelNewMdNotify(buffer, offset);
    }
}
