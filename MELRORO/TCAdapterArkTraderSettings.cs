/*
 * Settings for a single adapter type. The constructor passes that adapter's type to the base
 * settings, and DeviceType defaults to a string built from the three static fields.
 */
namespace MELRORO;
public class TCAdapterArkTraderSettings : TCAdapterBaseSettings
{
    static string mothershipDeviceType = "Mothership";
    static string assemblyVersion = "5.1.3760";
    static string macAddress = "00-14-22-01-23-45";
    public string CompanyName { get; set; } = "<company_name>";
    public string Login { get; set; } = "<login>";
    public string Password { get; set; } = "<password>";
    /// <summary>
    /// The default value is built by interpolation in the form "type vversion@suffix" from the
    /// static fields. Assigning DeviceType later replaces the whole string.
    /// </summary>
    public string DeviceType { get; set; } = $"{mothershipDeviceType} v{assemblyVersion}@{macAddress}";


    public TCAdapterArkTraderSettings() : base(typeof(TCAdapterArkTrader))
    {
    }
}
