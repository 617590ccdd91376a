using System.CodeDom.Compiler;
using System.Text.RegularExpressions;

namespace System.Text.RegularExpressions.Generated {
    [GeneratedCode("System.Text.RegularExpressions.Generator", "10.0.14.23019")]
    internal sealed class EurNokMatcher : Regex {

        internal static readonly EurNokMatcher Instance = new EurNokMatcher();

        private EurNokMatcher()
            : base("^[\\.#\\$@+~]?EUR[\\s\\/\\._-]?NOK[\\s\\/\\._-]?(?:raw|pro|std|ecn|stp|sb|micro|mini|cent|fx|cfd|cash|[imrezkbcx])?[\\d]{0,2}(?:[._-][\\w]+)*[+!']*$", RegexOptions.IgnoreCase) { }
    }
}
