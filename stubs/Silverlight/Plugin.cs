// Stand-in for the Silverlight plug-in in CRM's page: loads the application assembly, creates its Application class,
// gives HtmlPage the page address, raises Startup with the page's initParams (CRM's form: id={GUID},typename=account,type=1)
// and runs the UI thread's dispatcher. Each time the dispatcher goes idle it prints the screen as text, and it reads
// the mouse's part as typed actions: select row N, click button N, double click row N.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Browser;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace System.Windows
{
    public static class Plugin
    {
        // How long the dispatcher must have had nothing to do before it counts as idle.
        const int QuietMilliseconds = 300;

        static Application application;

        // Silverlight.exe <application assembly> <page address> <initParams>
        public static void Main(string[] args)
        {
            Start(args[0], args[1], args.Length > 2 ? args[2] : "");
            Console.Write(Screen());
            for (string action; (action = Console.ReadLine()) != null; )
            {
                Act(action);
                Console.Write(Screen());
            }
            application.OnExit();
        }

        public static void Start(string assemblyName, string pageAddress, string initParams)
        {
            // In Silverlight, Deployment.Current and HtmlPage.Document.DocumentUri are read-only
            // and set by the runtime. This stub assigns them, so the application sees the page
            // address from the command line as its own.
            Deployment.Current = new Deployment();
            HtmlPage.Document.DocumentUri = new Uri(pageAddress);
            Type applicationType = Assembly.Load(assemblyName).GetTypes().First(t => t.IsSubclassOf(typeof(Application)));
            application = (Application)Activator.CreateInstance(applicationType);
            application.OnStartup(initParams.Split(',').Where(p => p.Contains("=")).ToDictionary(p => p.Substring(0, p.IndexOf('=')), p => p.Substring(p.IndexOf('=') + 1)));
            Deployment.Current.Dispatcher.RunUntilIdle(QuietMilliseconds);
        }

        public static void Act(string action)
        {
            ListBox list = Shown().OfType<ListBox>().First();
            List<HyperlinkButton> buttons = Shown().OfType<HyperlinkButton>().ToList();
            string[] words = action.Trim().Split(' ');
            string verb = string.Join(" ", words.Take(words.Length - 1));
            int n;
            if (!int.TryParse(words.Last(), out n) || n < 0 || n >= (verb == "click button" ? buttons.Count : list.Items.Count))
            {
                Console.WriteLine("Actions: select row N, click button N, double click row N");
                return;
            }

            if (verb == "select row" || verb == "double click row")
            {
                Deployment.Current.Dispatcher.BeginInvoke(delegate { list.SelectedItem = list.Items[n]; });
            }
            if (verb == "click button")
            {
                Deployment.Current.Dispatcher.BeginInvoke(buttons[n].OnClick);
            }
            if (verb == "double click row" && list.Items[n] is UserControl)
            {
                UIElement hit = (UIElement)((UserControl)list.Items[n]).Content;
                Deployment.Current.Dispatcher.BeginInvoke(delegate { hit.OnMouseLeftButtonDown(1); });
                Deployment.Current.Dispatcher.BeginInvoke(delegate { hit.OnMouseLeftButtonDown(2); });
            }
            Deployment.Current.Dispatcher.RunUntilIdle(QuietMilliseconds);
        }

        public static string Screen()
        {
            StringBuilder screen = new StringBuilder();
            ListBox list = Shown().OfType<ListBox>().FirstOrDefault();
            int button = 0;
            foreach (Tuple<object, int> element in Elements(application.RootVisual, 0))
            {
                object e = element.Item1;
                int row = list != null ? list.Items.IndexOf(e) : -1;
                screen.Append(new string(' ', 2 * element.Item2));
                if (row != -1)
                    screen.Append("[row " + row + "] ");
                if (e is HyperlinkButton)
                    screen.Append("[button " + button++ + "] ");
                screen.Append(e.GetType().Name + " " + ((FrameworkElement)e).Name);
                if (e is TextBlock)
                    screen.Append(" \"" + ((TextBlock)e).Text + "\"");
                if (e is Image && ((Image)e).Source != null)
                    screen.Append(" source=" + Source(((BitmapImage)((Image)e).Source).UriSource));
                if (e is ContentControl && ((ContentControl)e).Content is string)
                    screen.Append(" \"" + ((ContentControl)e).Content + "\"");
                if (e is BusyIndicator)
                    screen.Append(" busy=" + ((BusyIndicator)e).IsBusy);
                if (e is Control && !((Control)e).IsEnabled)
                    screen.Append(" disabled");
                if (e is UIElement && ((UIElement)e).Visibility == Visibility.Collapsed)
                    screen.Append(" collapsed");
                if (row != -1 && list.SelectedItem == e)
                    screen.Append(" selected");
                screen.AppendLine();
            }
            return screen.ToString();
        }

        static IEnumerable<object> Shown()
        {
            return Elements(application.RootVisual, 0).Select(e => e.Item1);
        }

        static IEnumerable<Tuple<object, int>> Elements(object element, int depth)
        {
            IEnumerable<object> children = Enumerable.Empty<object>();
            if (element is Panel)
                children = ((Panel)element).Children;
            else if (element is Border)
                children = new[] { ((Border)element).Child };
            else if (element is ListBox)
                children = ((ListBox)element).Items;
            else if (element is ContentControl && ((ContentControl)element).Content is UIElement)
                children = new[] { ((ContentControl)element).Content };

            return new[] { Tuple.Create(element, depth) }.Concat(children.SelectMany(c => Elements(c, depth + 1)));
        }

        // An image from the application's assembly shows "(missing)" when the assembly doesn't hold it.
        static string Source(Uri uri)
        {
            bool found = !uri.OriginalString.Contains(";component/") || XamlLoader.Resource(uri) != null;
            return uri.OriginalString + (found ? "" : " (missing)");
        }
    }
}
