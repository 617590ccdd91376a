namespace MELRORO
{
    // Connector-only settings: the generic class must not reference adapter-specific
    // settings (e.g. FixAPISettings); the connector logs into the venue.
    public abstract class TCQuoteBaseSettings : TCSymbolInfoBaseSettings;
}
