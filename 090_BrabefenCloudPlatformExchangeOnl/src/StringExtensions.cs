/*
 * Converts ids between two alphabets by swapping '-' with '/' and '_' with '+'; for example,
 * ToEWSId turns "a-b_c" into "a/b+c".
 */
namespace Brabefen.Cloud.Platform.ExchangeOnline
{
    public static class StringExtensions
    {
        public static string ToEWSId(this string graphId)
        {
            return graphId.Replace("-", "/")
                          .Replace("_", "+");
        }

        public static string ToGraphId(this string ewsId)
        {
            return ewsId.Replace("/", "-")
                        .Replace("+", "_");
        }
    }
}
