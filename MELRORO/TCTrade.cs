namespace MELRORO;

/// <summary>
/// Impostazioni per il canale dati delle posizioni
/// </summary>
public abstract class TCTradesBaseSettings : TCOHLCVBaseSettings
{
    /// <summary>
    /// Infrastructural configuration belongs to derived concrete adapters, not to Backend TC.
    /// </summary>
    protected TCTradesBaseSettings() { }
}

/// <summary>
/// Informazioni su posizione
/// </summary>
public class TCTrade
{
    /// <summary> Tipo di adapter. </summary>
    public string AdapterType { get; set; } = "<adapter_type>";

    /// <summary> Id del adapter. </summary>
    public string AdapterID { get; set; } = "<adapter_id>";

    // -------------------

    /// <summary> Id di riferimento della posizione  </summary>
    public string TradeID { get; set; } = "NONE";

    /// <summary> Chiave del simbolo </summary>
    public string SymbolKey { get; set; } = "NONE";

    /// <summary> Nome del simbolo </summary>
    public string SymbolName { get; set; } = "NONE";

    /// <summary> Direzione della posizione  </summary>
    public TCTradeDirection Direction { get; set; }

    /// <summary> Lot size  </summary>
    public double LotSize { get; set; } = 0;

    /// <summary> Orario di apertura della posizione  </summary>
    public DateTime OpenTime { get; set; } = DateTime.MinValue;

    /// <summary> Prezzo di apertura della posizione  </summary>
    public double OpenPrice { get; set; } = 0;

    /// <summary> Commento associato alla posizione (dipende dal broker) </summary>
    public string Comment { get; set; } = "NONE";

    /// <summary> Trade simulato </summary>
    public bool IsSimulation { get; set; } = false;
}
