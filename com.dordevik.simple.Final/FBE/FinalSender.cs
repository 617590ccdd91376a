/*
 * Encodes outgoing messages of eight types into a shared buffer and passes them to the base
 * sender. Each typed Send calls its SendListener overload with this as the listener. That overload
 * serializes the value through the matching final model, checks the result in debug builds,
 * optionally logs its text, and hands the serialized size to SendSerialized. The untyped
 * Send(object) picks the typed path by pattern matching and returns 0 for anything it does not
 * recognize. All eight models are built over the base's Buffer, so they all write into the same
 * storage.
 */
using System;

using com.dordevik.FBE.Final;
using Buffer = com.dordevik.FBE.Final.Buffer;

namespace com.dordevik.simple.Final.FBE
{
/// <summary>
/// Implements IFinalSenderListener itself and passes this from each Send. Log output therefore goes
/// to this instance unless a caller supplies another listener through SendListener.
/// </summary>
public class FinalSender : com.dordevik.FBE.Final.Sender, IFinalSenderListener
{
    /// <summary>
    /// Public so callers can reach the models directly. Each is bound at construction to the Buffer
    /// the base exposes.
    /// </summary>
    public readonly SimpleRequestFinalModel SimpleRequestModel;
    public readonly SimpleResponseFinalModel SimpleResponseModel;
    public readonly SimpleRejectFinalModel SimpleRejectModel;
    public readonly SimpleNotifyFinalModel SimpleNotifyModel;
    public readonly DisconnectRequestFinalModel DisconnectRequestModel;
    public readonly NewMdNotifyFinalModel NewMdNotifyModel;
    public readonly GetSymbolRequestFinalModel GetSymbolRequestModel;
    public readonly GetSymbolResponseFinalModel GetSymbolResponseModel;

    /// <summary>
    /// Both constructors bind every model to Buffer after the base constructor has run, so the
    /// models see the buffer the base set up. This one passes no buffer of its own.
    /// </summary>
    public FinalSender() : base(true)
    {
        SimpleRequestModel = new SimpleRequestFinalModel(Buffer);
        SimpleResponseModel = new SimpleResponseFinalModel(Buffer);
        SimpleRejectModel = new SimpleRejectFinalModel(Buffer);
        SimpleNotifyModel = new SimpleNotifyFinalModel(Buffer);
        DisconnectRequestModel = new DisconnectRequestFinalModel(Buffer);
        NewMdNotifyModel = new NewMdNotifyFinalModel(Buffer);
        GetSymbolRequestModel = new GetSymbolRequestFinalModel(Buffer);
        GetSymbolResponseModel = new GetSymbolResponseFinalModel(Buffer);
    }

    /// <summary>
    /// Identical model setup, but the base is given the caller's buffer first.
    /// </summary>
    public FinalSender(Buffer buffer) : base(buffer, true)
    {
        SimpleRequestModel = new SimpleRequestFinalModel(Buffer);
        SimpleResponseModel = new SimpleResponseFinalModel(Buffer);
        SimpleRejectModel = new SimpleRejectFinalModel(Buffer);
        SimpleNotifyModel = new SimpleNotifyFinalModel(Buffer);
        DisconnectRequestModel = new DisconnectRequestFinalModel(Buffer);
        NewMdNotifyModel = new NewMdNotifyFinalModel(Buffer);
        GetSymbolRequestModel = new GetSymbolRequestFinalModel(Buffer);
        GetSymbolResponseModel = new GetSymbolResponseFinalModel(Buffer);
    }

    /// <summary>
    /// Untyped entry point. Because the argument's static type is object, it goes through the
    /// pattern-matching dispatcher below rather than a typed overload.
    /// </summary>
    public long Send(object obj) { return SendListener(this, obj); }

    /// <summary>
    /// Each case binds value with its concrete type, so the inner SendListener call resolves to the
    /// typed overload instead of recursing here. The when guard also requires FBEType to equal the
    /// type's constant. A null obj matches no type pattern, so Send(null) falls to default and
    /// returns 0, as does any other type.
    /// </summary>
    public long SendListener(IFinalSenderListener listener, object obj)
    {
        switch (obj)
        {
            case SimpleRequest value when value.FBEType == SimpleRequest.FBETypeConst:
                return SendListener(listener, value);
            case SimpleResponse value when value.FBEType == SimpleResponse.FBETypeConst:
                return SendListener(listener, value);
            case SimpleReject value when value.FBEType == SimpleReject.FBETypeConst:
                return SendListener(listener, value);
            case SimpleNotify value when value.FBEType == SimpleNotify.FBETypeConst:
                return SendListener(listener, value);
            case DisconnectRequest value when value.FBEType == DisconnectRequest.FBETypeConst:
                return SendListener(listener, value);
            case NewMdNotify value when value.FBEType == NewMdNotify.FBETypeConst:
                return SendListener(listener, value);
            case GetSymbolRequest value when value.FBEType == GetSymbolRequest.FBETypeConst:
                return SendListener(listener, value);
            case GetSymbolResponse value when value.FBEType == GetSymbolResponse.FBETypeConst:
                return SendListener(listener, value);
            default:
                // 0 signals that nothing was serialized or sent.
                return 0;
        }
    }

    public long Send(SimpleRequest value) { return SendListener(this, value); }
    public long SendListener(IFinalSenderListener listener, SimpleRequest value)
    {
        // Serialize writes the value into the shared buffer through this model and returns its
        // size. In release builds a non-positive size is not caught and is passed on as is.
        var serializedSize = SimpleRequestModel.Serialize(value);
        System.Diagnostics.Debug.Assert((serializedSize > 0), "com.dordevik.simple.Final.SimpleRequest serialization failed!");
        // Verify checks the bytes just written, so it must follow Serialize. Because it sits
        // inside Debug.Assert, it is not called at all outside debug builds.
        System.Diagnostics.Debug.Assert(SimpleRequestModel.Verify(), "com.dordevik.simple.Final.SimpleRequest validation failed!");

        // The log text comes from the value, not from the buffer, and is produced only while the
        // base Logging flag is on.
        if (Logging)
        {
            var str = value.ToString();
            listener.OnSendLog(str);
        }

        // Only the size is passed on, since the bytes are already in the shared buffer. The return
        // of SendSerialized becomes the result of Send.
        return SendSerialized(listener, serializedSize);
    }
    /// <summary>
    /// Each remaining overload follows the same serialize, verify, log and send order with its own
    /// model.
    /// </summary>
    public long Send(SimpleResponse value) { return SendListener(this, value); }
    public long SendListener(IFinalSenderListener listener, SimpleResponse value)
    {
        var serializedSize = SimpleResponseModel.Serialize(value);
        System.Diagnostics.Debug.Assert((serializedSize > 0), "com.dordevik.simple.Final.SimpleResponse serialization failed!");
        System.Diagnostics.Debug.Assert(SimpleResponseModel.Verify(), "com.dordevik.simple.Final.SimpleResponse validation failed!");

        if (Logging)
        {
            var str = value.ToString();
            listener.OnSendLog(str);
        }

        return SendSerialized(listener, serializedSize);
    }
    public long Send(SimpleReject value) { return SendListener(this, value); }
    public long SendListener(IFinalSenderListener listener, SimpleReject value)
    {
        var serializedSize = SimpleRejectModel.Serialize(value);
        System.Diagnostics.Debug.Assert((serializedSize > 0), "com.dordevik.simple.Final.SimpleReject serialization failed!");
        System.Diagnostics.Debug.Assert(SimpleRejectModel.Verify(), "com.dordevik.simple.Final.SimpleReject validation failed!");

        if (Logging)
        {
            var str = value.ToString();
            listener.OnSendLog(str);
        }

        return SendSerialized(listener, serializedSize);
    }
    public long Send(SimpleNotify value) { return SendListener(this, value); }
    public long SendListener(IFinalSenderListener listener, SimpleNotify value)
    {
        var serializedSize = SimpleNotifyModel.Serialize(value);
        System.Diagnostics.Debug.Assert((serializedSize > 0), "com.dordevik.simple.Final.SimpleNotify serialization failed!");
        System.Diagnostics.Debug.Assert(SimpleNotifyModel.Verify(), "com.dordevik.simple.Final.SimpleNotify validation failed!");

        if (Logging)
        {
            var str = value.ToString();
            listener.OnSendLog(str);
        }

        return SendSerialized(listener, serializedSize);
    }
    public long Send(DisconnectRequest value) { return SendListener(this, value); }
    public long SendListener(IFinalSenderListener listener, DisconnectRequest value)
    {
        var serializedSize = DisconnectRequestModel.Serialize(value);
        System.Diagnostics.Debug.Assert((serializedSize > 0), "com.dordevik.simple.Final.DisconnectRequest serialization failed!");
        System.Diagnostics.Debug.Assert(DisconnectRequestModel.Verify(), "com.dordevik.simple.Final.DisconnectRequest validation failed!");

        if (Logging)
        {
            var str = value.ToString();
            listener.OnSendLog(str);
        }

        return SendSerialized(listener, serializedSize);
    }
    public long Send(NewMdNotify value) { return SendListener(this, value); }
    public long SendListener(IFinalSenderListener listener, NewMdNotify value)
    {
        var serializedSize = NewMdNotifyModel.Serialize(value);
        System.Diagnostics.Debug.Assert((serializedSize > 0), "com.dordevik.simple.Final.NewMdNotify serialization failed!");
        System.Diagnostics.Debug.Assert(NewMdNotifyModel.Verify(), "com.dordevik.simple.Final.NewMdNotify validation failed!");

        if (Logging)
        {
            var str = value.ToString();
            listener.OnSendLog(str);
        }

        return SendSerialized(listener, serializedSize);
    }
    public long Send(GetSymbolRequest value) { return SendListener(this, value); }
    public long SendListener(IFinalSenderListener listener, GetSymbolRequest value)
    {
        var serializedSize = GetSymbolRequestModel.Serialize(value);
        System.Diagnostics.Debug.Assert((serializedSize > 0), "com.dordevik.simple.Final.GetSymbolRequest serialization failed!");
        System.Diagnostics.Debug.Assert(GetSymbolRequestModel.Verify(), "com.dordevik.simple.Final.GetSymbolRequest validation failed!");

        if (Logging)
        {
            var str = value.ToString();
            listener.OnSendLog(str);
        }

        return SendSerialized(listener, serializedSize);
    }
    public long Send(GetSymbolResponse value) { return SendListener(this, value); }
    public long SendListener(IFinalSenderListener listener, GetSymbolResponse value)
    {
        var serializedSize = GetSymbolResponseModel.Serialize(value);
        System.Diagnostics.Debug.Assert((serializedSize > 0), "com.dordevik.simple.Final.GetSymbolResponse serialization failed!");
        System.Diagnostics.Debug.Assert(GetSymbolResponseModel.Verify(), "com.dordevik.simple.Final.GetSymbolResponse validation failed!");

        if (Logging)
        {
            var str = value.ToString();
            listener.OnSendLog(str);
        }

        return SendSerialized(listener, serializedSize);
    }
}
} // namespace com.dordevik.simple.Final.FBE
