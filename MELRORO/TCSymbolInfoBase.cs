namespace MELRORO;

/// <summary>
/// Impostazioni per il canale dati dei simboli
/// </summary>
public abstract class TCSymbolInfoBaseSettings : TCAccountBaseSettings
{
    /// <summary>
    /// Infrastructural configuration belongs to derived concrete adapters, not to Backend TC.
    /// </summary>
    protected TCSymbolInfoBaseSettings() { }
}

/// <summary>
/// Informazioni su simbolo
/// </summary>
public class TCSymbolInfo
{
    /// <summary> Tipo di adapter. </summary>
    public string AdapterType { get; set; } = "<AdapterType>";

    /// <summary> Id del adapter. </summary>
    public string AdapterID { get; set; } = "<AdapterID>";

    // -------------------

    /// <summary>
    /// Chiave univoca del simbolo
    /// </summary>
    public string SymbolKey { get; set; } = "NONE";

    /// <summary> Nome del simbolo </summary>
    public string Name { get; set; } = "NONE";

    /// <summary> Numero di decimali del simbolo </summary>
    public int Digits { get; set; } = 5;

    /// <summary> Valuta base del simbolo </summary>
    public string Currency { get; set; } = "";

    /// <summary> Valuta profitto del simbolo </summary>
    public string ProfitCurrency { get; set; } = "";

    // -------------------

    /// <summary> Miglior quota di acquisto </summary>
    public double Ask { get; set; } = 0;

    /// <summary> Miglior quota di vendita </summary>
    public double Bid { get; set; } = 0;

    /// <summary> Miglior spread </summary>
    public double Spread { get; set; } = 0;

    // -------------------

    /// <summary> Numero di ticks processati dall'ultima sottoscrizione </summary>
    public long ProcessedTicksCount { get; set; } = 0;
    // -------------------

    /// <summary> Ticks abilitati o disabilitati per il simbolo </summary>
    public bool IsSubscribed { get; set; } = false;

    /// <summary> Dimensione contratto </summary>
    public double ContractSize { get; set; } = 0;

    /// <summary> Dimensione tick </summary>
    public double TickSize { get; set; } = 0;

    /// <summary> Valore tick </summary>
    public double TickValue { get; set; } = 0;

    /// <summary> Lottaggio minimo </summary>
    public double MinLots { get; set; } = 0;

    /// <summary> Lottaggio massimo </summary>
    public double MaxLots { get; set; } = 0;

    /// <summary> Passo lottaggio </summary>
    public double LotsStep { get; set; } = 0;

    /// <summary> Spread in punti </summary>
    public int SpreadPoints { get; set; } = 0;

    /// <summary>Profondità numerica supportata dal provider.</summary>
    public int DepthLevels { get; set; } = 0;
}

/// <summary>
/// Canale dati dei simboli standard informativo
/// </summary>
public abstract class TCSymbolInfoBase : TCAccountBase
{
    /// <summary> Abilitato l'aggiornamento delle informazioni dei simboli </summary>
    public bool EnabledSymbolInfoBase { get; set; } = false;
    public TCSymbolInfoBaseSettings Settings { get; }

    /// <summary> Caratteristiche informative dei symboli. </summary>
    public Dictionary<string, TCSymbolInfo> _symbols = new Dictionary<string, TCSymbolInfo>();

    /// <summary>
    /// Contruttore del canale dati informativo dei symboli
    /// </summary>
    /// <exception cref="ArgumentNullException"></exception>
    protected TCSymbolInfoBase(TCSymbolInfoBaseSettings settings) : base(settings)
    {
        Settings = settings ?? throw new ArgumentNullException(nameof(settings));
    }

    #region Symbols

    /// <summary>
    /// Azione da eseguire all'aggiornamento
    /// </summary>
    public Action<IReadOnlyDictionary<string, TCSymbolInfo>>? OnSymbolsUpdate { get; set; } = null;

    /// <summary>
    /// Caratteristiche del simbolo
    /// </summary>
    public IReadOnlyDictionary<string, TCSymbolInfo> Symbols => Volatile.Read(ref _symbols);

    /// <summary>
    /// Numero di simboli nel dizionario
    /// </summary>
    public long SymbolsCount => Volatile.Read(ref _symbols).Count;

    /// <summary>
    /// Carica le informazioni sui simboli tramite l'implementazione concreta.
    /// </summary>
    public async Task LoadSymbolInfoAsync()
    {
        try
        {
            LogDebug("Loading symbol info...", TCLogOrigin.SYS);

            // An empty list is valid and publishes an empty dictionary, replacing all previously
            // loaded symbols.
            var infos = await LoadSymbolInfoAsyncCore();

            var data = new Dictionary<string, TCSymbolInfo>(infos.Count);

            foreach (var info in infos)
            {
                // Adapter identity is stamped here on every loaded entry, overwriting whatever the
                // implementation returned.
                info.AdapterType = this.GetType().Name;
                info.AdapterID = Settings.ID;


                // Add throws on a duplicate SymbolKey; the catch below then logs it and sets
                // ERROR, and the previous dictionary stays published.
                data.Add(info.SymbolKey, info);
            }

            // The whole dictionary is swapped in one write and never edited afterwards, so readers
            // of Symbols or GetSymbolInfo see either the old set or the new one, never a partial
            // load.
            Volatile.Write(ref _symbols, data);

            LogInfo($"Symbol info loaded. Symbols count: {data.Count}", TCLogOrigin.SYS);
            // The callback runs only after publication, so Symbols already holds the same
            // dictionary it receives; if it throws, the catch sets ERROR even though the new data
            // stays published.
            OnSymbolsUpdate?.Invoke(data);
        }
        catch (Exception ex)
        {
            // Failures are logged and turned into a status change rather than rethrown, so
            // awaiting callers never see the exception.
            LogError($"Error loading symbol info: {ex.Message}", TCLogOrigin.SYS);
            SetStatus(TCConnectionStatus.ERROR);
        }
    }

    /// <summary>
    /// Metodo dedicato alla load in un'implementazione concreta
    /// </summary>
    protected virtual Task<List<TCSymbolInfo>> LoadSymbolInfoAsyncCore()
        => Task.Run(LoadSymbolInfo);

    /// <summary>
    /// Metodo dedicato alla load in un'implementazione concreta
    /// </summary>
    /// <exception cref="NotImplementedException"></exception>
    public virtual List<TCSymbolInfo> LoadSymbolInfo()
    {
        // Reached only when a derived adapter overrides neither this method nor
        // LoadSymbolInfoAsyncCore; the status becomes FATAL before throwing, and
        // LoadSymbolInfoAsync then catches the exception and sets ERROR.
        string msg = GetType().Name + ".LoadSymbolInfo() method not implemented!";
        LogFatal(msg, TCLogOrigin.SYS);
        SetStatus(TCConnectionStatus.FATAL);
        throw new NotImplementedException(msg);
    }

    /// <summary>
    /// Recupera le informazioni di uno specifico simbolo
    /// </summary>
    /// <param name="symbolKey"></param>
    public TCSymbolInfo? GetSymbolInfo(string symbolKey)
    {
        // Reads the current snapshot once, so a concurrent reload cannot swap the dictionary
        // during the lookup; a missing key returns null.
        if (Volatile.Read(ref _symbols).TryGetValue(symbolKey, out var info))
            return info;
        return null;
    }

    #endregion Symbols
}
