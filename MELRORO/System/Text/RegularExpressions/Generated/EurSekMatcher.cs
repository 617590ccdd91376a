using System.CodeDom.Compiler;
using System.Text.RegularExpressions;

namespace System.Text.RegularExpressions.Generated {
    [GeneratedCode("System.Text.RegularExpressions.Generator", "10.0.14.23019")]
    internal sealed class EurSekMatcher : Regex {

        internal static readonly EurSekMatcher Instance = new EurSekMatcher();

        private EurSekMatcher()
            : base("^[\\.#\\$@+~]?EUR[\\s\\/\\._-]?SEK[\\s\\/\\._-]?(?:raw|pro|std|ecn|stp|sb|micro|mini|cent|fx|cfd|cash|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", RegexOptions.IgnoreCase) { }
    }
}
