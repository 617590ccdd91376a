/*
 * Client-side dispatcher for eight message types of a "simple" protocol on top of the base Client.
 * Outgoing values are serialized into SendBuffer through per-type sender models and passed to
 * SendSerialized. Incoming frames are decoded by type code into reused per-type receiver values.
 * Each value is then routed through a response, reject, notify chain that raises events.
 * SimpleRequest and GetSymbolRequest calls return tasks that stay in pending tables keyed by
 * request id. Those tasks are completed by a matching reply, faulted by a SimpleReject, a reset or
 * the watchdog timeout, and all table access is guarded by the base Lock.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using com.dordevik.FBE.Final;

namespace com.dordevik.simple.Final.FBE
{
    /// <summary>
    /// The class is its own listener: the parameterless overloads pass `this`, while the *Listener
    /// overloads let another IFinalClientListener receive the log and OnReceive callbacks in its
    /// place.
    /// </summary>
    public class FinalClient : com.dordevik.FBE.Final.Client, IFinalClientListener, com.dordevik.FBE.Final.IClientListener, com.dordevik.FBE.Final.ISenderListener, com.dordevik.FBE.Final.IReceiverListener, IFinalSenderListener, IFinalReceiverListener
    {
        /// <summary>
        /// Each message type has three fields. The sender model writes into the shared SendBuffer.
        /// The receiver value holds the last decoded message of that type. The receiver model reads
        /// from whatever incoming buffer it is attached to.
        /// </summary>
        public readonly SimpleRequestFinalModel SimpleRequestSenderModel;
        /// <summary>
        /// Receiver values are overwritten by every incoming message of their type, so a reference
        /// kept after OnReceive returns shows the next message's data once another arrives.
        /// </summary>
        private SimpleRequest SimpleRequestReceiverValue;
        private readonly SimpleRequestFinalModel SimpleRequestReceiverModel;

        public readonly SimpleResponseFinalModel SimpleResponseSenderModel;
        private SimpleResponse SimpleResponseReceiverValue;
        private readonly SimpleResponseFinalModel SimpleResponseReceiverModel;

        public readonly SimpleRejectFinalModel SimpleRejectSenderModel;
        private SimpleReject SimpleRejectReceiverValue;
        private readonly SimpleRejectFinalModel SimpleRejectReceiverModel;

        public readonly SimpleNotifyFinalModel SimpleNotifySenderModel;
        private SimpleNotify SimpleNotifyReceiverValue;
        private readonly SimpleNotifyFinalModel SimpleNotifyReceiverModel;

        public readonly DisconnectRequestFinalModel DisconnectRequestSenderModel;
        private DisconnectRequest DisconnectRequestReceiverValue;
        private readonly DisconnectRequestFinalModel DisconnectRequestReceiverModel;

        public readonly NewMdNotifyFinalModel NewMdNotifySenderModel;
        private NewMdNotify NewMdNotifyReceiverValue;
        private readonly NewMdNotifyFinalModel NewMdNotifyReceiverModel;

        public readonly GetSymbolRequestFinalModel GetSymbolRequestSenderModel;
        private GetSymbolRequest GetSymbolRequestReceiverValue;
        private readonly GetSymbolRequestFinalModel GetSymbolRequestReceiverModel;

        public readonly GetSymbolResponseFinalModel GetSymbolResponseSenderModel;
        private GetSymbolResponse GetSymbolResponseReceiverValue;
        private readonly GetSymbolResponseFinalModel GetSymbolResponseReceiverModel;

        /// <summary>
        /// Pending GetSymbol requests keyed by request id. Each tuple holds the unique send
        /// timestamp, the caller's timeout and the completion source whose task was returned to the
        /// caller.
        /// </summary>
        private System.Collections.Generic.Dictionary<System.Guid, System.Tuple<System.DateTime, System.TimeSpan, System.Threading.Tasks.TaskCompletionSource<GetSymbolResponse>>> _requestsByIdGetSymbolResponse;
        /// <summary>
        /// Index of the same pending GetSymbol requests ordered by send timestamp. Only requests
        /// with a positive timeout are entered, so this holds a subset of the id table, and the
        /// watchdog scans it oldest first.
        /// </summary>
        private System.Collections.Generic.SortedDictionary<System.DateTime, System.Guid> _requestsByTimestampGetSymbolResponse;
        /// <summary>
        /// SimpleResponse counterparts of the two tables above. They are filled by
        /// Request(SimpleRequest) and drained by a SimpleResponse, a SimpleReject, a reset or a
        /// timeout.
        /// </summary>
        private System.Collections.Generic.Dictionary<System.Guid, System.Tuple<System.DateTime, System.TimeSpan, System.Threading.Tasks.TaskCompletionSource<SimpleResponse>>> _requestsByIdSimpleResponse;
        private System.Collections.Generic.SortedDictionary<System.DateTime, System.Guid> _requestsByTimestampSimpleResponse;

        /// <summary>
        /// Uses the base-created buffers. Every sender model below wraps SendBuffer, so all of them
        /// write into that single buffer.
        /// </summary>
        public FinalClient() : base(true) {
            // The sender model is bound to SendBuffer once here, which is why the Send methods can
            // serialize and then hand only a byte count to SendSerialized.
            SimpleRequestSenderModel = new SimpleRequestFinalModel(SendBuffer);
            // Starts with the type's Default value so the field holds a value before the first
            // message of this type arrives.
            SimpleRequestReceiverValue = SimpleRequest.Default;
            // Created without a buffer; OnReceiveListener attaches it to each incoming buffer and
            // offset before reading.
            SimpleRequestReceiverModel = new SimpleRequestFinalModel();

            SimpleResponseSenderModel = new SimpleResponseFinalModel(SendBuffer);
            SimpleResponseReceiverValue = SimpleResponse.Default;
            SimpleResponseReceiverModel = new SimpleResponseFinalModel();

            SimpleRejectSenderModel = new SimpleRejectFinalModel(SendBuffer);
            SimpleRejectReceiverValue = SimpleReject.Default;
            SimpleRejectReceiverModel = new SimpleRejectFinalModel();

            SimpleNotifySenderModel = new SimpleNotifyFinalModel(SendBuffer);
            SimpleNotifyReceiverValue = SimpleNotify.Default;
            SimpleNotifyReceiverModel = new SimpleNotifyFinalModel();

            DisconnectRequestSenderModel = new DisconnectRequestFinalModel(SendBuffer);
            DisconnectRequestReceiverValue = DisconnectRequest.Default;
            DisconnectRequestReceiverModel = new DisconnectRequestFinalModel();

            NewMdNotifySenderModel = new NewMdNotifyFinalModel(SendBuffer);
            NewMdNotifyReceiverValue = NewMdNotify.Default;
            NewMdNotifyReceiverModel = new NewMdNotifyFinalModel();

            GetSymbolRequestSenderModel = new GetSymbolRequestFinalModel(SendBuffer);
            GetSymbolRequestReceiverValue = GetSymbolRequest.Default;
            GetSymbolRequestReceiverModel = new GetSymbolRequestFinalModel();

            GetSymbolResponseSenderModel = new GetSymbolResponseFinalModel(SendBuffer);
            GetSymbolResponseReceiverValue = GetSymbolResponse.Default;
            GetSymbolResponseReceiverModel = new GetSymbolResponseFinalModel();

            // The four request tables start empty. Nothing is pending until a Request call sends
            // successfully.
            _requestsByIdGetSymbolResponse = new System.Collections.Generic.Dictionary<System.Guid, System.Tuple<System.DateTime, System.TimeSpan, System.Threading.Tasks.TaskCompletionSource<GetSymbolResponse>>>();
            _requestsByTimestampGetSymbolResponse = new System.Collections.Generic.SortedDictionary<System.DateTime, System.Guid>();
            _requestsByIdSimpleResponse = new System.Collections.Generic.Dictionary<System.Guid, System.Tuple<System.DateTime, System.TimeSpan, System.Threading.Tasks.TaskCompletionSource<SimpleResponse>>>();
            _requestsByTimestampSimpleResponse = new System.Collections.Generic.SortedDictionary<System.DateTime, System.Guid>();
        }

        /// <summary>
        /// Same setup as the parameterless constructor, but over buffers supplied by the caller and
        /// handed to the base class. SendBuffer is read after base construction, so the sender
        /// models wrap the base's send buffer.
        /// </summary>
        public FinalClient(com.dordevik.FBE.Final.Buffer sendBuffer, com.dordevik.FBE.Final.Buffer receiveBuffer) : base(sendBuffer, receiveBuffer, true) {
            SimpleRequestSenderModel = new SimpleRequestFinalModel(SendBuffer);
            SimpleRequestReceiverValue = SimpleRequest.Default;
            SimpleRequestReceiverModel = new SimpleRequestFinalModel();

            SimpleResponseSenderModel = new SimpleResponseFinalModel(SendBuffer);
            SimpleResponseReceiverValue = SimpleResponse.Default;
            SimpleResponseReceiverModel = new SimpleResponseFinalModel();

            SimpleRejectSenderModel = new SimpleRejectFinalModel(SendBuffer);
            SimpleRejectReceiverValue = SimpleReject.Default;
            SimpleRejectReceiverModel = new SimpleRejectFinalModel();

            SimpleNotifySenderModel = new SimpleNotifyFinalModel(SendBuffer);
            SimpleNotifyReceiverValue = SimpleNotify.Default;
            SimpleNotifyReceiverModel = new SimpleNotifyFinalModel();

            DisconnectRequestSenderModel = new DisconnectRequestFinalModel(SendBuffer);
            DisconnectRequestReceiverValue = DisconnectRequest.Default;
            DisconnectRequestReceiverModel = new DisconnectRequestFinalModel();

            NewMdNotifySenderModel = new NewMdNotifyFinalModel(SendBuffer);
            NewMdNotifyReceiverValue = NewMdNotify.Default;
            NewMdNotifyReceiverModel = new NewMdNotifyFinalModel();

            GetSymbolRequestSenderModel = new GetSymbolRequestFinalModel(SendBuffer);
            GetSymbolRequestReceiverValue = GetSymbolRequest.Default;
            GetSymbolRequestReceiverModel = new GetSymbolRequestFinalModel();

            GetSymbolResponseSenderModel = new GetSymbolResponseFinalModel(SendBuffer);
            GetSymbolResponseReceiverValue = GetSymbolResponse.Default;
            GetSymbolResponseReceiverModel = new GetSymbolResponseFinalModel();

            _requestsByIdGetSymbolResponse = new System.Collections.Generic.Dictionary<System.Guid, System.Tuple<System.DateTime, System.TimeSpan, System.Threading.Tasks.TaskCompletionSource<GetSymbolResponse>>>();
            _requestsByTimestampGetSymbolResponse = new System.Collections.Generic.SortedDictionary<System.DateTime, System.Guid>();
            _requestsByIdSimpleResponse = new System.Collections.Generic.Dictionary<System.Guid, System.Tuple<System.DateTime, System.TimeSpan, System.Threading.Tasks.TaskCompletionSource<SimpleResponse>>>();
            _requestsByTimestampSimpleResponse = new System.Collections.Generic.SortedDictionary<System.DateTime, System.Guid>();
        }

        /// <summary>
        /// A zero timeout means the request never enters the timestamp index. It then waits until a
        /// response, a reject or a reset.
        /// </summary>
        public Task<SimpleResponse> Request(SimpleRequest value) { return RequestListener(this, value, TimeSpan.Zero); }
        public Task<SimpleResponse> Request(SimpleRequest value, TimeSpan timeout) { return RequestListener(this, value, timeout); }
        public Task<SimpleResponse> RequestListener(IFinalClientListener listener, SimpleRequest value) { return RequestListener(listener, value, TimeSpan.Zero); }
        /// <summary>
        /// Sends the request and returns a task for its SimpleResponse. A send result of 0 or less
        /// returns an already faulted task and records nothing. Otherwise the task is parked under
        /// value.id until OnReceiveResponse, OnReceiveReject, ResetRequests or WatchdogRequests
        /// completes it.
        /// </summary>
        public Task<SimpleResponse> RequestListener(IFinalClientListener listener, SimpleRequest value, TimeSpan timeout)
        {
            // The send and the table insert happen under the same lock the receive, reset and
            // watchdog paths take, so a reply handled under that lock cannot look up the id before
            // it has been stored.
            lock (Lock)
            {
                TaskCompletionSource<SimpleResponse> tcs = new System.Threading.Tasks.TaskCompletionSource<SimpleResponse>();
                Task<SimpleResponse> task = tcs.Task;

                // The clock is read before sending, so the timeout counts from just before the
                // bytes were handed off.
                DateTime utc = DateTime.UtcNow;
                long sent = SendListener(listener, value);
                if (sent > 0)
                {
                    // Makes Timestamp strictly increasing so it can be a unique key in the sorted
                    // index. For example, if Timestamp is at tick 1000 and utc is also 1000, the
                    // new stamp is 1001. If utc is then 1005, it is used as is. The field is
                    // shared by both request kinds, so stamps are unique across them too.
                    Timestamp = (utc <= Timestamp) ? new DateTime(Timestamp.Ticks + 1) : utc;
                    // Dictionary.Add throws ArgumentException if another request with the same id
                    // is still pending. The message has already been sent by then.
                    _requestsByIdSimpleResponse.Add(value.id, new System.Tuple<System.DateTime, System.TimeSpan, System.Threading.Tasks.TaskCompletionSource<SimpleResponse>>(Timestamp, timeout, tcs));
                    // Only positive timeouts are indexed for the watchdog. A negative or zero
                    // TimeSpan leaves the request in the id table alone.
                    if (timeout.Ticks > 0) _requestsByTimestampSimpleResponse.Add(Timestamp, value.id);
                }
                else
                    tcs.SetException(new System.Exception("Send request failed!"));

                return task;
            }
        }
        /// <summary>
        /// DisconnectRequest expects no reply, so these overloads return a plain Task with no
        /// result.
        /// </summary>
        public Task Request(DisconnectRequest value) { return RequestListener(this, value, TimeSpan.Zero); }
        public Task Request(DisconnectRequest value, TimeSpan timeout) { return RequestListener(this, value, timeout); }
        public Task RequestListener(IFinalClientListener listener, DisconnectRequest value) { return RequestListener(listener, value, TimeSpan.Zero); }
        /// <summary>
        /// The timeout is accepted for a matching signature but not stored. The task completes as
        /// soon as the send returns, and no pending entry is created, so the watchdog and reset do
        /// not touch it.
        /// </summary>
        public Task RequestListener(IFinalClientListener listener, DisconnectRequest value, TimeSpan timeout)
        {
            TaskCompletionSource tcs = new System.Threading.Tasks.TaskCompletionSource();
            Task task = tcs.Task;

            long sent = SendListener(listener, value);
            // Success here means only that the send reported more than zero, not that the peer
            // received or acted on the request.
            if (sent > 0)
                tcs.SetResult();
            else
                tcs.SetException(new System.Exception("Send request failed!"));

            return task;
        }
        public Task<GetSymbolResponse> Request(GetSymbolRequest value) { return RequestListener(this, value, TimeSpan.Zero); }
        public Task<GetSymbolResponse> Request(GetSymbolRequest value, TimeSpan timeout) { return RequestListener(this, value, timeout); }
        public Task<GetSymbolResponse> RequestListener(IFinalClientListener listener, GetSymbolRequest value) { return RequestListener(listener, value, TimeSpan.Zero); }
        /// <summary>
        /// Same flow as the SimpleRequest overload, using the GetSymbol tables. It shares the
        /// Timestamp sequence, so the two request kinds never produce the same stamp.
        /// </summary>
        public Task<GetSymbolResponse> RequestListener(IFinalClientListener listener, GetSymbolRequest value, TimeSpan timeout)
        {
            lock (Lock)
            {
                TaskCompletionSource<GetSymbolResponse> tcs = new System.Threading.Tasks.TaskCompletionSource<GetSymbolResponse>();
                Task<GetSymbolResponse> task = tcs.Task;

                DateTime utc = DateTime.UtcNow;
                long sent = SendListener(listener, value);
                if (sent > 0)
                {
                    Timestamp = (utc <= Timestamp) ? new DateTime(Timestamp.Ticks + 1) : utc;
                    _requestsByIdGetSymbolResponse.Add(value.id, new System.Tuple<System.DateTime, System.TimeSpan, System.Threading.Tasks.TaskCompletionSource<GetSymbolResponse>>(Timestamp, timeout, tcs));
                    if (timeout.Ticks > 0) _requestsByTimestampGetSymbolResponse.Add(Timestamp, value.id);
                }
                else
                    tcs.SetException(new System.Exception("Send request failed!"));

                return task;
            }
        }

    #region Send methods

        /// <summary>
        /// Untyped entry point that routes to the matching typed SendListener.
        /// </summary>
        public long Send(object obj) { return SendListener(this, obj); }
        /// <summary>
        /// Routes a boxed value by its runtime type. It returns 0 without sending when the type is
        /// not one of the eight, or when the value's FBEType differs from its model's type
        /// constant.
        /// </summary>
        public long SendListener(IFinalClientListener listener, object obj)
        {
            switch (obj)
            {
                case SimpleRequest value:
                    // The break leaves the switch and falls to `return 0`, so a mismatched type
                    // code is a silent no-send, not an exception.
                    if (value.FBEType != SimpleRequestFinalModel.FBETypeConst) break;
                    return SendListener(listener, value);
                case SimpleResponse value:
                    if (value.FBEType != SimpleResponseFinalModel.FBETypeConst) break;
                    return SendListener(listener, value);
                case SimpleReject value:
                    if (value.FBEType != SimpleRejectFinalModel.FBETypeConst) break;
                    return SendListener(listener, value);
                case SimpleNotify value:
                    if (value.FBEType != SimpleNotifyFinalModel.FBETypeConst) break;
                    return SendListener(listener, value);
                case DisconnectRequest value:
                    if (value.FBEType != DisconnectRequestFinalModel.FBETypeConst) break;
                    return SendListener(listener, value);
                case NewMdNotify value:
                    if (value.FBEType != NewMdNotifyFinalModel.FBETypeConst) break;
                    return SendListener(listener, value);
                case GetSymbolRequest value:
                    if (value.FBEType != GetSymbolRequestFinalModel.FBETypeConst) break;
                    return SendListener(listener, value);
                case GetSymbolResponse value:
                    if (value.FBEType != GetSymbolResponseFinalModel.FBETypeConst) break;
                    return SendListener(listener, value);
                default:
                    break;
            }
            // Reached for null, for unknown types and for FBEType mismatches. A caller such as
            // RequestListener treats this 0 as a failed send.
            return 0;
        }

        public long Send(SimpleRequest value) { return SendListener(this, value); }
        /// <summary>
        /// Each typed send follows the same steps: serialize into SendBuffer, check in debug
        /// builds, optionally log the text form, then let the base send the serialized byte count.
        /// </summary>
        public long SendListener(IFinalClientListener listener, SimpleRequest value)
        {
            // Serialize returns the number of bytes written. That count, not the value, is what
            // SendSerialized needs.
            long serialized = SimpleRequestSenderModel.Serialize(value);
            // Debug.Assert is compiled out of release builds, so a failed serialize or verify is
            // only caught in debug. Release code goes on to SendSerialized with whatever count was
            // returned.
            Debug.Assert((serialized > 0), "com.dordevik.simple.Final.SimpleRequest serialization failed!");
            Debug.Assert(SimpleRequestSenderModel.Verify(), "com.dordevik.simple.Final.SimpleRequest validation failed!");

            // Logging builds the string with ToString only when enabled. The log goes to the
            // supplied listener, which may differ from this client.
            if (Logging)
            {
                string message = value.ToString();
                listener.OnSendLog(message);
            }

            // The result of SendSerialized is returned unchanged. The request methods read a value
            // above 0 as success.
            return SendSerialized(listener, serialized);
        }

        public long Send(SimpleResponse value) { return SendListener(this, value); }
        /// <summary>
        /// Sends a SimpleResponse as a standalone message. Nothing in this client tracks it as a
        /// pending request.
        /// </summary>
        public long SendListener(IFinalClientListener listener, SimpleResponse value)
        {
            long serialized = SimpleResponseSenderModel.Serialize(value);
            Debug.Assert((serialized > 0), "com.dordevik.simple.Final.SimpleResponse serialization failed!");
            Debug.Assert(SimpleResponseSenderModel.Verify(), "com.dordevik.simple.Final.SimpleResponse validation failed!");

            if (Logging)
            {
                string message = value.ToString();
                listener.OnSendLog(message);
            }

            return SendSerialized(listener, serialized);
        }

        public long Send(SimpleReject value) { return SendListener(this, value); }
        /// <summary>
        /// SimpleReject goes out through the same serialize, assert, log and send sequence, into
        /// the shared SendBuffer.
        /// </summary>
        public long SendListener(IFinalClientListener listener, SimpleReject value)
        {
            long serialized = SimpleRejectSenderModel.Serialize(value);
            Debug.Assert((serialized > 0), "com.dordevik.simple.Final.SimpleReject serialization failed!");
            Debug.Assert(SimpleRejectSenderModel.Verify(), "com.dordevik.simple.Final.SimpleReject validation failed!");

            if (Logging)
            {
                string message = value.ToString();
                listener.OnSendLog(message);
            }

            return SendSerialized(listener, serialized);
        }

        public long Send(SimpleNotify value) { return SendListener(this, value); }
        /// <summary>
        /// SimpleNotify has no request tracking on either side here. It is only serialized and
        /// sent.
        /// </summary>
        public long SendListener(IFinalClientListener listener, SimpleNotify value)
        {
            long serialized = SimpleNotifySenderModel.Serialize(value);
            Debug.Assert((serialized > 0), "com.dordevik.simple.Final.SimpleNotify serialization failed!");
            Debug.Assert(SimpleNotifySenderModel.Verify(), "com.dordevik.simple.Final.SimpleNotify validation failed!");

            if (Logging)
            {
                string message = value.ToString();
                listener.OnSendLog(message);
            }

            return SendSerialized(listener, serialized);
        }

        public long Send(DisconnectRequest value) { return SendListener(this, value); }
        /// <summary>
        /// Also called by RequestListener(DisconnectRequest), whose task result depends solely on
        /// this return value.
        /// </summary>
        public long SendListener(IFinalClientListener listener, DisconnectRequest value)
        {
            long serialized = DisconnectRequestSenderModel.Serialize(value);
            Debug.Assert((serialized > 0), "com.dordevik.simple.Final.DisconnectRequest serialization failed!");
            Debug.Assert(DisconnectRequestSenderModel.Verify(), "com.dordevik.simple.Final.DisconnectRequest validation failed!");

            if (Logging)
            {
                string message = value.ToString();
                listener.OnSendLog(message);
            }

            return SendSerialized(listener, serialized);
        }

        public long Send(NewMdNotify value) { return SendListener(this, value); }
        /// <summary>
        /// NewMdNotify is sent with the same pattern through its own sender model over SendBuffer.
        /// </summary>
        public long SendListener(IFinalClientListener listener, NewMdNotify value)
        {
            long serialized = NewMdNotifySenderModel.Serialize(value);
            Debug.Assert((serialized > 0), "com.dordevik.simple.Final.NewMdNotify serialization failed!");
            Debug.Assert(NewMdNotifySenderModel.Verify(), "com.dordevik.simple.Final.NewMdNotify validation failed!");

            if (Logging)
            {
                string message = value.ToString();
                listener.OnSendLog(message);
            }

            return SendSerialized(listener, serialized);
        }

        public long Send(GetSymbolRequest value) { return SendListener(this, value); }
        /// <summary>
        /// Called by RequestListener(GetSymbolRequest) while that method holds Lock, so the
        /// serialize and send run under the lock in that path.
        /// </summary>
        public long SendListener(IFinalClientListener listener, GetSymbolRequest value)
        {
            long serialized = GetSymbolRequestSenderModel.Serialize(value);
            Debug.Assert((serialized > 0), "com.dordevik.simple.Final.GetSymbolRequest serialization failed!");
            Debug.Assert(GetSymbolRequestSenderModel.Verify(), "com.dordevik.simple.Final.GetSymbolRequest validation failed!");

            if (Logging)
            {
                string message = value.ToString();
                listener.OnSendLog(message);
            }

            return SendSerialized(listener, serialized);
        }

        public long Send(GetSymbolResponse value) { return SendListener(this, value); }
        /// <summary>
        /// GetSymbolResponse can be sent directly, though this client otherwise treats it as the
        /// reply to its own GetSymbolRequest.
        /// </summary>
        public long SendListener(IFinalClientListener listener, GetSymbolResponse value)
        {
            long serialized = GetSymbolResponseSenderModel.Serialize(value);
            Debug.Assert((serialized > 0), "com.dordevik.simple.Final.GetSymbolResponse serialization failed!");
            Debug.Assert(GetSymbolResponseSenderModel.Verify(), "com.dordevik.simple.Final.GetSymbolResponse validation failed!");

            if (Logging)
            {
                string message = value.ToString();
                listener.OnSendLog(message);
            }

            return SendSerialized(listener, serialized);
        }

    #endregion

    #region Receive responses methods

        /// <summary>
        /// Completes the pending GetSymbol request whose id matches. It returns true to end the
        /// receive chain, and false when no request is pending under that id.
        /// </summary>
        public bool OnReceiveResponse(GetSymbolResponse response)
        {
            // The event fires for every GetSymbolResponse, matched or not. It fires before the
            // lock is taken, so handlers run without holding Lock.
            ReceivedResponse_GetSymbolResponse?.Invoke(response);

            lock (Lock)
            {
                // The match is by id only; the timestamp and timeout stored with it are used just
                // to clean up the sorted index.
                if (_requestsByIdGetSymbolResponse.TryGetValue(response.id, out System.Tuple<System.DateTime, System.TimeSpan, System.Threading.Tasks.TaskCompletionSource<GetSymbolResponse>> value))
                {
                    (System.DateTime timestamp, System.TimeSpan timespan, System.Threading.Tasks.TaskCompletionSource<GetSymbolResponse> tcs) = value;

                    // The caller's awaited task receives the decoded value. That value is the
                    // reused receiver field, so its contents change when the next
                    // GetSymbolResponse is decoded.
                    tcs.SetResult(response);
                    _requestsByIdGetSymbolResponse.Remove(response.id);
                    // For zero-timeout requests this timestamp was never indexed, so the Remove
                    // simply finds nothing.
                    _requestsByTimestampGetSymbolResponse.Remove(timestamp);
                    return true;
                }
                else
                    return false;
            }
        }
        /// <summary>
        /// Same matching as above for SimpleResponse against the SimpleResponse tables.
        /// </summary>
        public bool OnReceiveResponse(SimpleResponse response)
        {
            ReceivedResponse_SimpleResponse?.Invoke(response);

            lock (Lock)
            {
                if (_requestsByIdSimpleResponse.TryGetValue(response.id, out System.Tuple<System.DateTime, System.TimeSpan, System.Threading.Tasks.TaskCompletionSource<SimpleResponse>> value))
                {
                    (System.DateTime timestamp, System.TimeSpan timespan, System.Threading.Tasks.TaskCompletionSource<SimpleResponse> tcs) = value;

                    tcs.SetResult(response);
                    _requestsByIdSimpleResponse.Remove(response.id);
                    _requestsByTimestampSimpleResponse.Remove(timestamp);
                    return true;
                }
                else
                    return false;
            }
        }
        /// <summary>
        /// None of the remaining types completes a request here. Each raises its response event and
        /// returns false, so OnReceive goes on to the reject stage.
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

    #endregion

    #region Receive rejects methods

        /// <summary>
        /// A SimpleReject whose id matches a pending SimpleRequest faults that request's task. An
        /// unmatched reject returns false and falls through to the notify stage.
        /// </summary>
        public bool OnReceiveReject(SimpleReject reject)
        {
            ReceivedReject_SimpleReject?.Invoke(reject);

            lock (Lock)
            {
                // Rejects are looked up only in the SimpleResponse table, so a SimpleReject does
                // not end a pending GetSymbol request even with the same id.
                if (_requestsByIdSimpleResponse.TryGetValue(reject.id, out System.Tuple<System.DateTime, System.TimeSpan, System.Threading.Tasks.TaskCompletionSource<SimpleResponse>> value))
                {
                    (System.DateTime timestamp, System.TimeSpan timespan, System.Threading.Tasks.TaskCompletionSource<SimpleResponse> tcs) = value;

                    // The exception message is the reject's ToString text. It is the only place
                    // the reject's fields reach the awaiting caller.
                    tcs.SetException(new System.Exception(reject.ToString()));
                    _requestsByIdSimpleResponse.Remove(reject.id);
                    _requestsByTimestampSimpleResponse.Remove(timestamp);
                    return true;
                }
                else
                    return false;
            }
        }
        /// <summary>
        /// The other types have no pending table to reject. Each raises its event and returns
        /// false.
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

    #endregion

    #region Receive notifications methods

        /// <summary>
        /// Notify handlers are the last stage of the receive chain. They get the message only when
        /// neither the response stage nor the reject stage claimed it.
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

    #endregion

    #region OnReceive methods

        /// <summary>
        /// Every type runs the same chain: response stage, then reject stage, then notify. The
        /// &amp;&amp; short-circuits, so a stage returning true stops the later ones.
        /// </summary>
        public void OnReceive(SimpleRequest value)
        {
            if (!OnReceiveResponse(value) && !OnReceiveReject(value))
                OnReceiveNotify(value);
        }
        public void OnReceive(SimpleResponse value)
        {
            if (!OnReceiveResponse(value) && !OnReceiveReject(value))
                OnReceiveNotify(value);
        }
        /// <summary>
        /// A SimpleReject first raises ReceivedResponse_SimpleReject, then tries to fault a pending
        /// SimpleRequest. It reaches ReceivedNotify_SimpleReject only if no request with its id was
        /// pending.
        /// </summary>
        public void OnReceive(SimpleReject value)
        {
            if (!OnReceiveResponse(value) && !OnReceiveReject(value))
                OnReceiveNotify(value);
        }
        public void OnReceive(SimpleNotify value)
        {
            if (!OnReceiveResponse(value) && !OnReceiveReject(value))
                OnReceiveNotify(value);
        }
        public void OnReceive(DisconnectRequest value)
        {
            if (!OnReceiveResponse(value) && !OnReceiveReject(value))
                OnReceiveNotify(value);
        }
        public void OnReceive(NewMdNotify value)
        {
            if (!OnReceiveResponse(value) && !OnReceiveReject(value))
                OnReceiveNotify(value);
        }
        public void OnReceive(GetSymbolRequest value)
        {
            if (!OnReceiveResponse(value) && !OnReceiveReject(value))
                OnReceiveNotify(value);
        }
        /// <summary>
        /// Example: a GetSymbolResponse with no pending id raises
        /// ReceivedResponse_GetSymbolResponse, then ReceivedReject_GetSymbolResponse, then
        /// ReceivedNotify_GetSymbolResponse. A matched one raises only the first event and
        /// completes the task.
        /// </summary>
        public void OnReceive(GetSymbolResponse value)
        {
            if (!OnReceiveResponse(value) && !OnReceiveReject(value))
                OnReceiveNotify(value);
        }

    #endregion

        /// <summary>
        /// Faults every pending SimpleRequest and GetSymbolRequest task with "Reset client!" and
        /// empties all four tables, after the base reset runs.
        /// </summary>
        internal override void ResetRequests()
        {
            base.ResetRequests();

            // The loop only reads the dictionary, and the tables are cleared after it, so the
            // collection is not modified during enumeration.
            foreach (var item in _requestsByIdGetSymbolResponse)
                item.Value.Item3.SetException(new System.Exception("Reset client!"));
            _requestsByIdGetSymbolResponse.Clear();
            _requestsByTimestampGetSymbolResponse.Clear();
            foreach (var item in _requestsByIdSimpleResponse)
                item.Value.Item3.SetException(new System.Exception("Reset client!"));
            _requestsByIdSimpleResponse.Clear();
            _requestsByTimestampSimpleResponse.Clear();
        }

        /// <summary>
        /// Faults requests whose timeout has run out as of the given utc. It walks each timestamp
        /// index from the oldest send and handles the GetSymbol requests before the SimpleRequest
        /// ones.
        /// </summary>
        internal override void WatchdogRequests(DateTime utc)
        {
            base.WatchdogRequests(utc);

            // The index is sorted by send time, not by deadline. The loop stops at the first
            // request that has not expired. Example: A sent at t=0 with 10 s and B at t=1 with 2
            // s; at t=5 A is not due, so B is not checked on that pass.
            while (_requestsByTimestampGetSymbolResponse.Count > 0)
            {
                System.Collections.Generic.KeyValuePair<System.DateTime, System.Guid> entry = _requestsByTimestampGetSymbolResponse.First();
                // Entries are added to and removed from both tables together, so an indexed id is
                // expected to be present in the id table.
                _requestsByIdGetSymbolResponse.TryGetValue(entry.Value, out System.Tuple<System.DateTime, System.TimeSpan, System.Threading.Tasks.TaskCompletionSource<GetSymbolResponse>> value);
                (System.DateTime timestamp, System.TimeSpan timespan, System.Threading.Tasks.TaskCompletionSource<GetSymbolResponse> tcs) = value;

                // Expired means send stamp plus timeout is at or before utc. With a stamp of
                // 12:00:00 and a 5 s timeout, a utc of 12:00:05 exactly times the request out.
                if ((timestamp + timespan) <= utc)
                {
                    tcs.SetException(new System.Exception("Timeout!"));
                    _requestsByIdGetSymbolResponse.Remove(entry.Value);
                    _requestsByTimestampGetSymbolResponse.Remove(timestamp);
                }
                else
                    break;
            }
            // Same oldest-first scan for pending SimpleRequest calls, using the SimpleResponse
            // tables.
            while (_requestsByTimestampSimpleResponse.Count > 0)
            {
                System.Collections.Generic.KeyValuePair<System.DateTime, System.Guid> entry = _requestsByTimestampSimpleResponse.First();
                _requestsByIdSimpleResponse.TryGetValue(entry.Value, out System.Tuple<System.DateTime, System.TimeSpan, System.Threading.Tasks.TaskCompletionSource<SimpleResponse>> value);
                (System.DateTime timestamp, System.TimeSpan timespan, System.Threading.Tasks.TaskCompletionSource<SimpleResponse> tcs) = value;

                if ((timestamp + timespan) <= utc)
                {
                    tcs.SetException(new System.Exception("Timeout!"));
                    _requestsByIdSimpleResponse.Remove(entry.Value);
                    _requestsByTimestampSimpleResponse.Remove(timestamp);
                }
                else
                    break;
            }
        }

        /// <summary>
        /// Entry point the base uses for each received frame, with this client as the listener.
        /// </summary>
        internal override bool OnReceive(long type, byte[] buffer, long offset, long size) { return OnReceiveListener(this, type, buffer, offset, size); }
        /// <summary>
        /// Decodes the frame by its type code and passes the value to the listener. It returns true
        /// when the type is one of the eight and false otherwise, leaving unknown types to the
        /// caller.
        /// </summary>
        internal bool OnReceiveListener(IFinalClientListener listener, long type, byte[] buffer, long offset, long size)
        {
            switch (type)
            {
                case SimpleRequestFinalModel.FBETypeConst:
                {
                    // Attaching points the receiver model at the message that starts at offset in
                    // the incoming buffer. No data is copied until Deserialize runs.
                    SimpleRequestReceiverModel.Attach(buffer, offset);
                    Debug.Assert(SimpleRequestReceiverModel.Verify(), "com.dordevik.simple.Final.SimpleRequest validation failed!");
                    // Decodes into the shared receiver field, replacing the previous message of
                    // this type.
                    long deserialized = SimpleRequestReceiverModel.Deserialize(out SimpleRequestReceiverValue);
                    Debug.Assert((deserialized > 0), "com.dordevik.simple.Final.SimpleRequest deserialization failed!");
                    if (Logging)
                    {
                        string message = SimpleRequestReceiverValue.ToString();
                        listener.OnReceiveLog(message);
                    }
                    // Hands the value to the listener's OnReceive, which for this client runs the
                    // response, reject, notify chain.
                    listener.OnReceive(SimpleRequestReceiverValue);
                    return true;
                }
                case SimpleResponseFinalModel.FBETypeConst:
                {
                    SimpleResponseReceiverModel.Attach(buffer, offset);
                    Debug.Assert(SimpleResponseReceiverModel.Verify(), "com.dordevik.simple.Final.SimpleResponse validation failed!");
                    long deserialized = SimpleResponseReceiverModel.Deserialize(out SimpleResponseReceiverValue);
                    Debug.Assert((deserialized > 0), "com.dordevik.simple.Final.SimpleResponse deserialization failed!");
                    if (Logging)
                    {
                        string message = SimpleResponseReceiverValue.ToString();
                        listener.OnReceiveLog(message);
                    }
                    listener.OnReceive(SimpleResponseReceiverValue);
                    return true;
                }
                case SimpleRejectFinalModel.FBETypeConst:
                {
                    SimpleRejectReceiverModel.Attach(buffer, offset);
                    Debug.Assert(SimpleRejectReceiverModel.Verify(), "com.dordevik.simple.Final.SimpleReject validation failed!");
                    long deserialized = SimpleRejectReceiverModel.Deserialize(out SimpleRejectReceiverValue);
                    Debug.Assert((deserialized > 0), "com.dordevik.simple.Final.SimpleReject deserialization failed!");
                    if (Logging)
                    {
                        string message = SimpleRejectReceiverValue.ToString();
                        listener.OnReceiveLog(message);
                    }
                    listener.OnReceive(SimpleRejectReceiverValue);
                    return true;
                }
                case SimpleNotifyFinalModel.FBETypeConst:
                {
                    SimpleNotifyReceiverModel.Attach(buffer, offset);
                    Debug.Assert(SimpleNotifyReceiverModel.Verify(), "com.dordevik.simple.Final.SimpleNotify validation failed!");
                    long deserialized = SimpleNotifyReceiverModel.Deserialize(out SimpleNotifyReceiverValue);
                    Debug.Assert((deserialized > 0), "com.dordevik.simple.Final.SimpleNotify deserialization failed!");
                    if (Logging)
                    {
                        string message = SimpleNotifyReceiverValue.ToString();
                        listener.OnReceiveLog(message);
                    }
                    listener.OnReceive(SimpleNotifyReceiverValue);
                    return true;
                }
                case DisconnectRequestFinalModel.FBETypeConst:
                {
                    DisconnectRequestReceiverModel.Attach(buffer, offset);
                    Debug.Assert(DisconnectRequestReceiverModel.Verify(), "com.dordevik.simple.Final.DisconnectRequest validation failed!");
                    long deserialized = DisconnectRequestReceiverModel.Deserialize(out DisconnectRequestReceiverValue);
                    Debug.Assert((deserialized > 0), "com.dordevik.simple.Final.DisconnectRequest deserialization failed!");
                    if (Logging)
                    {
                        string message = DisconnectRequestReceiverValue.ToString();
                        listener.OnReceiveLog(message);
                    }
                    listener.OnReceive(DisconnectRequestReceiverValue);
                    return true;
                }
                case NewMdNotifyFinalModel.FBETypeConst:
                {
                    NewMdNotifyReceiverModel.Attach(buffer, offset);
                    Debug.Assert(NewMdNotifyReceiverModel.Verify(), "com.dordevik.simple.Final.NewMdNotify validation failed!");
                    long deserialized = NewMdNotifyReceiverModel.Deserialize(out NewMdNotifyReceiverValue);
                    Debug.Assert((deserialized > 0), "com.dordevik.simple.Final.NewMdNotify deserialization failed!");
                    if (Logging)
                    {
                        string message = NewMdNotifyReceiverValue.ToString();
                        listener.OnReceiveLog(message);
                    }
                    listener.OnReceive(NewMdNotifyReceiverValue);
                    return true;
                }
                case GetSymbolRequestFinalModel.FBETypeConst:
                {
                    GetSymbolRequestReceiverModel.Attach(buffer, offset);
                    Debug.Assert(GetSymbolRequestReceiverModel.Verify(), "com.dordevik.simple.Final.GetSymbolRequest validation failed!");
                    long deserialized = GetSymbolRequestReceiverModel.Deserialize(out GetSymbolRequestReceiverValue);
                    Debug.Assert((deserialized > 0), "com.dordevik.simple.Final.GetSymbolRequest deserialization failed!");
                    if (Logging)
                    {
                        string message = GetSymbolRequestReceiverValue.ToString();
                        listener.OnReceiveLog(message);
                    }
                    listener.OnReceive(GetSymbolRequestReceiverValue);
                    return true;
                }
                case GetSymbolResponseFinalModel.FBETypeConst:
                {
                    GetSymbolResponseReceiverModel.Attach(buffer, offset);
                    Debug.Assert(GetSymbolResponseReceiverModel.Verify(), "com.dordevik.simple.Final.GetSymbolResponse validation failed!");
                    long deserialized = GetSymbolResponseReceiverModel.Deserialize(out GetSymbolResponseReceiverValue);
                    Debug.Assert((deserialized > 0), "com.dordevik.simple.Final.GetSymbolResponse deserialization failed!");
                    if (Logging)
                    {
                        string message = GetSymbolResponseReceiverValue.ToString();
                        listener.OnReceiveLog(message);
                    }
                    listener.OnReceive(GetSymbolResponseReceiverValue);
                    return true;
                }
                // An unrecognised type code decodes nothing, calls no listener and makes the
                // method return false.
                default:
                    break;
            }
            return false;
        }
        /// <summary>
        /// Every event starts with an empty handler, so invoking it before anyone subscribes does
        /// nothing. The response events fire from the first stage of the receive chain for their
        /// type.
        /// </summary>
        public event ReceiveResponseHandler_GetSymbolResponse ReceivedResponse_GetSymbolResponse = response => {};
        /// <summary>
        /// Each event has its own delegate type named after the message it carries.
        /// </summary>
        public delegate void ReceiveResponseHandler_GetSymbolResponse(GetSymbolResponse response);

        public event ReceiveResponseHandler_SimpleResponse ReceivedResponse_SimpleResponse = response => {};
        public delegate void ReceiveResponseHandler_SimpleResponse(SimpleResponse response);

        public event ReceiveResponseHandler_SimpleRequest ReceivedResponse_SimpleRequest = response => {};
        public delegate void ReceiveResponseHandler_SimpleRequest(SimpleRequest response);

        public event ReceiveResponseHandler_SimpleReject ReceivedResponse_SimpleReject = response => {};
        public delegate void ReceiveResponseHandler_SimpleReject(SimpleReject response);

        public event ReceiveResponseHandler_SimpleNotify ReceivedResponse_SimpleNotify = response => {};
        public delegate void ReceiveResponseHandler_SimpleNotify(SimpleNotify response);

        public event ReceiveResponseHandler_DisconnectRequest ReceivedResponse_DisconnectRequest = response => {};
        public delegate void ReceiveResponseHandler_DisconnectRequest(DisconnectRequest response);

        public event ReceiveResponseHandler_NewMdNotify ReceivedResponse_NewMdNotify = response => {};
        public delegate void ReceiveResponseHandler_NewMdNotify(NewMdNotify response);

        public event ReceiveResponseHandler_GetSymbolRequest ReceivedResponse_GetSymbolRequest = response => {};
        public delegate void ReceiveResponseHandler_GetSymbolRequest(GetSymbolRequest response);

        /// <summary>
        /// Reject events fire from the second stage of the receive chain. For types with no pending
        /// table, they fire for every message of that type that passes the first stage.
        /// </summary>
        public event ReceiveRejectHandler_SimpleReject ReceivedReject_SimpleReject = reject => {};
        public delegate void ReceiveRejectHandler_SimpleReject(SimpleReject reject);

        public event ReceiveRejectHandler_SimpleRequest ReceivedReject_SimpleRequest = reject => {};
        public delegate void ReceiveRejectHandler_SimpleRequest(SimpleRequest reject);

        public event ReceiveRejectHandler_SimpleResponse ReceivedReject_SimpleResponse = reject => {};
        public delegate void ReceiveRejectHandler_SimpleResponse(SimpleResponse reject);

        public event ReceiveRejectHandler_SimpleNotify ReceivedReject_SimpleNotify = reject => {};
        public delegate void ReceiveRejectHandler_SimpleNotify(SimpleNotify reject);

        public event ReceiveRejectHandler_DisconnectRequest ReceivedReject_DisconnectRequest = reject => {};
        public delegate void ReceiveRejectHandler_DisconnectRequest(DisconnectRequest reject);

        public event ReceiveRejectHandler_NewMdNotify ReceivedReject_NewMdNotify = reject => {};
        public delegate void ReceiveRejectHandler_NewMdNotify(NewMdNotify reject);

        public event ReceiveRejectHandler_GetSymbolRequest ReceivedReject_GetSymbolRequest = reject => {};
        public delegate void ReceiveRejectHandler_GetSymbolRequest(GetSymbolRequest reject);

        public event ReceiveRejectHandler_GetSymbolResponse ReceivedReject_GetSymbolResponse = reject => {};
        public delegate void ReceiveRejectHandler_GetSymbolResponse(GetSymbolResponse reject);

        /// <summary>
        /// Notify events fire only for messages that neither the response stage nor the reject
        /// stage claimed.
        /// </summary>
        public event ReceiveNotifyHandler_SimpleRequest ReceivedNotify_SimpleRequest = notify => {};
        public delegate void ReceiveNotifyHandler_SimpleRequest(SimpleRequest notify);

        public event ReceiveNotifyHandler_SimpleResponse ReceivedNotify_SimpleResponse = notify => {};
        public delegate void ReceiveNotifyHandler_SimpleResponse(SimpleResponse notify);

        public event ReceiveNotifyHandler_SimpleReject ReceivedNotify_SimpleReject = notify => {};
        public delegate void ReceiveNotifyHandler_SimpleReject(SimpleReject notify);

        public event ReceiveNotifyHandler_SimpleNotify ReceivedNotify_SimpleNotify = notify => {};
        public delegate void ReceiveNotifyHandler_SimpleNotify(SimpleNotify notify);

        public event ReceiveNotifyHandler_DisconnectRequest ReceivedNotify_DisconnectRequest = notify => {};
        public delegate void ReceiveNotifyHandler_DisconnectRequest(DisconnectRequest notify);

        public event ReceiveNotifyHandler_NewMdNotify ReceivedNotify_NewMdNotify = notify => {};
        public delegate void ReceiveNotifyHandler_NewMdNotify(NewMdNotify notify);

        public event ReceiveNotifyHandler_GetSymbolRequest ReceivedNotify_GetSymbolRequest = notify => {};
        public delegate void ReceiveNotifyHandler_GetSymbolRequest(GetSymbolRequest notify);

        /// <summary>
        /// Notify event for a GetSymbolResponse whose id matched no pending GetSymbol request.
        /// </summary>
        public event ReceiveNotifyHandler_GetSymbolResponse ReceivedNotify_GetSymbolResponse = notify => {};
        public delegate void ReceiveNotifyHandler_GetSymbolResponse(GetSymbolResponse notify);
    }
}
