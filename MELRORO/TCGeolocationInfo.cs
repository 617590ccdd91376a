/*
 * Plain data holder for an IP lookup result: address, place names and codes, coordinates, postal
 * code, time zone, Asn and Org. Strings default to empty and coordinates to 0.
 */
namespace MELRORO;

public class TCGeolocationInfo
{
    public string Ip { get; set; } = string.Empty;
      
    public string City { get; set; } = string.Empty;
    public string Region { get; set; } = string.Empty;
    public string RegionName { get; set; } = string.Empty;
    public string Country { get; set; } = string.Empty;
    public string CountryName { get; set; } = string.Empty;
    public string CountryCode { get; set; } = string.Empty;

    public double Latitude { get; set; }
    public double Longitude { get; set; }

    public string Postal { get; set; } = string.Empty;
    public string Timezone { get; set; } = string.Empty;

    public string Asn { get; set; } = string.Empty;
    public string Org { get; set; } = string.Empty;
}
