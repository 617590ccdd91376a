/*
 * Immutable record pairing a canonical name and pattern with Ismid, digits and an auto-subscribe
 * flag that defaults to false.
 */
namespace MELRORO
{
    public readonly record struct TCSymbolMappingConfigEntry(string CanonicalName, string Pattern, ushort Ismid, byte Digits, bool AutoSubscribe = false);
}
