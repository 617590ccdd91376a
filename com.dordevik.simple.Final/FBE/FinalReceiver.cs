/*
 * Decodes incoming messages of eight types and hands each one to a listener. The base receiver
 * calls OnReceive with a type id and a byte region. OnReceiveListener switches on that id,
 * attaches the matching final model to the bytes at the offset, deserializes into a per-type
 * cached field, optionally logs the value's text, and passes the value to the listener's typed
 * OnReceive. The models and cached values are created once in the constructors and reused for
 * every message, so the receiver keeps state between calls. IFinalReceiverListener supplies empty
 * default handlers, so a listener implements only the types it needs.
 */
using System;

using com.dordevik.FBE.Final;
using Buffer = com.dordevik.FBE.Final.Buffer;

namespace com.dordevik.simple.Final.FBE
{
/// <summary>
/// Callback set with one OnReceive overload per message type. Each default body does nothing, so a
/// message whose type has no handler of its own is still decoded and then dropped.
/// </summary>
public interface IFinalReceiverListener : IReceiverListener {
    public void OnReceive(SimpleRequest value) {}
    public void OnReceive(SimpleResponse value) {}
    public void OnReceive(SimpleReject value) {}
    public void OnReceive(SimpleNotify value) {}
    public void OnReceive(DisconnectRequest value) {}
    public void OnReceive(NewMdNotify value) {}
    public void OnReceive(GetSymbolRequest value) {}
    public void OnReceive(GetSymbolResponse value) {}
}
/// <summary>
/// Acts as its own listener: OnReceive passes this, so decoded values reach this instance through
/// the interface, and calls land in the empty default bodies unless an implementation is supplied
/// for the interface.
/// </summary>
public class FinalReceiver : com.dordevik.FBE.Final.Receiver, IFinalReceiverListener
{
    /// <summary>
    /// Last value decoded for each type, starting as that type's Default. The out argument of
    /// Deserialize overwrites the field on every matching message.
    /// </summary>
    private SimpleRequest SimpleRequestValue;
    private SimpleResponse SimpleResponseValue;
    private SimpleReject SimpleRejectValue;
    private SimpleNotify SimpleNotifyValue;
    private DisconnectRequest DisconnectRequestValue;
    private NewMdNotify NewMdNotifyValue;
    private GetSymbolRequest GetSymbolRequestValue;
    private GetSymbolResponse GetSymbolResponseValue;

    /// <summary>
    /// One reusable final model per type, created without a buffer and attached to the incoming
    /// bytes anew for each message.
    /// </summary>
    private readonly SimpleRequestFinalModel SimpleRequestModel;
    private readonly SimpleResponseFinalModel SimpleResponseModel;
    private readonly SimpleRejectFinalModel SimpleRejectModel;
    private readonly SimpleNotifyFinalModel SimpleNotifyModel;
    private readonly DisconnectRequestFinalModel DisconnectRequestModel;
    private readonly NewMdNotifyFinalModel NewMdNotifyModel;
    private readonly GetSymbolRequestFinalModel GetSymbolRequestModel;
    private readonly GetSymbolResponseFinalModel GetSymbolResponseModel;

    /// <summary>
    /// Both constructors set up the same eight value and model pairs. This one passes no buffer to
    /// the base, only true.
    /// </summary>
    public FinalReceiver() : base(true)
    {
        SimpleRequestValue = SimpleRequest.Default;
        SimpleRequestModel = new SimpleRequestFinalModel();
        SimpleResponseValue = SimpleResponse.Default;
        SimpleResponseModel = new SimpleResponseFinalModel();
        SimpleRejectValue = SimpleReject.Default;
        SimpleRejectModel = new SimpleRejectFinalModel();
        SimpleNotifyValue = SimpleNotify.Default;
        SimpleNotifyModel = new SimpleNotifyFinalModel();
        DisconnectRequestValue = DisconnectRequest.Default;
        DisconnectRequestModel = new DisconnectRequestFinalModel();
        NewMdNotifyValue = NewMdNotify.Default;
        NewMdNotifyModel = new NewMdNotifyFinalModel();
        GetSymbolRequestValue = GetSymbolRequest.Default;
        GetSymbolRequestModel = new GetSymbolRequestFinalModel();
        GetSymbolResponseValue = GetSymbolResponse.Default;
        GetSymbolResponseModel = new GetSymbolResponseFinalModel();
    }

    /// <summary>
    /// Same setup as the parameterless constructor, but the base is given the caller's buffer.
    /// </summary>
    public FinalReceiver(Buffer buffer) : base(buffer, true)
    {
        SimpleRequestValue = SimpleRequest.Default;
        SimpleRequestModel = new SimpleRequestFinalModel();
        SimpleResponseValue = SimpleResponse.Default;
        SimpleResponseModel = new SimpleResponseFinalModel();
        SimpleRejectValue = SimpleReject.Default;
        SimpleRejectModel = new SimpleRejectFinalModel();
        SimpleNotifyValue = SimpleNotify.Default;
        SimpleNotifyModel = new SimpleNotifyFinalModel();
        DisconnectRequestValue = DisconnectRequest.Default;
        DisconnectRequestModel = new DisconnectRequestFinalModel();
        NewMdNotifyValue = NewMdNotify.Default;
        NewMdNotifyModel = new NewMdNotifyFinalModel();
        GetSymbolRequestValue = GetSymbolRequest.Default;
        GetSymbolRequestModel = new GetSymbolRequestFinalModel();
        GetSymbolResponseValue = GetSymbolResponse.Default;
        GetSymbolResponseModel = new GetSymbolResponseFinalModel();
    }

    /// <summary>
    /// Entry point for each incoming message. It routes to OnReceiveListener with this as the
    /// listener and returns its result to the caller.
    /// </summary>
    internal override bool OnReceive(long type, byte[] buffer, long offset, long size) { return OnReceiveListener(this, type, buffer, offset, size); }
    /// <summary>
    /// Returns true when the type id is one of the eight handled types and false otherwise.
    /// </summary>
    internal bool OnReceiveListener(IFinalReceiverListener listener, long type, byte[] buffer, long offset, long size)
    {
        switch (type)
        {
            case SimpleRequest.FBETypeConst:
            {
                // Attach must come before Verify and Deserialize, since both read the model's view
                // of buffer starting at offset.
                SimpleRequestModel.Attach(buffer, offset);
                // Debug.Assert is removed outside debug builds together with its argument, so
                // Verify runs only there, and release builds deserialize without this check.
                System.Diagnostics.Debug.Assert(SimpleRequestModel.Verify(), "com.dordevik.simple.Final.SimpleRequest validation failed!");
                // Deserialize runs in every build and writes its result into the cached field. It
                // returns a size that the next assert expects to be positive.
                var deserializedSize = SimpleRequestModel.Deserialize(out SimpleRequestValue);
                System.Diagnostics.Debug.Assert((deserializedSize > 0), "com.dordevik.simple.Final.SimpleRequest deserialization failed!");

                // Logging is a base-class flag. The string is built only while the flag is on, so
                // ToString costs nothing otherwise.
                if (Logging)
                {
                    var str = SimpleRequestValue.ToString();
                    listener.OnReceiveLog(str);
                }

                // The handler runs after logging, so the log line comes before any effect of the
                // handler. Returning true tells the caller the type was recognized.
                listener.OnReceive(SimpleRequestValue);
                return true;
            }
            // Each remaining case repeats the same attach, verify, deserialize, log and dispatch
            // steps with its own model and cached field.
            case SimpleResponse.FBETypeConst:
            {
                SimpleResponseModel.Attach(buffer, offset);
                System.Diagnostics.Debug.Assert(SimpleResponseModel.Verify(), "com.dordevik.simple.Final.SimpleResponse validation failed!");
                var deserializedSize = SimpleResponseModel.Deserialize(out SimpleResponseValue);
                System.Diagnostics.Debug.Assert((deserializedSize > 0), "com.dordevik.simple.Final.SimpleResponse deserialization failed!");

                if (Logging)
                {
                    var str = SimpleResponseValue.ToString();
                    listener.OnReceiveLog(str);
                }

                listener.OnReceive(SimpleResponseValue);
                return true;
            }
            case SimpleReject.FBETypeConst:
            {
                SimpleRejectModel.Attach(buffer, offset);
                System.Diagnostics.Debug.Assert(SimpleRejectModel.Verify(), "com.dordevik.simple.Final.SimpleReject validation failed!");
                var deserializedSize = SimpleRejectModel.Deserialize(out SimpleRejectValue);
                System.Diagnostics.Debug.Assert((deserializedSize > 0), "com.dordevik.simple.Final.SimpleReject deserialization failed!");

                if (Logging)
                {
                    var str = SimpleRejectValue.ToString();
                    listener.OnReceiveLog(str);
                }

                listener.OnReceive(SimpleRejectValue);
                return true;
            }
            case SimpleNotify.FBETypeConst:
            {
                SimpleNotifyModel.Attach(buffer, offset);
                System.Diagnostics.Debug.Assert(SimpleNotifyModel.Verify(), "com.dordevik.simple.Final.SimpleNotify validation failed!");
                var deserializedSize = SimpleNotifyModel.Deserialize(out SimpleNotifyValue);
                System.Diagnostics.Debug.Assert((deserializedSize > 0), "com.dordevik.simple.Final.SimpleNotify deserialization failed!");

                if (Logging)
                {
                    var str = SimpleNotifyValue.ToString();
                    listener.OnReceiveLog(str);
                }

                listener.OnReceive(SimpleNotifyValue);
                return true;
            }
            case DisconnectRequest.FBETypeConst:
            {
                DisconnectRequestModel.Attach(buffer, offset);
                System.Diagnostics.Debug.Assert(DisconnectRequestModel.Verify(), "com.dordevik.simple.Final.DisconnectRequest validation failed!");
                var deserializedSize = DisconnectRequestModel.Deserialize(out DisconnectRequestValue);
                System.Diagnostics.Debug.Assert((deserializedSize > 0), "com.dordevik.simple.Final.DisconnectRequest deserialization failed!");

                if (Logging)
                {
                    var str = DisconnectRequestValue.ToString();
                    listener.OnReceiveLog(str);
                }

                listener.OnReceive(DisconnectRequestValue);
                return true;
            }
            case NewMdNotify.FBETypeConst:
            {
                NewMdNotifyModel.Attach(buffer, offset);
                System.Diagnostics.Debug.Assert(NewMdNotifyModel.Verify(), "com.dordevik.simple.Final.NewMdNotify validation failed!");
                var deserializedSize = NewMdNotifyModel.Deserialize(out NewMdNotifyValue);
                System.Diagnostics.Debug.Assert((deserializedSize > 0), "com.dordevik.simple.Final.NewMdNotify deserialization failed!");

                if (Logging)
                {
                    var str = NewMdNotifyValue.ToString();
                    listener.OnReceiveLog(str);
                }

                listener.OnReceive(NewMdNotifyValue);
                return true;
            }
            case GetSymbolRequest.FBETypeConst:
            {
                GetSymbolRequestModel.Attach(buffer, offset);
                System.Diagnostics.Debug.Assert(GetSymbolRequestModel.Verify(), "com.dordevik.simple.Final.GetSymbolRequest validation failed!");
                var deserializedSize = GetSymbolRequestModel.Deserialize(out GetSymbolRequestValue);
                System.Diagnostics.Debug.Assert((deserializedSize > 0), "com.dordevik.simple.Final.GetSymbolRequest deserialization failed!");

                if (Logging)
                {
                    var str = GetSymbolRequestValue.ToString();
                    listener.OnReceiveLog(str);
                }

                listener.OnReceive(GetSymbolRequestValue);
                return true;
            }
            case GetSymbolResponse.FBETypeConst:
            {
                GetSymbolResponseModel.Attach(buffer, offset);
                System.Diagnostics.Debug.Assert(GetSymbolResponseModel.Verify(), "com.dordevik.simple.Final.GetSymbolResponse validation failed!");
                var deserializedSize = GetSymbolResponseModel.Deserialize(out GetSymbolResponseValue);
                System.Diagnostics.Debug.Assert((deserializedSize > 0), "com.dordevik.simple.Final.GetSymbolResponse deserialization failed!");

                if (Logging)
                {
                    var str = GetSymbolResponseValue.ToString();
                    listener.OnReceiveLog(str);
                }

                listener.OnReceive(GetSymbolResponseValue);
                return true;
            }
            // Unknown type ids are not decoded and leave every cached value unchanged. Returning
            // false lets the caller tell an unhandled message from a handled one.
            default:
                return false;
        }
    }
}
} // namespace com.dordevik.simple.Final.FBE
