// Stands in for System.Web.Optimization.Less's LessBundle: a style bundle of .less files served as text/css.
// No LESS compiler is served here: the files go out as written (plain CSS is valid LESS), minified.
namespace System.Web.Optimization
{
    public class LessBundle : Bundle
    {
        public LessBundle(string virtualPath) : base(virtualPath, new CssMinify())
        {
        }
    }
}
