/*
 * Holds the invariant culture in one static field for shared use.
 */
namespace System.Web.Util
{
    internal class Helpers
    {
        public readonly static System.Globalization.CultureInfo InvariantCulture = System.Globalization.CultureInfo.InvariantCulture;
    }
}
