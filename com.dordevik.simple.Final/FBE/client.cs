/*
 * Sends and receives eight message kinds over the base client's buffers, and turns SimpleRequest
 * and GetSymbolRequest into awaitable request/reply calls. An outgoing value goes through a typed
 * SendListener, which serializes it with a per-type model bound to SendBuffer and passes the
 * resulting size to SendSerialized. An incoming frame enters OnReceiveListener, which picks a
 * receiver model by its numeric type, deserializes the value and calls the matching OnReceive.
 * Each OnReceive tries OnReceiveResponse, then OnReceiveReject, then OnReceiveNotify, and raises a
 * per-type event at every step it reaches. Pending requests sit in a by-id table, plus a
 * by-timestamp table when a timeout is given, all guarded by Lock; a reply, a reject,
 * WatchdogRequests or ResetRequests completes the task and removes its entries.
 */
namespace com.dordevik.simple.Final.FBE
{
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using com.dordevik.FBE.Final;

/// <summary>
/// Serves as its own listener: the single-argument Send and Request overloads pass this, so the
/// OnReceive, OnSendLog and OnReceiveLog calls made by the dispatch code come back to this class
/// unless another IClientListener is supplied.
/// </summary>
public class Client : com.dordevik.FBE.Final.Client, IClientListener, ISenderListener, IReceiverListener
{
    /// <summary>
    /// Dispatch chain shared by all eight OnReceive overloads. The &amp;&amp; short-circuits, so a
    /// later step runs only when every earlier step returned false. Only the SimpleResponse and
    /// GetSymbolResponse response handlers and the SimpleReject reject handler can return true, and
    /// only for an id still pending. For example, a SimpleResponse whose id matches completes its
    /// task and raises only ReceivedResponse_SimpleResponse. An unmatched one raises the response,
    /// reject and notify events in that order.
    /// </summary>
    public void OnReceive(SimpleRequest value)
    {
        if (!OnReceiveResponse(value) && !OnReceiveReject(value))
             OnReceiveNotify(value);
    }

    /// <summary>
    /// Same chain for SimpleResponse; this is the kind that can complete a pending SimpleRequest
    /// task.
    /// </summary>
    public void OnReceive(SimpleResponse value)
    {
        if (!OnReceiveResponse(value) && !OnReceiveReject(value))
             OnReceiveNotify(value);
    }

    /// <summary>
    /// Same chain for SimpleReject. Its response step always returns false, so
    /// ReceivedResponse_SimpleReject fires before the reject step looks for a pending id.
    /// </summary>
    public void OnReceive(SimpleReject value)
    {
        if (!OnReceiveResponse(value) && !OnReceiveReject(value))
             OnReceiveNotify(value);
    }

    /// <summary>
    /// Same chain; nothing is ever pending for this kind, so all three events fire for every
    /// SimpleNotify.
    /// </summary>
    public void OnReceive(SimpleNotify value)
    {
        if (!OnReceiveResponse(value) && !OnReceiveReject(value))
             OnReceiveNotify(value);
    }

    /// <summary>
    /// Same chain; a received DisconnectRequest always ends in the notify event, because no
    /// disconnect entry is ever recorded as pending.
    /// </summary>
    public void OnReceive(DisconnectRequest value)
    {
        if (!OnReceiveResponse(value) && !OnReceiveReject(value))
             OnReceiveNotify(value);
    }

    /// <summary>
    /// Same chain for NewMdNotify; every step is reached for each one received.
    /// </summary>
    public void OnReceive(NewMdNotify value)
    {
        if (!OnReceiveResponse(value) && !OnReceiveReject(value))
             OnReceiveNotify(value);
    }

    /// <summary>
    /// Same chain for GetSymbolRequest; none of its handlers consults the pending tables.
    /// </summary>
    public void OnReceive(GetSymbolRequest value)
    {
        if (!OnReceiveResponse(value) && !OnReceiveReject(value))
             OnReceiveNotify(value);
    }

    /// <summary>
    /// Same chain for GetSymbolResponse; this is the kind that can complete a pending
    /// GetSymbolRequest task.
    /// </summary>
    public void OnReceive(GetSymbolResponse value)
    {
        if (!OnReceiveResponse(value) && !OnReceiveReject(value))
             OnReceiveNotify(value);
    }

    /// <summary>
    /// Response events, one per message kind, raised at the start of each OnReceiveResponse whether
    /// or not an id matches. Each starts with a no-op handler, so raising one works with no
    /// subscribers.
    /// </summary>
    public delegate void ReceiveResponseHandler_SimpleRequest(SimpleRequest response);
    public event ReceiveResponseHandler_SimpleRequest ReceivedResponse_SimpleRequest = response => {};

    public delegate void ReceiveResponseHandler_SimpleResponse(SimpleResponse response);
    public event ReceiveResponseHandler_SimpleResponse ReceivedResponse_SimpleResponse = response => {};

    public delegate void ReceiveResponseHandler_SimpleReject(SimpleReject response);
    public event ReceiveResponseHandler_SimpleReject ReceivedResponse_SimpleReject = response => {};

    public delegate void ReceiveResponseHandler_SimpleNotify(SimpleNotify response);
    public event ReceiveResponseHandler_SimpleNotify ReceivedResponse_SimpleNotify = response => {};

    public delegate void ReceiveResponseHandler_DisconnectRequest(DisconnectRequest response);
    public event ReceiveResponseHandler_DisconnectRequest ReceivedResponse_DisconnectRequest = response => {};

    public delegate void ReceiveResponseHandler_NewMdNotify(NewMdNotify response);
    public event ReceiveResponseHandler_NewMdNotify ReceivedResponse_NewMdNotify = response => {};

    public delegate void ReceiveResponseHandler_GetSymbolRequest(GetSymbolRequest response);
    public event ReceiveResponseHandler_GetSymbolRequest ReceivedResponse_GetSymbolRequest = response => {};

    public delegate void ReceiveResponseHandler_GetSymbolResponse(GetSymbolResponse response);
    public event ReceiveResponseHandler_GetSymbolResponse ReceivedResponse_GetSymbolResponse = response => {};

    /// <summary>
    /// Reject events, raised by OnReceiveReject, which runs only when the response step returned
    /// false for that message.
    /// </summary>
    public delegate void ReceiveRejectHandler_SimpleRequest(SimpleRequest reject);
    public event ReceiveRejectHandler_SimpleRequest ReceivedReject_SimpleRequest = reject => {};

    public delegate void ReceiveRejectHandler_SimpleResponse(SimpleResponse reject);
    public event ReceiveRejectHandler_SimpleResponse ReceivedReject_SimpleResponse = reject => {};

    public delegate void ReceiveRejectHandler_SimpleReject(SimpleReject reject);
    public event ReceiveRejectHandler_SimpleReject ReceivedReject_SimpleReject = reject => {};

    public delegate void ReceiveRejectHandler_SimpleNotify(SimpleNotify reject);
    public event ReceiveRejectHandler_SimpleNotify ReceivedReject_SimpleNotify = reject => {};

    public delegate void ReceiveRejectHandler_DisconnectRequest(DisconnectRequest reject);
    public event ReceiveRejectHandler_DisconnectRequest ReceivedReject_DisconnectRequest = reject => {};

    public delegate void ReceiveRejectHandler_NewMdNotify(NewMdNotify reject);
    public event ReceiveRejectHandler_NewMdNotify ReceivedReject_NewMdNotify = reject => {};

    public delegate void ReceiveRejectHandler_GetSymbolRequest(GetSymbolRequest reject);
    public event ReceiveRejectHandler_GetSymbolRequest ReceivedReject_GetSymbolRequest = reject => {};

    public delegate void ReceiveRejectHandler_GetSymbolResponse(GetSymbolResponse reject);
    public event ReceiveRejectHandler_GetSymbolResponse ReceivedReject_GetSymbolResponse = reject => {};

    /// <summary>
    /// Notify events, raised last and only when neither the response step nor the reject step
    /// claimed the message.
    /// </summary>
    public delegate void ReceiveNotifyHandler_SimpleRequest(SimpleRequest notify);
    public event ReceiveNotifyHandler_SimpleRequest ReceivedNotify_SimpleRequest = notify => {};

    public delegate void ReceiveNotifyHandler_SimpleResponse(SimpleResponse notify);
    public event ReceiveNotifyHandler_SimpleResponse ReceivedNotify_SimpleResponse = notify => {};

    public delegate void ReceiveNotifyHandler_SimpleReject(SimpleReject notify);
    public event ReceiveNotifyHandler_SimpleReject ReceivedNotify_SimpleReject = notify => {};

    public delegate void ReceiveNotifyHandler_SimpleNotify(SimpleNotify notify);
    public event ReceiveNotifyHandler_SimpleNotify ReceivedNotify_SimpleNotify = notify => {};

    public delegate void ReceiveNotifyHandler_DisconnectRequest(DisconnectRequest notify);
    public event ReceiveNotifyHandler_DisconnectRequest ReceivedNotify_DisconnectRequest = notify => {};

    public delegate void ReceiveNotifyHandler_NewMdNotify(NewMdNotify notify);
    public event ReceiveNotifyHandler_NewMdNotify ReceivedNotify_NewMdNotify = notify => {};

    public delegate void ReceiveNotifyHandler_GetSymbolRequest(GetSymbolRequest notify);
    public event ReceiveNotifyHandler_GetSymbolRequest ReceivedNotify_GetSymbolRequest = notify => {};

    public delegate void ReceiveNotifyHandler_GetSymbolResponse(GetSymbolResponse notify);
    public event ReceiveNotifyHandler_GetSymbolResponse ReceivedNotify_GetSymbolResponse = notify => {};

    /// <summary>
    /// Sender models, one per kind, all built on the one SendBuffer. A Serialize call is followed
    /// directly by SendSerialized in the same method, so the serialized bytes are handed on before
    /// any other send can serialize.
    /// </summary>
    public readonly SimpleRequestModel SimpleRequestSenderModel;
    public readonly SimpleResponseModel SimpleResponseSenderModel;
    public readonly SimpleRejectModel SimpleRejectSenderModel;
    public readonly SimpleNotifyModel SimpleNotifySenderModel;
    public readonly DisconnectRequestModel DisconnectRequestSenderModel;
    public readonly NewMdNotifyModel NewMdNotifySenderModel;
    public readonly GetSymbolRequestModel GetSymbolRequestSenderModel;
    public readonly GetSymbolResponseModel GetSymbolResponseSenderModel;

    /// <summary>
    /// Last value deserialized for each kind. OnReceiveListener writes into these through out
    /// parameters and then passes them to the listener, so each field is replaced whenever a new
    /// message of its kind arrives.
    /// </summary>
    private SimpleRequest SimpleRequestReceiverValue;
    private SimpleResponse SimpleResponseReceiverValue;
    private SimpleReject SimpleRejectReceiverValue;
    private SimpleNotify SimpleNotifyReceiverValue;
    private DisconnectRequest DisconnectRequestReceiverValue;
    private NewMdNotify NewMdNotifyReceiverValue;
    private GetSymbolRequest GetSymbolRequestReceiverValue;
    private GetSymbolResponse GetSymbolResponseReceiverValue;
    /// <summary>
    /// Receiver models are created without a buffer. OnReceiveListener attaches each one to the
    /// incoming bytes just before it deserializes.
    /// </summary>
    private readonly SimpleRequestModel SimpleRequestReceiverModel;
    private readonly SimpleResponseModel SimpleResponseReceiverModel;
    private readonly SimpleRejectModel SimpleRejectReceiverModel;
    private readonly SimpleNotifyModel SimpleNotifyReceiverModel;
    private readonly DisconnectRequestModel DisconnectRequestReceiverModel;
    private readonly NewMdNotifyModel NewMdNotifyReceiverModel;
    private readonly GetSymbolRequestModel GetSymbolRequestReceiverModel;
    private readonly GetSymbolResponseModel GetSymbolResponseReceiverModel;

    /// <summary>
    /// Default construction with base(false). It sets up the same models, default values and
    /// pending tables as the buffer-taking constructor.
    /// </summary>
    public Client()
        : base(false)
    {
        // Sender models need SendBuffer from the base, which exists once the base constructor has
        // run.
        SimpleRequestSenderModel = new SimpleRequestModel(SendBuffer);
        // Receiver values start at each type's Default, so they hold a value before the first
        // message of that kind arrives.
        SimpleRequestReceiverValue = SimpleRequest.Default;
        SimpleRequestReceiverModel = new SimpleRequestModel();
        SimpleResponseSenderModel = new SimpleResponseModel(SendBuffer);
        SimpleResponseReceiverValue = SimpleResponse.Default;
        SimpleResponseReceiverModel = new SimpleResponseModel();
        SimpleRejectSenderModel = new SimpleRejectModel(SendBuffer);
        SimpleRejectReceiverValue = SimpleReject.Default;
        SimpleRejectReceiverModel = new SimpleRejectModel();
        SimpleNotifySenderModel = new SimpleNotifyModel(SendBuffer);
        SimpleNotifyReceiverValue = SimpleNotify.Default;
        SimpleNotifyReceiverModel = new SimpleNotifyModel();
        DisconnectRequestSenderModel = new DisconnectRequestModel(SendBuffer);
        DisconnectRequestReceiverValue = DisconnectRequest.Default;
        DisconnectRequestReceiverModel = new DisconnectRequestModel();
        NewMdNotifySenderModel = new NewMdNotifyModel(SendBuffer);
        NewMdNotifyReceiverValue = NewMdNotify.Default;
        NewMdNotifyReceiverModel = new NewMdNotifyModel();
        GetSymbolRequestSenderModel = new GetSymbolRequestModel(SendBuffer);
        GetSymbolRequestReceiverValue = GetSymbolRequest.Default;
        GetSymbolRequestReceiverModel = new GetSymbolRequestModel();
        GetSymbolResponseSenderModel = new GetSymbolResponseModel(SendBuffer);
        GetSymbolResponseReceiverValue = GetSymbolResponse.Default;
        GetSymbolResponseReceiverModel = new GetSymbolResponseModel();

        // Only two reply kinds get pending tables: GetSymbolResponse answers GetSymbolRequest and
        // SimpleResponse answers SimpleRequest. The by-id table maps a request id to its send
        // timestamp, its timeout and the task source that the caller awaits.
        _requestsByIdGetSymbolResponse = new Dictionary<Guid, Tuple<DateTime, TimeSpan, TaskCompletionSource<GetSymbolResponse>>>();
        // A SortedDictionary keyed by send timestamp keeps expiring requests ordered oldest first,
        // so WatchdogRequests can scan from the front and stop early.
        _requestsByTimestampGetSymbolResponse = new SortedDictionary<DateTime, Guid>();
        _requestsByIdSimpleResponse = new Dictionary<Guid, Tuple<DateTime, TimeSpan, TaskCompletionSource<SimpleResponse>>>();
        _requestsByTimestampSimpleResponse = new SortedDictionary<DateTime, Guid>();
    }

    /// <summary>
    /// Same setup as the default constructor. It hands the supplied send and receive buffers to the
    /// base instead.
    /// </summary>
    public Client(com.dordevik.FBE.Final.Buffer sendBuffer, com.dordevik.FBE.Final.Buffer receiveBuffer)
        : base(sendBuffer, receiveBuffer, false)
    {
        SimpleRequestSenderModel = new SimpleRequestModel(SendBuffer);
        SimpleRequestReceiverValue = SimpleRequest.Default;
        SimpleRequestReceiverModel = new SimpleRequestModel();
        SimpleResponseSenderModel = new SimpleResponseModel(SendBuffer);
        SimpleResponseReceiverValue = SimpleResponse.Default;
        SimpleResponseReceiverModel = new SimpleResponseModel();
        SimpleRejectSenderModel = new SimpleRejectModel(SendBuffer);
        SimpleRejectReceiverValue = SimpleReject.Default;
        SimpleRejectReceiverModel = new SimpleRejectModel();
        SimpleNotifySenderModel = new SimpleNotifyModel(SendBuffer);
        SimpleNotifyReceiverValue = SimpleNotify.Default;
        SimpleNotifyReceiverModel = new SimpleNotifyModel();
        DisconnectRequestSenderModel = new DisconnectRequestModel(SendBuffer);
        DisconnectRequestReceiverValue = DisconnectRequest.Default;
        DisconnectRequestReceiverModel = new DisconnectRequestModel();
        NewMdNotifySenderModel = new NewMdNotifyModel(SendBuffer);
        NewMdNotifyReceiverValue = NewMdNotify.Default;
        NewMdNotifyReceiverModel = new NewMdNotifyModel();
        GetSymbolRequestSenderModel = new GetSymbolRequestModel(SendBuffer);
        GetSymbolRequestReceiverValue = GetSymbolRequest.Default;
        GetSymbolRequestReceiverModel = new GetSymbolRequestModel();
        GetSymbolResponseSenderModel = new GetSymbolResponseModel(SendBuffer);
        GetSymbolResponseReceiverValue = GetSymbolResponse.Default;
        GetSymbolResponseReceiverModel = new GetSymbolResponseModel();

        _requestsByIdGetSymbolResponse = new Dictionary<Guid, Tuple<DateTime, TimeSpan, TaskCompletionSource<GetSymbolResponse>>>();
        _requestsByTimestampGetSymbolResponse = new SortedDictionary<DateTime, Guid>();
        _requestsByIdSimpleResponse = new Dictionary<Guid, Tuple<DateTime, TimeSpan, TaskCompletionSource<SimpleResponse>>>();
        _requestsByTimestampSimpleResponse = new SortedDictionary<DateTime, Guid>();
    }

    /// <summary>
    /// A call without a timeout passes TimeSpan.Zero. Such a request is never placed in the
    /// timestamp table, so it waits until a reply, a reject or a reset arrives.
    /// </summary>
    public Task<SimpleResponse> Request(SimpleRequest value) { return RequestListener(this, value, TimeSpan.Zero); }
    public Task<SimpleResponse> Request(SimpleRequest value, TimeSpan timeout) { return RequestListener(this, value, timeout); }
    /// <summary>
    /// Takes a separate listener, which receives the send log and any other listener calls made by
    /// SendListener.
    /// </summary>
    public Task<SimpleResponse> RequestListener(IClientListener listener, SimpleRequest value) { return RequestListener(listener, value, TimeSpan.Zero); }
    public Task<SimpleResponse> RequestListener(IClientListener listener, SimpleRequest value, TimeSpan timeout)
    {
        // Sending and registering happen under the same Lock that OnReceiveResponse and
        // OnReceiveReject take. A reply handled on another thread therefore cannot look up the id
        // before its entry is added.
        lock(Lock)
        {
            var task_source = new TaskCompletionSource<SimpleResponse>();
            var task = task_source.Task;
            // The clock is read before sending, so the recorded time is no later than the moment
            // the request went out.
            var utc = DateTime.UtcNow;
            // A result above zero counts as sent; anything else faults the task right away and
            // registers nothing.
            var result = SendListener(listener, value);
            if (result > 0)
            {
                // Makes Timestamp strictly increasing, so SortedDictionary.Add never gets a
                // duplicate key. For example, if Timestamp is tick 500 and utc is also 500, the
                // request gets 501. If the clock stepped back to 499, it still gets 501; if utc is
                // 600, it gets 600. Timestamp is shared by both request kinds, so keys are also
                // unique across the two tables.
                Timestamp = (utc <= Timestamp) ? new DateTime(Timestamp.Ticks + 1) : utc;
                // Keyed by the request's Guid id, which the reply must echo. If the same id is
                // still pending, Dictionary.Add throws ArgumentException after the message has
                // already been sent.
                _requestsByIdSimpleResponse.Add(value.id, new Tuple<DateTime, TimeSpan, TaskCompletionSource<SimpleResponse>>(Timestamp, timeout, task_source));
                // Only a positive timeout is tracked by the watchdog; zero and negative timeouts
                // leave the request with no deadline.
                if (timeout.Ticks > 0)
                    _requestsByTimestampSimpleResponse.Add(Timestamp, value.id);
            }
            else
                task_source.SetException(new Exception("Send request failed!"));
            // The task is returned either pending or already faulted. Completion comes later from
            // OnReceiveResponse, OnReceiveReject, WatchdogRequests or ResetRequests.
            return task;
        }
    }

    /// <summary>
    /// A disconnect request expects no reply. Its task reports only whether the send itself
    /// succeeded.
    /// </summary>
    public Task Request(DisconnectRequest value) { return RequestListener(this, value, TimeSpan.Zero); }
    public Task Request(DisconnectRequest value, TimeSpan timeout) { return RequestListener(this, value, timeout); }
    public Task RequestListener(IClientListener listener, DisconnectRequest value) { return RequestListener(listener, value, TimeSpan.Zero); }
    /// <summary>
    /// Takes no lock and records nothing, because no reply will be matched against it.
    /// </summary>
    public Task RequestListener(IClientListener listener, DisconnectRequest value, TimeSpan timeout)
    {
        var task_source = new TaskCompletionSource();
        var task = task_source.Task;
        var result = SendListener(listener, value);
        // The task completes successfully as soon as SendListener returns a positive size.
        if (result > 0)
            task_source.SetResult();
        else
            task_source.SetException(new Exception("Send request failed!"));
        return task;
    }

    /// <summary>
    /// A call without a timeout passes TimeSpan.Zero, so the request never expires on its own.
    /// </summary>
    public Task<GetSymbolResponse> Request(GetSymbolRequest value) { return RequestListener(this, value, TimeSpan.Zero); }
    public Task<GetSymbolResponse> Request(GetSymbolRequest value, TimeSpan timeout) { return RequestListener(this, value, timeout); }
    public Task<GetSymbolResponse> RequestListener(IClientListener listener, GetSymbolRequest value) { return RequestListener(listener, value, TimeSpan.Zero); }
    /// <summary>
    /// Same registration steps as the SimpleRequest version, but in the GetSymbolResponse tables.
    /// OnReceiveReject(SimpleReject) looks only in the SimpleResponse table, so these tasks end
    /// only through a GetSymbolResponse, the watchdog or a reset.
    /// </summary>
    public Task<GetSymbolResponse> RequestListener(IClientListener listener, GetSymbolRequest value, TimeSpan timeout)
    {
        lock(Lock)
        {
            var task_source = new TaskCompletionSource<GetSymbolResponse>();
            var task = task_source.Task;
            var utc = DateTime.UtcNow;
            var result = SendListener(listener, value);
            if (result > 0)
            {
                // Uses the same strictly increasing Timestamp as the SimpleRequest path, so keys
                // never collide in either table.
                Timestamp = (utc <= Timestamp) ? new DateTime(Timestamp.Ticks + 1) : utc;
                _requestsByIdGetSymbolResponse.Add(value.id, new Tuple<DateTime, TimeSpan, TaskCompletionSource<GetSymbolResponse>>(Timestamp, timeout, task_source));
                // The watchdog sees this request only when the timeout is positive.
                if (timeout.Ticks > 0)
                    _requestsByTimestampGetSymbolResponse.Add(Timestamp, value.id);
            }
            else
                task_source.SetException(new Exception("Send request failed!"));
            return task;
        }
    }

    /// <summary>
    /// Untyped entry point that routes to the typed overloads below, with this as the listener.
    /// </summary>
    public long Send(Object obj) { return SendListener(this, obj); }
    /// <summary>
    /// Dispatches on both the runtime type and FBEType. A value whose FBEType does not match its
    /// expected number fails its guard and falls through. A null obj matches no type pattern.
    /// </summary>
    public long SendListener(IClientListener listener, Object obj) {
        switch(obj)
        {
            // The numbers 1 to 8 here are the same type numbers that OnReceiveListener switches on
            // for incoming frames.
            case SimpleRequest value when value.FBEType == 1: return SendListener(listener, value);
            case SimpleResponse value when value.FBEType == 2: return SendListener(listener, value);
            case SimpleReject value when value.FBEType == 3: return SendListener(listener, value);
            case SimpleNotify value when value.FBEType == 4: return SendListener(listener, value);
            case DisconnectRequest value when value.FBEType == 5: return SendListener(listener, value);
            case NewMdNotify value when value.FBEType == 6: return SendListener(listener, value);
            case GetSymbolRequest value when value.FBEType == 7: return SendListener(listener, value);
            case GetSymbolResponse value when value.FBEType == 8: return SendListener(listener, value);
        }
        // Returns 0 for an unknown type, a mismatched FBEType or null, the same value that the
        // Request methods treat as a failed send.
        return 0;
    }

    /// <summary>
    /// Sends with this client as the listener for the log.
    /// </summary>
    public long Send(SimpleRequest value) { return SendListener(this, value); }
    /// <summary>
    /// Each typed sender follows the same order: serialize into its sender model, check in debug
    /// builds, log if enabled, then send. The serialized size is what gets passed on.
    /// </summary>
    public long SendListener(IClientListener listener, SimpleRequest value)
    {
        // Serialize returns the number of bytes written; SendSerialized receives this count.
        var result = SimpleRequestSenderModel.Serialize(value);
        // Debug.Assert runs only in debug builds; in release builds a zero result is still passed
        // to SendSerialized.
        System.Diagnostics.Debug.Assert((result > 0), "com.dordevik.simple.Final.SimpleRequest serialization failed!");
        System.Diagnostics.Debug.Assert(SimpleRequestSenderModel.Verify(), "com.dordevik.simple.Final.SimpleRequest validation failed!");
        // Logging produces text only when enabled, so ToString is not paid for otherwise. The text
        // goes to the given listener, which may differ from this client.
        if (Logging)
        {
            var text = value.ToString();
            listener.OnSendLog(text);
        }
        // The return value of SendSerialized is what the Request methods test against zero.
        return SendSerialized(listener, result);
    }

    public long Send(SimpleResponse value) { return SendListener(this, value); }
    /// <summary>
    /// Same serialize, log and send steps for SimpleResponse.
    /// </summary>
    public long SendListener(IClientListener listener, SimpleResponse value)
    {
        var result = SimpleResponseSenderModel.Serialize(value);
        System.Diagnostics.Debug.Assert((result > 0), "com.dordevik.simple.Final.SimpleResponse serialization failed!");
        System.Diagnostics.Debug.Assert(SimpleResponseSenderModel.Verify(), "com.dordevik.simple.Final.SimpleResponse validation failed!");
        if (Logging)
        {
            var text = value.ToString();
            listener.OnSendLog(text);
        }
        return SendSerialized(listener, result);
    }

    public long Send(SimpleReject value) { return SendListener(this, value); }
    /// <summary>
    /// Same steps for SimpleReject.
    /// </summary>
    public long SendListener(IClientListener listener, SimpleReject value)
    {
        var result = SimpleRejectSenderModel.Serialize(value);
        System.Diagnostics.Debug.Assert((result > 0), "com.dordevik.simple.Final.SimpleReject serialization failed!");
        System.Diagnostics.Debug.Assert(SimpleRejectSenderModel.Verify(), "com.dordevik.simple.Final.SimpleReject validation failed!");
        if (Logging)
        {
            var text = value.ToString();
            listener.OnSendLog(text);
        }
        return SendSerialized(listener, result);
    }

    public long Send(SimpleNotify value) { return SendListener(this, value); }
    /// <summary>
    /// Same steps for SimpleNotify.
    /// </summary>
    public long SendListener(IClientListener listener, SimpleNotify value)
    {
        var result = SimpleNotifySenderModel.Serialize(value);
        System.Diagnostics.Debug.Assert((result > 0), "com.dordevik.simple.Final.SimpleNotify serialization failed!");
        System.Diagnostics.Debug.Assert(SimpleNotifySenderModel.Verify(), "com.dordevik.simple.Final.SimpleNotify validation failed!");
        if (Logging)
        {
            var text = value.ToString();
            listener.OnSendLog(text);
        }
        return SendSerialized(listener, result);
    }

    public long Send(DisconnectRequest value) { return SendListener(this, value); }
    /// <summary>
    /// Same steps for DisconnectRequest; its Request overload wraps this result in a Task.
    /// </summary>
    public long SendListener(IClientListener listener, DisconnectRequest value)
    {
        var result = DisconnectRequestSenderModel.Serialize(value);
        System.Diagnostics.Debug.Assert((result > 0), "com.dordevik.simple.Final.DisconnectRequest serialization failed!");
        System.Diagnostics.Debug.Assert(DisconnectRequestSenderModel.Verify(), "com.dordevik.simple.Final.DisconnectRequest validation failed!");
        if (Logging)
        {
            var text = value.ToString();
            listener.OnSendLog(text);
        }
        return SendSerialized(listener, result);
    }

    public long Send(NewMdNotify value) { return SendListener(this, value); }
    /// <summary>
    /// Same steps for NewMdNotify.
    /// </summary>
    public long SendListener(IClientListener listener, NewMdNotify value)
    {
        var result = NewMdNotifySenderModel.Serialize(value);
        System.Diagnostics.Debug.Assert((result > 0), "com.dordevik.simple.Final.NewMdNotify serialization failed!");
        System.Diagnostics.Debug.Assert(NewMdNotifySenderModel.Verify(), "com.dordevik.simple.Final.NewMdNotify validation failed!");
        if (Logging)
        {
            var text = value.ToString();
            listener.OnSendLog(text);
        }
        return SendSerialized(listener, result);
    }

    public long Send(GetSymbolRequest value) { return SendListener(this, value); }
    /// <summary>
    /// Same steps for GetSymbolRequest; its Request overload calls this under Lock before
    /// registering the id.
    /// </summary>
    public long SendListener(IClientListener listener, GetSymbolRequest value)
    {
        var result = GetSymbolRequestSenderModel.Serialize(value);
        System.Diagnostics.Debug.Assert((result > 0), "com.dordevik.simple.Final.GetSymbolRequest serialization failed!");
        System.Diagnostics.Debug.Assert(GetSymbolRequestSenderModel.Verify(), "com.dordevik.simple.Final.GetSymbolRequest validation failed!");
        if (Logging)
        {
            var text = value.ToString();
            listener.OnSendLog(text);
        }
        return SendSerialized(listener, result);
    }

    public long Send(GetSymbolResponse value) { return SendListener(this, value); }
    /// <summary>
    /// Same steps for GetSymbolResponse.
    /// </summary>
    public long SendListener(IClientListener listener, GetSymbolResponse value)
    {
        var result = GetSymbolResponseSenderModel.Serialize(value);
        System.Diagnostics.Debug.Assert((result > 0), "com.dordevik.simple.Final.GetSymbolResponse serialization failed!");
        System.Diagnostics.Debug.Assert(GetSymbolResponseSenderModel.Verify(), "com.dordevik.simple.Final.GetSymbolResponse validation failed!");
        if (Logging)
        {
            var text = value.ToString();
            listener.OnSendLog(text);
        }
        return SendSerialized(listener, result);
    }

    /// <summary>
    /// Completes a pending GetSymbolRequest task. Returning true stops the OnReceive chain, so no
    /// reject or notify event follows a matched reply.
    /// </summary>
    public bool OnReceiveResponse(GetSymbolResponse response)
    {
        // The event fires before the lock is taken and regardless of whether any request is
        // pending, so subscribers see every GetSymbolResponse.
        ReceivedResponse_GetSymbolResponse?.Invoke(response);
        lock(Lock)
        {
            // Matches only by id. A reply with an unknown or already completed id returns false
            // and continues down the chain.
            if (_requestsByIdGetSymbolResponse.TryGetValue(response.id, out var item))
            {
                var timestamp = item.Item1;
                var timeout = item.Item2;
                var task_source = item.Item3;
                // SetResult runs while Lock is held. With default TaskCompletionSource options,
                // code that awaits the task may continue inline on this thread before the lock is
                // released.
                task_source.SetResult(response);
                // Both entries are removed, so the tables keep only incomplete task sources.
                // ResetRequests and WatchdogRequests rely on this when they call SetException
                // without checking.
                _requestsByIdGetSymbolResponse.Remove(response.id);
                // The entry is in the timestamp table only if it had a positive timeout; otherwise
                // Remove finds nothing and does nothing. Timestamps are unique, so this cannot
                // remove another request's key.
                _requestsByTimestampGetSymbolResponse.Remove(timestamp);
                return true;
            }
            else
                return false;
        }
    }

    /// <summary>
    /// Same matching as the GetSymbolResponse version, but in the SimpleResponse tables, which the
    /// SimpleRequest Request calls fill.
    /// </summary>
    public bool OnReceiveResponse(SimpleResponse response)
    {
        ReceivedResponse_SimpleResponse?.Invoke(response);
        lock(Lock)
        {
            // An unmatched SimpleResponse returns false, so it goes on to the reject and notify
            // steps.
            if (_requestsByIdSimpleResponse.TryGetValue(response.id, out var item))
            {
                var timestamp = item.Item1;
                var timeout = item.Item2;
                var task_source = item.Item3;
                task_source.SetResult(response);
                _requestsByIdSimpleResponse.Remove(response.id);
                _requestsByTimestampSimpleResponse.Remove(timestamp);
                return true;
            }
            else
                return false;
        }
    }

    /// <summary>
    /// No request waits on this kind, so after raising its event this step always returns false and
    /// the chain goes on.
    /// </summary>
    public bool OnReceiveResponse(SimpleRequest response)
    {
        ReceivedResponse_SimpleRequest?.Invoke(response);
        return false;
    }

    public bool OnReceiveResponse(SimpleReject response)
    {
        ReceivedResponse_SimpleReject?.Invoke(response);
        return false;
    }

    public bool OnReceiveResponse(SimpleNotify response)
    {
        ReceivedResponse_SimpleNotify?.Invoke(response);
        return false;
    }

    public bool OnReceiveResponse(DisconnectRequest response)
    {
        ReceivedResponse_DisconnectRequest?.Invoke(response);
        return false;
    }

    public bool OnReceiveResponse(NewMdNotify response)
    {
        ReceivedResponse_NewMdNotify?.Invoke(response);
        return false;
    }

    public bool OnReceiveResponse(GetSymbolRequest response)
    {
        ReceivedResponse_GetSymbolRequest?.Invoke(response);
        return false;
    }

    /// <summary>
    /// A SimpleReject whose id matches a pending SimpleRequest faults that task. Returning true
    /// then keeps the notify event from firing.
    /// </summary>
    public bool OnReceiveReject(SimpleReject reject)
    {
        ReceivedReject_SimpleReject?.Invoke(reject);
        lock(Lock)
        {
            // Looks only in the SimpleResponse table. A reject carrying the id of a pending
            // GetSymbolRequest matches nothing here and goes on to the notify step.
            if (_requestsByIdSimpleResponse.TryGetValue(reject.id, out var item))
            {
                var timestamp = item.Item1;
                var timeout = item.Item2;
                var task_source = item.Item3;
                // The exception message is the reject's ToString text, so callers awaiting the
                // task see the reject contents.
                task_source.SetException(new Exception(reject.ToString()));
                _requestsByIdSimpleResponse.Remove(reject.id);
                _requestsByTimestampSimpleResponse.Remove(timestamp);
                return true;
            }
            else
                return false;
        }
    }

    /// <summary>
    /// Every reject handler other than SimpleReject only raises its event and returns false.
    /// </summary>
    public bool OnReceiveReject(SimpleRequest reject)
    {
        ReceivedReject_SimpleRequest?.Invoke(reject);
        return false;
    }

    public bool OnReceiveReject(SimpleResponse reject)
    {
        ReceivedReject_SimpleResponse?.Invoke(reject);
        return false;
    }

    public bool OnReceiveReject(SimpleNotify reject)
    {
        ReceivedReject_SimpleNotify?.Invoke(reject);
        return false;
    }

    public bool OnReceiveReject(DisconnectRequest reject)
    {
        ReceivedReject_DisconnectRequest?.Invoke(reject);
        return false;
    }

    public bool OnReceiveReject(NewMdNotify reject)
    {
        ReceivedReject_NewMdNotify?.Invoke(reject);
        return false;
    }

    public bool OnReceiveReject(GetSymbolRequest reject)
    {
        ReceivedReject_GetSymbolRequest?.Invoke(reject);
        return false;
    }

    public bool OnReceiveReject(GetSymbolResponse reject)
    {
        ReceivedReject_GetSymbolResponse?.Invoke(reject);
        return false;
    }

    /// <summary>
    /// Last step of the chain. It only raises the event and returns nothing, because nothing after
    /// it needs a decision.
    /// </summary>
    public void OnReceiveNotify(SimpleRequest notify)
    {
        ReceivedNotify_SimpleRequest?.Invoke(notify);
    }

    public void OnReceiveNotify(SimpleResponse notify)
    {
        ReceivedNotify_SimpleResponse?.Invoke(notify);
    }

    public void OnReceiveNotify(SimpleReject notify)
    {
        ReceivedNotify_SimpleReject?.Invoke(notify);
    }

    public void OnReceiveNotify(SimpleNotify notify)
    {
        ReceivedNotify_SimpleNotify?.Invoke(notify);
    }

    public void OnReceiveNotify(DisconnectRequest notify)
    {
        ReceivedNotify_DisconnectRequest?.Invoke(notify);
    }

    public void OnReceiveNotify(NewMdNotify notify)
    {
        ReceivedNotify_NewMdNotify?.Invoke(notify);
    }

    public void OnReceiveNotify(GetSymbolRequest notify)
    {
        ReceivedNotify_GetSymbolRequest?.Invoke(notify);
    }

    public void OnReceiveNotify(GetSymbolResponse notify)
    {
        ReceivedNotify_GetSymbolResponse?.Invoke(notify);
    }

    /// <summary>
    /// Settles every outstanding request before the tables are cleared, so no caller is left
    /// awaiting a task that will never complete.
    /// </summary>
    internal override void ResetRequests()
    {
        // Base reset runs first, before this class faults its own pending tasks.
        base.ResetRequests();

        // Each task source still in the table is incomplete, since every completion path removes
        // its entry. SetException is therefore called once per source.
        foreach(var item in _requestsByIdGetSymbolResponse)
            item.Value.Item3.SetException(new Exception("Reset client!"));
        _requestsByIdGetSymbolResponse.Clear();
        _requestsByTimestampGetSymbolResponse.Clear();
        foreach(var item in _requestsByIdSimpleResponse)
            item.Value.Item3.SetException(new Exception("Reset client!"));
        _requestsByIdSimpleResponse.Clear();
        _requestsByTimestampSimpleResponse.Clear();
    }

    /// <summary>
    /// Expires timed-out requests against the supplied time utc. Only entries with a positive
    /// timeout are in the timestamp tables, so requests without a timeout are never expired here.
    /// </summary>
    internal override void WatchdogRequests(DateTime utc)
    {
        // Base watchdog runs before this class's two tables are checked.
        base.WatchdogRequests(utc);

        // Scans from the oldest send time and stops at the first entry not yet due. A younger
        // entry is checked only after all older ones have left. For example, if A was sent at 0s
        // with a 10s timeout and B at 1s with 2s, then at utc 5s A is not due and B stays pending
        // until A leaves.
        while(_requestsByTimestampGetSymbolResponse.Count > 0)
        {
            // First() is the smallest timestamp, because SortedDictionary enumerates keys in
            // ascending order.
            var pair = _requestsByTimestampGetSymbolResponse.First();
            // The found flag is ignored because both tables always gain and lose an entry
            // together. Every timestamp key therefore has a matching id entry.
            _requestsByIdGetSymbolResponse.TryGetValue(pair.Value, out var item);
            var timestamp = item.Item1;
            var timeout = item.Item2;
            // The deadline is send time plus timeout. For example, 10:00:00 plus 5s is due once
            // utc reaches 10:00:05. DateTime addition throws ArgumentOutOfRangeException if the
            // sum passes DateTime.MaxValue.
            if ((timestamp + timeout) <= utc)
            {
                var task_source = item.Item3;
                task_source.SetException(new Exception("Timeout!"));
                _requestsByIdGetSymbolResponse.Remove(pair.Value);
                _requestsByTimestampGetSymbolResponse.Remove(timestamp);
            }
            else
                break;
        }
        // Same expiry loop for the SimpleResponse tables, run after the GetSymbolResponse tables.
        while(_requestsByTimestampSimpleResponse.Count > 0)
        {
            var pair = _requestsByTimestampSimpleResponse.First();
            _requestsByIdSimpleResponse.TryGetValue(pair.Value, out var item);
            var timestamp = item.Item1;
            var timeout = item.Item2;
            if ((timestamp + timeout) <= utc)
            {
                var task_source = item.Item3;
                task_source.SetException(new Exception("Timeout!"));
                _requestsByIdSimpleResponse.Remove(pair.Value);
                _requestsByTimestampSimpleResponse.Remove(timestamp);
            }
            else
                break;
        }
    }

    /// <summary>
    /// Frames handled by the base client come here with this client as the listener.
    /// </summary>
    internal override bool OnReceive(long type, byte[] buffer, long offset, long size)
    {
        return OnReceiveListener(this, type, buffer, offset, size);
    }
    /// <summary>
    /// Returns true when the type number is one of the eight kinds and the value was handed to the
    /// listener. For any other type it returns false.
    /// </summary>
    internal bool OnReceiveListener(IClientListener listener, long type, byte[] buffer, long offset, long size)
    {
        // The cast to ulong turns a negative type into a large value. For example, -1 becomes
        // 18446744073709551615, which matches no case and ends in the default branch.
        switch((ulong)type)
        {
            case 1: { // SimpleRequest
                // The receiver model is attached to the frame at offset before Verify and
                // Deserialize read from it.
                SimpleRequestReceiverModel.Attach(buffer, offset);
                System.Diagnostics.Debug.Assert(SimpleRequestReceiverModel.Verify(), "com.dordevik.simple.Final.SimpleRequest validation failed!");
                // Deserialize overwrites the stored receiver value through out. The result is a
                // byte count, checked only by the debug assert.
                var result = SimpleRequestReceiverModel.Deserialize(out SimpleRequestReceiverValue);
                System.Diagnostics.Debug.Assert((result > 0), "com.dordevik.simple.Final.SimpleRequest deserialization failed!");
                if (Logging)
                {
                    var text = SimpleRequestReceiverValue.ToString();
                    listener.OnReceiveLog(text);
                }
                // For this client this call enters the OnReceive chain above, which completes any
                // pending task and raises the events.
                listener.OnReceive(SimpleRequestReceiverValue);
                // The frame counts as handled as soon as the listener call returns, whatever the
                // chain decided.
                return true;
            }
            case 2: { // SimpleResponse
                SimpleResponseReceiverModel.Attach(buffer, offset);
                System.Diagnostics.Debug.Assert(SimpleResponseReceiverModel.Verify(), "com.dordevik.simple.Final.SimpleResponse validation failed!");
                var result = SimpleResponseReceiverModel.Deserialize(out SimpleResponseReceiverValue);
                System.Diagnostics.Debug.Assert((result > 0), "com.dordevik.simple.Final.SimpleResponse deserialization failed!");
                if (Logging)
                {
                    var text = SimpleResponseReceiverValue.ToString();
                    listener.OnReceiveLog(text);
                }
                listener.OnReceive(SimpleResponseReceiverValue);
                return true;
            }
            case 3: { // SimpleReject
                SimpleRejectReceiverModel.Attach(buffer, offset);
                System.Diagnostics.Debug.Assert(SimpleRejectReceiverModel.Verify(), "com.dordevik.simple.Final.SimpleReject validation failed!");
                var result = SimpleRejectReceiverModel.Deserialize(out SimpleRejectReceiverValue);
                System.Diagnostics.Debug.Assert((result > 0), "com.dordevik.simple.Final.SimpleReject deserialization failed!");
                if (Logging)
                {
                    var text = SimpleRejectReceiverValue.ToString();
                    listener.OnReceiveLog(text);
                }
                listener.OnReceive(SimpleRejectReceiverValue);
                return true;
            }
            case 4: { // SimpleNotify
                SimpleNotifyReceiverModel.Attach(buffer, offset);
                System.Diagnostics.Debug.Assert(SimpleNotifyReceiverModel.Verify(), "com.dordevik.simple.Final.SimpleNotify validation failed!");
                var result = SimpleNotifyReceiverModel.Deserialize(out SimpleNotifyReceiverValue);
                System.Diagnostics.Debug.Assert((result > 0), "com.dordevik.simple.Final.SimpleNotify deserialization failed!");
                if (Logging)
                {
                    var text = SimpleNotifyReceiverValue.ToString();
                    listener.OnReceiveLog(text);
                }
                listener.OnReceive(SimpleNotifyReceiverValue);
                return true;
            }
            case 5: { // DisconnectRequest
                DisconnectRequestReceiverModel.Attach(buffer, offset);
                System.Diagnostics.Debug.Assert(DisconnectRequestReceiverModel.Verify(), "com.dordevik.simple.Final.DisconnectRequest validation failed!");
                var result = DisconnectRequestReceiverModel.Deserialize(out DisconnectRequestReceiverValue);
                System.Diagnostics.Debug.Assert((result > 0), "com.dordevik.simple.Final.DisconnectRequest deserialization failed!");
                if (Logging)
                {
                    var text = DisconnectRequestReceiverValue.ToString();
                    listener.OnReceiveLog(text);
                }
                listener.OnReceive(DisconnectRequestReceiverValue);
                return true;
            }
            case 6: { // NewMdNotify
                NewMdNotifyReceiverModel.Attach(buffer, offset);
                System.Diagnostics.Debug.Assert(NewMdNotifyReceiverModel.Verify(), "com.dordevik.simple.Final.NewMdNotify validation failed!");
                var result = NewMdNotifyReceiverModel.Deserialize(out NewMdNotifyReceiverValue);
                System.Diagnostics.Debug.Assert((result > 0), "com.dordevik.simple.Final.NewMdNotify deserialization failed!");
                if (Logging)
                {
                    var text = NewMdNotifyReceiverValue.ToString();
                    listener.OnReceiveLog(text);
                }
                listener.OnReceive(NewMdNotifyReceiverValue);
                return true;
            }
            case 7: { // GetSymbolRequest
                GetSymbolRequestReceiverModel.Attach(buffer, offset);
                System.Diagnostics.Debug.Assert(GetSymbolRequestReceiverModel.Verify(), "com.dordevik.simple.Final.GetSymbolRequest validation failed!");
                var result = GetSymbolRequestReceiverModel.Deserialize(out GetSymbolRequestReceiverValue);
                System.Diagnostics.Debug.Assert((result > 0), "com.dordevik.simple.Final.GetSymbolRequest deserialization failed!");
                if (Logging)
                {
                    var text = GetSymbolRequestReceiverValue.ToString();
                    listener.OnReceiveLog(text);
                }
                listener.OnReceive(GetSymbolRequestReceiverValue);
                return true;
            }
            case 8: { // GetSymbolResponse
                GetSymbolResponseReceiverModel.Attach(buffer, offset);
                System.Diagnostics.Debug.Assert(GetSymbolResponseReceiverModel.Verify(), "com.dordevik.simple.Final.GetSymbolResponse validation failed!");
                var result = GetSymbolResponseReceiverModel.Deserialize(out GetSymbolResponseReceiverValue);
                System.Diagnostics.Debug.Assert((result > 0), "com.dordevik.simple.Final.GetSymbolResponse deserialization failed!");
                if (Logging)
                {
                    var text = GetSymbolResponseReceiverValue.ToString();
                    listener.OnReceiveLog(text);
                }
                listener.OnReceive(GetSymbolResponseReceiverValue);
                return true;
            }
            // Unknown type numbers skip every model and fall through to the false return.
            default: break;
        }
        // False tells the caller that no case handled this type number.
        return false;
    }

    // Request/Response - using Task extensions
    private Dictionary<Guid, Tuple<DateTime, TimeSpan, TaskCompletionSource<GetSymbolResponse>>> _requestsByIdGetSymbolResponse;
    /// <summary>
    /// Holds only the GetSymbolRequest entries that were given a positive timeout, ordered by send
    /// time for WatchdogRequests.
    /// </summary>
    private SortedDictionary<DateTime, Guid> _requestsByTimestampGetSymbolResponse;
    /// <summary>
    /// Pending SimpleRequest calls by id. OnReceiveResponse(SimpleResponse) and
    /// OnReceiveReject(SimpleReject) both consult this table.
    /// </summary>
    private Dictionary<Guid, Tuple<DateTime, TimeSpan, TaskCompletionSource<SimpleResponse>>> _requestsByIdSimpleResponse;
    /// <summary>
    /// SimpleRequest entries that have a positive timeout. Keys are unique because Timestamp
    /// strictly increases across both request kinds.
    /// </summary>
    private SortedDictionary<DateTime, Guid> _requestsByTimestampSimpleResponse;
}

} // namespace com.dordevik.simple.Final.FBE
