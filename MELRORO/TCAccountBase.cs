/*
 * Defines an abstract account component on top of the connection base. Subclasses override
 * LoadAccountInfo to fill the protected-set balance, equity, margin, leverage and currency
 * properties. LoadAccountInfoAsync wraps that call and logs the loaded values, and on failure it
 * logs and sets ERROR status instead of throwing.
 */
using System;
using System.Threading.Tasks;

namespace MELRORO
{

    public abstract class TCAccountBaseSettings : TCConnectionBaseSettings
    {
    }

    public abstract class TCAccountBase : TCConnectionBase
    {
        public bool EnabledAccountBase { get; set; }

        public TCAccountBaseSettings Settings { get; }

        /// <summary>
        /// Currency stays "NONE" until a subclass sets it, so amounts logged before loading carry
        /// that suffix.
        /// </summary>
        public string Currency { get; protected set; } = "NONE";

        protected TCAccountBase(TCAccountBaseSettings settings)
       : base(settings)
        {
            Settings = settings ?? throw new ArgumentNullException(nameof(settings));
        }
        // Properties
        public TCAccountType AccountType { get; protected set; }
        public double Balance { get; protected set; }
        public double Equity { get; protected set; }
        public double Margin { get; protected set; }
        public double FreeMargin { get; protected set; }
        public double MarginLevelPercent { get; protected set; }
        public int Leverage { get; protected set; }
        // Methods
        public Task LoadAccountInfoAsync()
        {
            // Exceptions are swallowed here and the returned task always completes successfully,
            // so callers learn of a failure only through ConnectionStatus.
            try
            {
                LogDebug("Loading account info...");
                LoadAccountInfo();
                LogInfo
                (
                    $"Account info loaded.\n" +
                    $"AccountType: {AccountType},\n" +
                    $"Balance: {Balance} {Currency},\n" +
                    $"Equity: {Equity} {Currency},\n" +
                    $"Margin: {Margin} {Currency},\n" +
                    $"FreeMargin: {FreeMargin} {Currency},\n" +
                    $"MarginLevel: {MarginLevelPercent}%,\n" +
                    $"Leverage: {Leverage},\n" +
                    $"Currency: {Currency}");
                return Task.CompletedTask;
            }
            catch (Exception ex)
            {
                LogError("Error loading account info: " + ex.Message);
                SetStatus(TCConnectionStatus.ERROR);
                return Task.CompletedTask;
            }
        }
        /// <summary>
        /// Without an override this sets FATAL before throwing. SetStatus then ignores the ERROR
        /// that LoadAccountInfoAsync sets afterwards, so the status stays FATAL.
        /// </summary>
        public virtual void LoadAccountInfo()
        {
            string lmsg = this.GetType().Name + ".LoadAccountInfo() method not implemented!";
            LogFatal(lmsg);
            SetStatus(TCConnectionStatus.FATAL);
            throw new NotImplementedException(lmsg);
        }
    }
} // namespace MELRORO
