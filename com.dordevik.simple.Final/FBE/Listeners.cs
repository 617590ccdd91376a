namespace com.dordevik.simple.Final.FBE
{
    // Fast Binary Encoding listener interfaces of the simple protocol; every handler has a default body.
    public interface ISenderListener : com.dordevik.FBE.Final.ISenderListener { }
    public interface IClientListener : ISenderListener, IReceiverListener { }
    public interface IFinalSenderListener : com.dordevik.FBE.Final.ISenderListener { }
    public interface IFinalClientListener : IFinalSenderListener, IFinalReceiverListener { }
}
