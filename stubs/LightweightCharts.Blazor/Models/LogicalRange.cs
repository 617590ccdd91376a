// Stand-in for the wrapper package LightweightCharts.Blazor: a range of bar indexes on the time scale.
namespace LightweightCharts.Blazor.Models;

public class LogicalRange
{
    public double From { get; set; }
    public double To { get; set; }
}
