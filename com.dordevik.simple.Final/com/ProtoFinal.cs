#pragma warning disable CS0108

using System;

namespace com{namespace dordevik{namespace simple{namespace Final{namespace FBE
{

/// <summary>
/// Sender based on FBE.Sender
/// </summary>
public class Sender : com.dordevik.FBE.Final.Sender, ISenderListener
{
    /// <summary>
    /// Model objects
    /// </summary>
    public readonly SimpleRequestModel  SimpleRequestModel;
    /// <summary>
    /// All eight models are built over the sender's single Buffer, so each Serialize writes into
    /// the same storage, and a send must finish before the next one starts.
    /// </summary>
    public readonly SimpleResponseModel SimpleResponseModel;
    public readonly SimpleRejectModel   SimpleRejectModel;
    public readonly SimpleNotifyModel   SimpleNotifyModel;
    public readonly DisconnectRequestModel DisconnectRequestModel;
    public readonly NewMdNotifyModel    NewMdNotifyModel;
    public readonly GetSymbolRequestModel GetSymbolRequestModel;
    public readonly GetSymbolResponseModel GetSymbolResponseModel;

    /// <summary>
    /// Initialize a sender
    /// </summary>
    public Sender() : base(false)
    {
        // The models are handed the inherited Buffer rather than fresh ones, so SendSerialized
        // reads exactly the bytes the model has just written.
        this.SimpleRequestModel = new SimpleRequestModel(Buffer);
        this.SimpleResponseModel = new SimpleResponseModel(Buffer);
        this.SimpleRejectModel = new SimpleRejectModel(Buffer);
        this.SimpleNotifyModel = new SimpleNotifyModel(Buffer);
        this.DisconnectRequestModel = new DisconnectRequestModel(Buffer);
        this.NewMdNotifyModel = new NewMdNotifyModel(Buffer);
        this.GetSymbolRequestModel = new GetSymbolRequestModel(Buffer);
        this.GetSymbolResponseModel = new GetSymbolResponseModel(Buffer);
    }
    /// <summary>
    /// Initialize a sender with a given buffer
    /// </summary>
    /// <param name="buffer">Buffer</param>
    public Sender(com.dordevik.FBE.Final.Buffer buffer) : base(buffer, false)
    {
        // Same wiring as the default constructor, except that the base class now wraps the
        // caller's buffer, so the serialized bytes land in storage the caller also holds.
        this.SimpleRequestModel = new SimpleRequestModel(Buffer);
        this.SimpleResponseModel = new SimpleResponseModel(Buffer);
        this.SimpleRejectModel = new SimpleRejectModel(Buffer);
        this.SimpleNotifyModel = new SimpleNotifyModel(Buffer);
        this.DisconnectRequestModel = new DisconnectRequestModel(Buffer);
        this.NewMdNotifyModel = new NewMdNotifyModel(Buffer);
        this.GetSymbolRequestModel = new GetSymbolRequestModel(Buffer);
        this.GetSymbolResponseModel = new GetSymbolResponseModel(Buffer);
    }

    /// <summary>
    /// Send the value
    /// </summary>
    /// <param name="obj">Value to send</param>
    /// <returns>Size of sent data</returns>
    public long Send(object obj)
    {
        // Passes this sender as its own listener, so send-side logging goes to this instance's
        // OnSendLog unless SendListener is called with another listener.
        return SendListener(this, obj);
    }
    /// <summary>
    /// Send the value for a given listener
    /// </summary>
    /// <param name="listener">Sender listener</param>
    /// <param name="obj">Value to send</param>
    /// <returns>Size of sent data</returns>
    public long SendListener(ISenderListener listener, object obj)
    {
        // Dispatch needs both the runtime type and a matching FBEType, so a subclass or a value
        // reporting a different type id falls through every case.
        switch (obj)
        {
            // The cast value1 has the static type SimpleRequest, so the call binds to the typed
            // overload below and does not recurse into this object overload.
            case SimpleRequest value1 when (value1).FBEType == SimpleRequestModel.FBEType: return SendListener(listener, value1);
            case SimpleResponse value2 when (value2).FBEType == SimpleResponseModel.FBEType: return SendListener(listener, value2);
            case SimpleReject value3 when (value3).FBEType == SimpleRejectModel.FBEType: return SendListener(listener, value3);
            case SimpleNotify value4 when (value4).FBEType == SimpleNotifyModel.FBEType: return SendListener(listener, value4);
            case DisconnectRequest value5 when (value5).FBEType == DisconnectRequestModel.FBEType: return SendListener(listener, value5);
            case NewMdNotify value6 when (value6).FBEType == NewMdNotifyModel.FBEType: return SendListener(listener, value6);
            case GetSymbolRequest value7 when (value7).FBEType == GetSymbolRequestModel.FBEType: return SendListener(listener, value7);
            case GetSymbolResponse value8 when (value8).FBEType == GetSymbolResponseModel.FBEType: return SendListener(listener, value8);
        }
        // An unmatched object or a null sends nothing and returns 0, which callers cannot tell
        // apart from an empty send by size alone.
        return 0;
    }

    /// <summary>
    /// Send the value
    /// </summary>
    /// <param name="value">Value to send</param>
    /// <returns>Size of sent data</returns>
    public long Send(com.dordevik.simple.Final.SimpleRequest value)
    {
        return SendListener(this, value);
    }
    /// <summary>
    /// Send the value for a given listener
    /// </summary>
    /// <param name="listener">Sender listener</param>
    /// <param name="value">Value to send</param>
    /// <returns>Size of sent data</returns>
    public long SendListener(ISenderListener listener, com.dordevik.simple.Final.SimpleRequest value)
    {
        // Serialize the value into the FBE stream
        long serialized = SimpleRequestModel.Serialize(value);
        // These checks exist only in Debug builds; in Release a failed or invalid serialization
        // still goes on to SendSerialized with whatever size was returned.
        System.Diagnostics.Debug.Assert((serialized > 0), "com.dordevik.simple.Final.SimpleRequest serialization failed!");
        // Verify rereads the bytes just written, which catches a model that wrote a size or offset
        // inconsistent with its own layout.
        System.Diagnostics.Debug.Assert(SimpleRequestModel.Verify(), "com.dordevik.simple.Final.SimpleRequest validation failed!");

        // Log the value
        if (Logging)
        {
            // ToString runs only when Logging is on, so formatting cost is paid only while
            // logging.
            string message = value.ToString();
            // The log call comes after serialization and before the send, so a listener sees the
            // message even if the send itself then fails.
            listener.OnSendLog(message);
        }

        // Send the serialized value
        return SendSerialized(listener, serialized);
    }
    /// <summary>
    /// Send the value
    /// </summary>
    /// <param name="value">Value to send</param>
    /// <returns>Size of sent data</returns>
    public long Send(com.dordevik.simple.Final.SimpleResponse value)
    {
        return SendListener(this, value);
    }
    /// <summary>
    /// Send the value for a given listener
    /// </summary>
    /// <param name="listener">Sender listener</param>
    /// <param name="value">Value to send</param>
    /// <returns>Size of sent data</returns>
    public long SendListener(ISenderListener listener, com.dordevik.simple.Final.SimpleResponse value)
    {
        // Serialize the value into the FBE stream
        long serialized = SimpleResponseModel.Serialize(value);
        // Debug-only checks, as in the SimpleRequest overload; Release builds send without them.
        System.Diagnostics.Debug.Assert((serialized > 0), "com.dordevik.simple.Final.SimpleResponse serialization failed!");
        System.Diagnostics.Debug.Assert(SimpleResponseModel.Verify(), "com.dordevik.simple.Final.SimpleResponse validation failed!");

        // Log the value
        if (Logging)
        {
            string message = value.ToString();
            listener.OnSendLog(message);
        }

        // Send the serialized value
        return SendSerialized(listener, serialized);
    }
    /// <summary>
    /// Send the value
    /// </summary>
    /// <param name="value">Value to send</param>
    /// <returns>Size of sent data</returns>
    public long Send(com.dordevik.simple.Final.SimpleReject value)
    {
        return SendListener(this, value);
    }
    /// <summary>
    /// Send the value for a given listener
    /// </summary>
    /// <param name="listener">Sender listener</param>
    /// <param name="value">Value to send</param>
    /// <returns>Size of sent data</returns>
    public long SendListener(ISenderListener listener, com.dordevik.simple.Final.SimpleReject value)
    {
        // Serialize the value into the FBE stream
        long serialized = SimpleRejectModel.Serialize(value);
        // Debug-only checks, as in the SimpleRequest overload; Release builds send without them.
        System.Diagnostics.Debug.Assert((serialized > 0), "com.dordevik.simple.Final.SimpleReject serialization failed!");
        System.Diagnostics.Debug.Assert(SimpleRejectModel.Verify(), "com.dordevik.simple.Final.SimpleReject validation failed!");

        // Log the value
        if (Logging)
        {
            string message = value.ToString();
            listener.OnSendLog(message);
        }

        // Send the serialized value
        return SendSerialized(listener, serialized);
    }
    /// <summary>
    /// Send the value
    /// </summary>
    /// <param name="value">Value to send</param>
    /// <returns>Size of sent data</returns>
    public long Send(com.dordevik.simple.Final.SimpleNotify value)
    {
        return SendListener(this, value);
    }
    /// <summary>
    /// Send the value for a given listener
    /// </summary>
    /// <param name="listener">Sender listener</param>
    /// <param name="value">Value to send</param>
    /// <returns>Size of sent data</returns>
    public long SendListener(ISenderListener listener, com.dordevik.simple.Final.SimpleNotify value)
    {
        // Serialize the value into the FBE stream
        long serialized = SimpleNotifyModel.Serialize(value);
        // Debug-only checks, as in the SimpleRequest overload; Release builds send without them.
        System.Diagnostics.Debug.Assert((serialized > 0), "com.dordevik.simple.Final.SimpleNotify serialization failed!");
        System.Diagnostics.Debug.Assert(SimpleNotifyModel.Verify(), "com.dordevik.simple.Final.SimpleNotify validation failed!");

        // Log the value
        if (Logging)
        {
            string message = value.ToString();
            listener.OnSendLog(message);
        }

        // Send the serialized value
        return SendSerialized(listener, serialized);
    }
    /// <summary>
    /// Send the value
    /// </summary>
    /// <param name="value">Value to send</param>
    /// <returns>Size of sent data</returns>
    public long Send(com.dordevik.simple.Final.DisconnectRequest value)
    {
        return SendListener(this, value);
    }
    /// <summary>
    /// Send the value for a given listener
    /// </summary>
    /// <param name="listener">Sender listener</param>
    /// <param name="value">Value to send</param>
    /// <returns>Size of sent data</returns>
    public long SendListener(ISenderListener listener, com.dordevik.simple.Final.DisconnectRequest value)
    {
        // Serialize the value into the FBE stream
        long serialized = DisconnectRequestModel.Serialize(value);
        // Debug-only checks, as in the SimpleRequest overload; Release builds send without them.
        System.Diagnostics.Debug.Assert((serialized > 0), "com.dordevik.simple.Final.DisconnectRequest serialization failed!");
        System.Diagnostics.Debug.Assert(DisconnectRequestModel.Verify(), "com.dordevik.simple.Final.DisconnectRequest validation failed!");

        // Log the value
        if (Logging)
        {
            string message = value.ToString();
            listener.OnSendLog(message);
        }

        // Send the serialized value
        return SendSerialized(listener, serialized);
    }
    /// <summary>
    /// Send the value
    /// </summary>
    /// <param name="value">Value to send</param>
    /// <returns>Size of sent data</returns>
    public long Send(com.dordevik.simple.Final.NewMdNotify value)
    {
        return SendListener(this, value);
    }
    /// <summary>
    /// Send the value for a given listener
    /// </summary>
    /// <param name="listener">Sender listener</param>
    /// <param name="value">Value to send</param>
    /// <returns>Size of sent data</returns>
    public long SendListener(ISenderListener listener, com.dordevik.simple.Final.NewMdNotify value)
    {
        // Serialize the value into the FBE stream
        long serialized = NewMdNotifyModel.Serialize(value);
        // Debug-only checks, as in the SimpleRequest overload; Release builds send without them.
        System.Diagnostics.Debug.Assert((serialized > 0), "com.dordevik.simple.Final.NewMdNotify serialization failed!");
        System.Diagnostics.Debug.Assert(NewMdNotifyModel.Verify(), "com.dordevik.simple.Final.NewMdNotify validation failed!");

        // Log the value
        if (Logging)
        {
            string message = value.ToString();
            listener.OnSendLog(message);
        }

        // Send the serialized value
        return SendSerialized(listener, serialized);
    }
    /// <summary>
    /// Send the value
    /// </summary>
    /// <param name="value">Value to send</param>
    /// <returns>Size of sent data</returns>
    public long Send(com.dordevik.simple.Final.GetSymbolRequest value)
    {
        return SendListener(this, value);
    }
    /// <summary>
    /// Send the value for a given listener
    /// </summary>
    /// <param name="listener">Sender listener</param>
    /// <param name="value">Value to send</param>
    /// <returns>Size of sent data</returns>
    public long SendListener(ISenderListener listener, com.dordevik.simple.Final.GetSymbolRequest value)
    {
        // Serialize the value into the FBE stream
        long serialized = GetSymbolRequestModel.Serialize(value);
        // Debug-only checks, as in the SimpleRequest overload; Release builds send without them.
        System.Diagnostics.Debug.Assert((serialized > 0), "com.dordevik.simple.Final.GetSymbolRequest serialization failed!");
        System.Diagnostics.Debug.Assert(GetSymbolRequestModel.Verify(), "com.dordevik.simple.Final.GetSymbolRequest validation failed!");

        // Log the value
        if (Logging)
        {
            string message = value.ToString();
            listener.OnSendLog(message);
        }

        // Send the serialized value
        return SendSerialized(listener, serialized);
    }
    /// <summary>
    /// Send the value
    /// </summary>
    /// <param name="value">Value to send</param>
    /// <returns>Size of sent data</returns>
    public long Send(com.dordevik.simple.Final.GetSymbolResponse value)
    {
        return SendListener(this, value);
    }
    /// <summary>
    /// Send the value for a given listener
    /// </summary>
    /// <param name="listener">Sender listener</param>
    /// <param name="value">Value to send</param>
    /// <returns>Size of sent data</returns>
    public long SendListener(ISenderListener listener, com.dordevik.simple.Final.GetSymbolResponse value)
    {
        // Serialize the value into the FBE stream
        long serialized = GetSymbolResponseModel.Serialize(value);
        // Debug-only checks, as in the SimpleRequest overload; Release builds send without them.
        System.Diagnostics.Debug.Assert((serialized > 0), "com.dordevik.simple.Final.GetSymbolResponse serialization failed!");
        System.Diagnostics.Debug.Assert(GetSymbolResponseModel.Verify(), "com.dordevik.simple.Final.GetSymbolResponse validation failed!");

        // Log the value
        if (Logging)
        {
            string message = value.ToString();
            listener.OnSendLog(message);
        }

        // Send the serialized value
        return SendSerialized(listener, serialized);
    }
}

/// <summary>
/// Receiver listener based on FBE.Receiver
/// </summary>
public interface IReceiverListener : com.dordevik.FBE.Final.IReceiverListener
{
    /// <summary>
    /// Receive the value
    /// </summary>
    /// <param name="value">Value to receive</param>
    public void OnReceive(com.dordevik.simple.Final.SimpleRequest value) {}
    /// <summary>
    /// Receive the value
    /// </summary>
    /// <param name="value">Value to receive</param>
    public void OnReceive(com.dordevik.simple.Final.SimpleResponse value) {}
    /// <summary>
    /// Receive the value
    /// </summary>
    /// <param name="value">Value to receive</param>
    public void OnReceive(com.dordevik.simple.Final.SimpleReject value) {}
    /// <summary>
    /// Receive the value
    /// </summary>
    /// <param name="value">Value to receive</param>
    public void OnReceive(com.dordevik.simple.Final.SimpleNotify value) {}
    /// <summary>
    /// Receive the value
    /// </summary>
    /// <param name="value">Value to receive</param>
    public void OnReceive(com.dordevik.simple.Final.DisconnectRequest value) {}
    /// <summary>
    /// Receive the value
    /// </summary>
    /// <param name="value">Value to receive</param>
    public void OnReceive(com.dordevik.simple.Final.NewMdNotify value) {}
    /// <summary>
    /// Receive the value
    /// </summary>
    /// <param name="value">Value to receive</param>
    public void OnReceive(com.dordevik.simple.Final.GetSymbolRequest value) {}
    /// <summary>
    /// Receive the value
    /// </summary>
    /// <param name="value">Value to receive</param>
    public void OnReceive(com.dordevik.simple.Final.GetSymbolResponse value) {}
}

/// <summary>
/// Receiver based on FBE.Receiver
/// </summary>
public class Receiver : com.dordevik.FBE.Final.Receiver, IReceiverListener
{
    /// <summary>
    /// Receiver values
    /// </summary>
    private com.dordevik.simple.Final.SimpleRequest SimpleRequestValue;
    /// <summary>
    /// Each field holds the last value of its type that was received, and it is overwritten on
    /// every matching message, so a handler that keeps one must copy it if it needs a stable value.
    /// </summary>
    private com.dordevik.simple.Final.SimpleResponse SimpleResponseValue;
    private com.dordevik.simple.Final.SimpleReject SimpleRejectValue;
    private com.dordevik.simple.Final.SimpleNotify SimpleNotifyValue;
    private com.dordevik.simple.Final.DisconnectRequest DisconnectRequestValue;
    private com.dordevik.simple.Final.NewMdNotify NewMdNotifyValue;
    private com.dordevik.simple.Final.GetSymbolRequest GetSymbolRequestValue;
    private com.dordevik.simple.Final.GetSymbolResponse GetSymbolResponseValue;

    /// <summary>
    /// Model objects
    /// </summary>
    private readonly SimpleRequestModel  SimpleRequestModel;
    /// <summary>
    /// Unlike the sender's models, these are built without a buffer, because Attach points them at
    /// each incoming buffer in turn.
    /// </summary>
    private readonly SimpleResponseModel SimpleResponseModel;
    private readonly SimpleRejectModel   SimpleRejectModel;
    private readonly SimpleNotifyModel   SimpleNotifyModel;
    private readonly DisconnectRequestModel DisconnectRequestModel;
    private readonly NewMdNotifyModel    NewMdNotifyModel;
    private readonly GetSymbolRequestModel GetSymbolRequestModel;
    private readonly GetSymbolResponseModel GetSymbolResponseModel;

    /// <summary>
    /// Initialize a receiver
    /// </summary>
    public Receiver() : base(false)
    {
        // Values start at Default so that logging or handlers never meet an uninitialized field
        // before the first message arrives.
        SimpleRequestValue = com.dordevik.simple.Final.SimpleRequest.Default;
        SimpleRequestModel = new SimpleRequestModel();
        SimpleResponseValue = com.dordevik.simple.Final.SimpleResponse.Default;
        SimpleResponseModel = new SimpleResponseModel();
        SimpleRejectValue = com.dordevik.simple.Final.SimpleReject.Default;
        SimpleRejectModel = new SimpleRejectModel();
        SimpleNotifyValue = com.dordevik.simple.Final.SimpleNotify.Default;
        SimpleNotifyModel = new SimpleNotifyModel();
        DisconnectRequestValue = com.dordevik.simple.Final.DisconnectRequest.Default;
        DisconnectRequestModel = new DisconnectRequestModel();
        NewMdNotifyValue = com.dordevik.simple.Final.NewMdNotify.Default;
        NewMdNotifyModel = new NewMdNotifyModel();
        GetSymbolRequestValue = com.dordevik.simple.Final.GetSymbolRequest.Default;
        GetSymbolRequestModel = new GetSymbolRequestModel();
        GetSymbolResponseValue = com.dordevik.simple.Final.GetSymbolResponse.Default;
        GetSymbolResponseModel = new GetSymbolResponseModel();
    }
    /// <summary>
    /// Initialize a receiver with a given buffer
    /// </summary>
    /// <param name="buffer">Buffer</param>
    public Receiver(com.dordevik.FBE.Final.Buffer buffer) : base(buffer, false)
    {
        // The buffer argument goes only to the base receiver; the models still attach per message,
        // as in the default constructor.
        SimpleRequestValue = com.dordevik.simple.Final.SimpleRequest.Default;
        SimpleRequestModel = new SimpleRequestModel();
        SimpleResponseValue = com.dordevik.simple.Final.SimpleResponse.Default;
        SimpleResponseModel = new SimpleResponseModel();
        SimpleRejectValue = com.dordevik.simple.Final.SimpleReject.Default;
        SimpleRejectModel = new SimpleRejectModel();
        SimpleNotifyValue = com.dordevik.simple.Final.SimpleNotify.Default;
        SimpleNotifyModel = new SimpleNotifyModel();
        DisconnectRequestValue = com.dordevik.simple.Final.DisconnectRequest.Default;
        DisconnectRequestModel = new DisconnectRequestModel();
        NewMdNotifyValue = com.dordevik.simple.Final.NewMdNotify.Default;
        NewMdNotifyModel = new NewMdNotifyModel();
        GetSymbolRequestValue = com.dordevik.simple.Final.GetSymbolRequest.Default;
        GetSymbolRequestModel = new GetSymbolRequestModel();
        GetSymbolResponseValue = com.dordevik.simple.Final.GetSymbolResponse.Default;
        GetSymbolResponseModel = new GetSymbolResponseModel();
    }

    /// <summary>
    /// Routes every framed message through OnReceiveListener with this receiver as the listener, so
    /// the default-bodied interface handlers apply unless they are overridden.
    /// </summary>
    internal override bool OnReceive(long type, byte[] buffer, long offset, long size)
    {
        return OnReceiveListener(this, type, buffer, offset, size);
    }

    /// <summary>
    /// Returns true only when the type is known and the bytes verify; false covers both an unknown
    /// type id and a corrupt payload, and the two cannot be told apart.
    /// </summary>
    internal bool OnReceiveListener(IReceiverListener listener, long type, byte[] buffer, long offset, long size)
    {
        // The case labels are model FBEType constants, so two message types sharing an id would
        // fail to compile rather than dispatch ambiguously.
        switch (type)
        {
            case SimpleRequestModel.FBETypeConst:
            {
                // Attach must come before Verify, since Verify checks the bytes at the offset the
                // model was just attached to.
                SimpleRequestModel.Attach(buffer, offset);
                // A payload that fails verification is dropped before deserialization, so handlers
                // never see a partly read value.
                if (!SimpleRequestModel.Verify())
                    return false;

                // Deserialize the SimpleRequest value
                long deserialized = SimpleRequestModel.Deserialize(out SimpleRequestValue);
                // Debug-only check; once Verify has passed, a zero size here points to a
                // disagreement inside the model rather than bad input.
                System.Diagnostics.Debug.Assert((deserialized > 0), "com.dordevik.simple.Final.SimpleRequest deserialization failed!");

                // Log the value
                if (Logging)
                {
                    string message = SimpleRequestValue.ToString();
                    listener.OnReceiveLog(message);
                }

                // Call receive handler with deserialized value
                listener.OnReceive(SimpleRequestValue);
                // True is returned after the handler runs, so an exception thrown by the handler
                // propagates out instead of producing a false.
                return true;
            }
            case SimpleResponseModel.FBETypeConst:
            {
                SimpleResponseModel.Attach(buffer, offset);
                // Same verify-before-deserialize rule as the SimpleRequest case.
                if (!SimpleResponseModel.Verify())
                    return false;

                // Deserialize the SimpleResponse value
                long deserialized = SimpleResponseModel.Deserialize(out SimpleResponseValue);
                System.Diagnostics.Debug.Assert((deserialized > 0), "com.dordevik.simple.Final.SimpleResponse deserialization failed!");

                // Log the value
                if (Logging)
                {
                    string message = SimpleResponseValue.ToString();
                    listener.OnReceiveLog(message);
                }

                // Call receive handler with deserialized value
                listener.OnReceive(SimpleResponseValue);
                return true;
            }
            case SimpleRejectModel.FBETypeConst:
            {
                SimpleRejectModel.Attach(buffer, offset);
                // Same verify-before-deserialize rule as the SimpleRequest case.
                if (!SimpleRejectModel.Verify())
                    return false;

                // Deserialize the SimpleReject value
                long deserialized = SimpleRejectModel.Deserialize(out SimpleRejectValue);
                System.Diagnostics.Debug.Assert((deserialized > 0), "com.dordevik.simple.Final.SimpleReject deserialization failed!");

                // Log the value
                if (Logging)
                {
                    string message = SimpleRejectValue.ToString();
                    listener.OnReceiveLog(message);
                }

                // Call receive handler with deserialized value
                listener.OnReceive(SimpleRejectValue);
                return true;
            }
            case SimpleNotifyModel.FBETypeConst:
            {
                SimpleNotifyModel.Attach(buffer, offset);
                // Same verify-before-deserialize rule as the SimpleRequest case.
                if (!SimpleNotifyModel.Verify())
                    return false;

                // Deserialize the SimpleNotify value
                long deserialized = SimpleNotifyModel.Deserialize(out SimpleNotifyValue);
                System.Diagnostics.Debug.Assert((deserialized > 0), "com.dordevik.simple.Final.SimpleNotify deserialization failed!");

                // Log the value
                if (Logging)
                {
                    string message = SimpleNotifyValue.ToString();
                    listener.OnReceiveLog(message);
                }

                // Call receive handler with deserialized value
                listener.OnReceive(SimpleNotifyValue);
                return true;
            }
            case DisconnectRequestModel.FBETypeConst:
            {
                DisconnectRequestModel.Attach(buffer, offset);
                // Same verify-before-deserialize rule as the SimpleRequest case.
                if (!DisconnectRequestModel.Verify())
                    return false;

                // Deserialize the DisconnectRequest value
                long deserialized = DisconnectRequestModel.Deserialize(out DisconnectRequestValue);
                System.Diagnostics.Debug.Assert((deserialized > 0), "com.dordevik.simple.Final.DisconnectRequest deserialization failed!");

                // Log the value
                if (Logging)
                {
                    string message = DisconnectRequestValue.ToString();
                    listener.OnReceiveLog(message);
                }

                // Call receive handler with deserialized value
                listener.OnReceive(DisconnectRequestValue);
                return true;
            }
            case NewMdNotifyModel.FBETypeConst:
            {
                NewMdNotifyModel.Attach(buffer, offset);
                // Same verify-before-deserialize rule as the SimpleRequest case.
                if (!NewMdNotifyModel.Verify())
                    return false;

                // Deserialize the NewMdNotify value
                long deserialized = NewMdNotifyModel.Deserialize(out NewMdNotifyValue);
                System.Diagnostics.Debug.Assert((deserialized > 0), "com.dordevik.simple.Final.NewMdNotify deserialization failed!");

                // Log the value
                if (Logging)
                {
                    string message = NewMdNotifyValue.ToString();
                    listener.OnReceiveLog(message);
                }

                // Call receive handler with deserialized value
                listener.OnReceive(NewMdNotifyValue);
                return true;
            }
            case GetSymbolRequestModel.FBETypeConst:
            {
                GetSymbolRequestModel.Attach(buffer, offset);
                // Same verify-before-deserialize rule as the SimpleRequest case.
                if (!GetSymbolRequestModel.Verify())
                    return false;

                // Deserialize the GetSymbolRequest value
                long deserialized = GetSymbolRequestModel.Deserialize(out GetSymbolRequestValue);
                System.Diagnostics.Debug.Assert((deserialized > 0), "com.dordevik.simple.Final.GetSymbolRequest deserialization failed!");

                // Log the value
                if (Logging)
                {
                    string message = GetSymbolRequestValue.ToString();
                    listener.OnReceiveLog(message);
                }

                // Call receive handler with deserialized value
                listener.OnReceive(GetSymbolRequestValue);
                return true;
            }
            case GetSymbolResponseModel.FBETypeConst:
            {
                GetSymbolResponseModel.Attach(buffer, offset);
                // Same verify-before-deserialize rule as the SimpleRequest case.
                if (!GetSymbolResponseModel.Verify())
                    return false;

                // Deserialize the GetSymbolResponse value
                long deserialized = GetSymbolResponseModel.Deserialize(out GetSymbolResponseValue);
                System.Diagnostics.Debug.Assert((deserialized > 0), "com.dordevik.simple.Final.GetSymbolResponse deserialization failed!");

                // Log the value
                if (Logging)
                {
                    string message = GetSymbolResponseValue.ToString();
                    listener.OnReceiveLog(message);
                }

                // Call receive handler with deserialized value
                listener.OnReceive(GetSymbolResponseValue);
                return true;
            }
        }
        // Unknown type ids fall through to false without any log or handler call.
        return false;
    }
}

/// <summary>
/// Proxy listener based on FBE.Receiver
/// </summary>
public interface IProxyListener : com.dordevik.FBE.Final.IReceiverListener
{
    /// <summary>
    /// Proxy handler for the value
    /// </summary>
    /// <param name="model">Model</param>
    /// <param name="type">Value FBE type</param>
    /// <param name="buffer">Value binary buffer</param>
    /// <param name="offset">Value offset</param>
    /// <param name="size">Value binary size</param>
    public void OnProxy(SimpleRequestModel model, long type, byte[] buffer, long offset, long size) {}
    /// <summary>
    /// Proxy handler for the value
    /// </summary>
    /// <param name="model">Model</param>
    /// <param name="type">Value FBE type</param>
    /// <param name="buffer">Value binary buffer</param>
    /// <param name="offset">Value offset</param>
    /// <param name="size">Value binary size</param>
    public void OnProxy(SimpleResponseModel model, long type, byte[] buffer, long offset, long size) {}
    /// <summary>
    /// Proxy handler for the value
    /// </summary>
    /// <param name="model">Model</param>
    /// <param name="type">Value FBE type</param>
    /// <param name="buffer">Value binary buffer</param>
    /// <param name="offset">Value offset</param>
    /// <param name="size">Value binary size</param>
    public void OnProxy(SimpleRejectModel model, long type, byte[] buffer, long offset, long size) {}
    /// <summary>
    /// Proxy handler for the value
    /// </summary>
    /// <param name="model">Model</param>
    /// <param name="type">Value FBE type</param>
    /// <param name="buffer">Value binary buffer</param>
    /// <param name="offset">Value offset</param>
    /// <param name="size">Value binary size</param>
    public void OnProxy(SimpleNotifyModel model, long type, byte[] buffer, long offset, long size) {}
    /// <summary>
    /// Proxy handler for the value
    /// </summary>
    /// <param name="model">Model</param>
    /// <param name="type">Value FBE type</param>
    /// <param name="buffer">Value binary buffer</param>
    /// <param name="offset">Value offset</param>
    /// <param name="size">Value binary size</param>
    public void OnProxy(DisconnectRequestModel model, long type, byte[] buffer, long offset, long size) {}
    /// <summary>
    /// Proxy handler for the value
    /// </summary>
    /// <param name="model">Model</param>
    /// <param name="type">Value FBE type</param>
    /// <param name="buffer">Value binary buffer</param>
    /// <param name="offset">Value offset</param>
    /// <param name="size">Value binary size</param>
    public void OnProxy(NewMdNotifyModel model, long type, byte[] buffer, long offset, long size) {}
    /// <summary>
    /// Proxy handler for the value
    /// </summary>
    /// <param name="model">Model</param>
    /// <param name="type">Value FBE type</param>
    /// <param name="buffer">Value binary buffer</param>
    /// <param name="offset">Value offset</param>
    /// <param name="size">Value binary size</param>
    public void OnProxy(GetSymbolRequestModel model, long type, byte[] buffer, long offset, long size) {}
    /// <summary>
    /// Proxy handler for the value
    /// </summary>
    /// <param name="model">Model</param>
    /// <param name="type">Value FBE type</param>
    /// <param name="buffer">Value binary buffer</param>
    /// <param name="offset">Value offset</param>
    /// <param name="size">Value binary size</param>
    public void OnProxy(GetSymbolResponseModel model, long type, byte[] buffer, long offset, long size) {}
}

/// <summary>
/// Proxy based on FBE.Receiver
/// </summary>
public class Proxy : com.dordevik.FBE.Final.Receiver, IProxyListener
{
    /// <summary>
    /// Model objects
    /// </summary>
    private readonly SimpleRequestModel  SimpleRequestModel;
    /// <summary>
    /// The proxy never deserializes, so it keeps no value fields, only models to verify and expose
    /// the raw bytes.
    /// </summary>
    private readonly SimpleResponseModel SimpleResponseModel;
    private readonly SimpleRejectModel   SimpleRejectModel;
    private readonly SimpleNotifyModel   SimpleNotifyModel;
    private readonly DisconnectRequestModel DisconnectRequestModel;
    private readonly NewMdNotifyModel    NewMdNotifyModel;
    private readonly GetSymbolRequestModel GetSymbolRequestModel;
    private readonly GetSymbolResponseModel GetSymbolResponseModel;

    /// <summary>
    /// Initialize a proxy
    /// </summary>
    public Proxy() : base(false)
    {
        // Models are unbuffered and attached per message, as in the receiver.
        SimpleRequestModel = new SimpleRequestModel();
        SimpleResponseModel = new SimpleResponseModel();
        SimpleRejectModel = new SimpleRejectModel();
        SimpleNotifyModel = new SimpleNotifyModel();
        DisconnectRequestModel = new DisconnectRequestModel();
        NewMdNotifyModel = new NewMdNotifyModel();
        GetSymbolRequestModel = new GetSymbolRequestModel();
        GetSymbolResponseModel = new GetSymbolResponseModel();
    }
    /// <summary>
    /// Initialize a proxy with a given buffer
    /// </summary>
    /// <param name="buffer">Buffer</param>
    public Proxy(com.dordevik.FBE.Final.Buffer buffer) : base(buffer, false)
    {
        // The buffer goes to the base receiver only; the models attach to each incoming buffer.
        SimpleRequestModel = new SimpleRequestModel();
        SimpleResponseModel = new SimpleResponseModel();
        SimpleRejectModel = new SimpleRejectModel();
        SimpleNotifyModel = new SimpleNotifyModel();
        DisconnectRequestModel = new DisconnectRequestModel();
        NewMdNotifyModel = new NewMdNotifyModel();
        GetSymbolRequestModel = new GetSymbolRequestModel();
        GetSymbolResponseModel = new GetSymbolResponseModel();
    }

    internal override bool OnReceive(long type, byte[] buffer, long offset, long size)
    {
        // Uses this proxy as the listener, so the default empty OnProxy bodies apply unless a
        // subclass overrides them.
        return OnReceiveListener(this, type, buffer, offset, size);
    }

    internal bool OnReceiveListener(IProxyListener listener, long type, byte[] buffer, long offset, long size)
    {
        // Dispatch mirrors the receiver's type switch, but it forwards the raw buffer, offset and
        // size instead of a decoded value.
        switch (type)
        {
            case SimpleRequestModel.FBETypeConst:
            {
                // Attach and Verify come first, so a proxy handler only receives bytes that pass
                // the model's layout check.
                SimpleRequestModel.Attach(buffer, offset);
                if (!SimpleRequestModel.Verify())
                    return false;

                // Call proxy handler
                long fbeBegin = SimpleRequestModel.model.GetBegin();
                // GetBegin returning 0 is treated as an unreadable body, and the message is
                // rejected before the handler is called.
                if (fbeBegin == 0)
                    return false;
                // The handler gets the model while it is positioned inside the body, so it can
                // read fields in place without deserializing.
                listener.OnProxy(SimpleRequestModel, type, buffer, offset, size);
                // GetEnd takes the value from GetBegin and must be paired with it after the
                // handler returns; an exception in the handler skips it.
                SimpleRequestModel.model.GetEnd(fbeBegin);
                return true;
            }
            case SimpleResponseModel.FBETypeConst:
            {
                SimpleResponseModel.Attach(buffer, offset);
                if (!SimpleResponseModel.Verify())
                    return false;

                // Call proxy handler
                long fbeBegin = SimpleResponseModel.model.GetBegin();
                // A zero from GetBegin rejects the message, as in the SimpleRequest case.
                if (fbeBegin == 0)
                    return false;
                listener.OnProxy(SimpleResponseModel, type, buffer, offset, size);
                // Pairs with GetBegin after the handler returns, as in the SimpleRequest case.
                SimpleResponseModel.model.GetEnd(fbeBegin);
                return true;
            }
            case SimpleRejectModel.FBETypeConst:
            {
                SimpleRejectModel.Attach(buffer, offset);
                if (!SimpleRejectModel.Verify())
                    return false;

                // Call proxy handler
                long fbeBegin = SimpleRejectModel.model.GetBegin();
                // A zero from GetBegin rejects the message, as in the SimpleRequest case.
                if (fbeBegin == 0)
                    return false;
                listener.OnProxy(SimpleRejectModel, type, buffer, offset, size);
                SimpleRejectModel.model.GetEnd(fbeBegin);
                return true;
            }
            case SimpleNotifyModel.FBETypeConst:
            {
                SimpleNotifyModel.Attach(buffer, offset);
                if (!SimpleNotifyModel.Verify())
                    return false;

                // Call proxy handler
                long fbeBegin = SimpleNotifyModel.model.GetBegin();
                // A zero from GetBegin rejects the message, as in the SimpleRequest case.
                if (fbeBegin == 0)
                    return false;
                listener.OnProxy(SimpleNotifyModel, type, buffer, offset, size);
                SimpleNotifyModel.model.GetEnd(fbeBegin);
                return true;
            }
            case DisconnectRequestModel.FBETypeConst:
            {
                DisconnectRequestModel.Attach(buffer, offset);
                if (!DisconnectRequestModel.Verify())
                    return false;

                // Call proxy handler
                long fbeBegin = DisconnectRequestModel.model.GetBegin();
                // A zero from GetBegin rejects the message, as in the SimpleRequest case.
                if (fbeBegin == 0)
                    return false;
                listener.OnProxy(DisconnectRequestModel, type, buffer, offset, size);
                DisconnectRequestModel.model.GetEnd(fbeBegin);
                return true;
            }
            case NewMdNotifyModel.FBETypeConst:
            {
                NewMdNotifyModel.Attach(buffer, offset);
                if (!NewMdNotifyModel.Verify())
                    return false;

                // Call proxy handler
                long fbeBegin = NewMdNotifyModel.model.GetBegin();
                // A zero from GetBegin rejects the message, as in the SimpleRequest case.
                if (fbeBegin == 0)
                    return false;
                listener.OnProxy(NewMdNotifyModel, type, buffer, offset, size);
                NewMdNotifyModel.model.GetEnd(fbeBegin);
                return true;
            }
            case GetSymbolRequestModel.FBETypeConst:
            {
                GetSymbolRequestModel.Attach(buffer, offset);
                if (!GetSymbolRequestModel.Verify())
                    return false;

                // Call proxy handler
                long fbeBegin = GetSymbolRequestModel.model.GetBegin();
                // A zero from GetBegin rejects the message, as in the SimpleRequest case.
                if (fbeBegin == 0)
                    return false;
                listener.OnProxy(GetSymbolRequestModel, type, buffer, offset, size);
                GetSymbolRequestModel.model.GetEnd(fbeBegin);
                return true;
            }
            case GetSymbolResponseModel.FBETypeConst:
            {
                GetSymbolResponseModel.Attach(buffer, offset);
                if (!GetSymbolResponseModel.Verify())
                    return false;

                // Call proxy handler
                long fbeBegin = GetSymbolResponseModel.model.GetBegin();
                // A zero from GetBegin rejects the message, as in the SimpleRequest case.
                if (fbeBegin == 0)
                    return false;
                listener.OnProxy(GetSymbolResponseModel, type, buffer, offset, size);
                GetSymbolResponseModel.model.GetEnd(fbeBegin);
                return true;
            }
        }
        // Unknown type ids are not forwarded; the proxy passes on only the eight known message
        // types.
        return false;
    }
}

}}}}}
