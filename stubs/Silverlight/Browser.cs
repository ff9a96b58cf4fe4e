// Stand-in for Silverlight 5's System.Windows.Browser (System.Windows.Browser.dll): the hosting page's address, and
// what the browser would do, printed.
namespace System.Windows.Browser
{
    public static class HtmlPage
    {
        public static HtmlWindow Window { get; private set; }

        public static HtmlDocument Document { get; private set; }

        public static bool IsPopupWindowAllowed
        {
            get { return true; }
        }

        static HtmlPage()
        {
            Window = new HtmlWindow();
            Document = new HtmlDocument();
        }
    }

    public class HtmlDocument
    {
        public Uri DocumentUri { get; internal set; }
    }

    public class HtmlWindow
    {
        public void Navigate(Uri navigateToUri, string target, string targetFeatures)
        {
            Console.WriteLine("HtmlPage.Window.Navigate: " + navigateToUri.AbsoluteUri + " " + target);
        }

        /// <summary>
        /// Evaluates nothing and always returns null, whereas Silverlight runs the script in the
        /// page and returns its result.
        /// </summary>
        public object Eval(string code)
        {
            Console.WriteLine("HtmlPage.Window.Eval: " + code);
            return null;
        }
    }

    public class HtmlPopupWindowOptions
    {
        public bool Location { get; set; }

        public bool Menubar { get; set; }

        public bool Toolbar { get; set; }
    }

    public static class HttpUtility
    {
        public static string HtmlDecode(string html)
        {
            return Net.WebUtility.HtmlDecode(html);
        }
    }
}
