/*
 * Writes query keys in snake case by lowering each capital letter and prefixing it with an
 * underscore unless it comes first, so CreatedAfter becomes created_after.
 */
using System.Text.RegularExpressions;

namespace Rest
{
    public class UnderscoreQueryTranslator : QueryTranslatorBase
    {
        protected override string SerializeProperty(string propertyName)
        {
            // Consecutive capitals each get an underscore, so UserID becomes user_i_d.
            return Regex.Replace(propertyName, "[A-Z]", x => x.Index > 0 ? "_" + x.Value.ToLowerInvariant() : x.Value.ToLowerInvariant());
        }
    }
}
