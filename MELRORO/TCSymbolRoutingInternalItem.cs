/*
 * Holds one symbol's routing data: a routing name, a group, decimal digits and a regex, plus an
 * optional numeric internal routing code and spread and gap limits. The three constructors fill
 * more fields in turn, and any field a constructor does not take keeps its default of 0.
 */
using System.Text.RegularExpressions;

namespace MELRORO
{
    public class TCSymbolRoutingInternalItem
    {
        /// <summary>
        /// InternalRouting, MaxSpreadPoints and MinGapPoints stay 0 with this constructor.
        /// </summary>
        public TCSymbolRoutingInternalItem(string routingName, string symbolGroup, int digits, Regex pattern)
        {
            RoutingName = routingName;
            SymbolGroup = symbolGroup;
            Digits = digits;
            Pattern = pattern;
        }

        /// <summary>
        /// MaxSpreadPoints and MinGapPoints stay 0 with this constructor.
        /// </summary>
        public TCSymbolRoutingInternalItem(string routingName, string symbolGroup, int digits, UInt16 internalRouting, Regex pattern)
        {
            RoutingName = routingName;
            SymbolGroup = symbolGroup;
            Digits = digits;
            Pattern = pattern;
            InternalRouting = internalRouting;
        }
        /// <summary>
        /// Fills every field, including the spread limit in points and the minimum gap in points.
        /// </summary>
        public TCSymbolRoutingInternalItem(string routingName, string symbolGroup,int digits, UInt16 internalRouting, double maxSpreadPoints, UInt16 minGapPoints, Regex pattern)
        {
            RoutingName = routingName;
            SymbolGroup = symbolGroup;
            Digits = digits;
            Pattern = pattern;
            InternalRouting = internalRouting;
            MaxSpreadPoints= maxSpreadPoints;
            MinGapPoints= minGapPoints;
        }
        public string RoutingName { get; set; }
        public string SymbolGroup { get; set; }
        public int Digits { get; set; }
        public UInt16 InternalRouting { get; set; }
        public double MaxSpreadPoints { get; set; }
        public UInt16 MinGapPoints { get; set; }
        public Regex Pattern { get; set; }
    }
}
