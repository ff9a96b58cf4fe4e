// Stand-in for the Silverlight 5 runtime's System.Windows (System.Windows.dll): the application model, the one
// UI thread's dispatcher and the element base classes, with only the members the application calls.
// Nothing is laid out or drawn.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace System.Windows
{
    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);

    public class RoutedEventArgs : EventArgs
    {
    }

    public class StartupEventArgs : EventArgs
    {
        public IDictionary<string, string> InitParams { get; internal set; }
    }

    public class ApplicationUnhandledExceptionEventArgs : EventArgs
    {
        public Exception ExceptionObject { get; internal set; }

        public bool Handled { get; set; }
    }

    public class ResourceDictionary : Dictionary<object, object>
    {
    }

    public class Style
    {
    }

    public enum Visibility
    {
        Visible,
        Collapsed
    }

    public struct Thickness
    {
        public double Left, Top, Right, Bottom;

        public Thickness(double uniformLength) : this(uniformLength, uniformLength, uniformLength, uniformLength)
        {
        }

        public Thickness(double left, double top, double right, double bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }
    }

    public class Application
    {
        public static Application Current { get; private set; }

        public ResourceDictionary Resources { get; private set; }

        public event EventHandler<StartupEventArgs> Startup;

        public event EventHandler Exit;

        public event EventHandler<ApplicationUnhandledExceptionEventArgs> UnhandledException;

        UIElement rootVisual;

        public Application()
        {
            Current = this;
            Resources = new ResourceDictionary();
        }

        public UIElement RootVisual
        {
            get { return rootVisual; }
            set
            {
                rootVisual = value;
                // Raises Loaded by queuing it on the dispatcher right after the assignment, not
                // after layout as Silverlight does.
                Deployment.Current.Dispatcher.BeginInvoke(delegate { ((FrameworkElement)value).OnLoaded(); });
            }
        }

        public static void LoadComponent(object component, Uri resourceLocator)
        {
            XamlLoader.Load(component, resourceLocator);
        }

        internal void OnStartup(IDictionary<string, string> initParams)
        {
            Startup(this, new StartupEventArgs { InitParams = initParams });
        }

        internal void OnExit()
        {
            Exit(this, EventArgs.Empty);
        }

        internal bool OnUnhandledException(Exception exception)
        {
            ApplicationUnhandledExceptionEventArgs args = new ApplicationUnhandledExceptionEventArgs { ExceptionObject = exception };
            if (UnhandledException != null)
            {
                UnhandledException(this, args);
            }
            return args.Handled;
        }
    }

    public class Deployment
    {
        public static Deployment Current { get; internal set; }

        public Dispatcher Dispatcher { get; private set; }

        static Deployment()
        {
            Current = new Deployment();
        }

        internal Deployment()
        {
            Dispatcher = new Dispatcher();
        }
    }

    public static class MessageBox
    {
        /// <summary>
        /// Prints and returns at once with no result, whereas Silverlight's blocks until the box is
        /// closed and returns a MessageBoxResult.
        /// </summary>
        public static void Show(string messageBoxText)
        {
            Console.WriteLine("MessageBox.Show: " + messageBoxText);
        }
    }

    public class DependencyObject
    {
        public Dispatcher Dispatcher
        {
            get { return Deployment.Current.Dispatcher; }
        }
    }

    public class UIElement : DependencyObject
    {
        public Visibility Visibility { get; set; }

        public event EventHandler<MouseButtonEventArgs> MouseLeftButtonDown;

        internal void OnMouseLeftButtonDown(int clickCount)
        {
            if (MouseLeftButtonDown != null)
            {
                MouseLeftButtonDown(this, new MouseButtonEventArgs { ClickCount = clickCount });
            }
        }
    }

    public class FrameworkElement : UIElement
    {
        internal readonly Dictionary<string, object> names = new Dictionary<string, object>();

        public string Name { get; set; }

        public object Tag { get; set; }

        public Thickness Margin { get; set; }

        public double Width { get; set; }

        public Style Style { get; set; }

        public event RoutedEventHandler Loaded;

        /// <summary>
        /// Looks only at names the loader registered on the page passed to it, so FindName on any
        /// other element returns null; Silverlight searches the element's whole namescope.
        /// </summary>
        public object FindName(string name)
        {
            object element;
            return names.TryGetValue(name, out element) ? element : null;
        }

        internal void OnLoaded()
        {
            if (Loaded != null)
            {
                Loaded(this, new RoutedEventArgs());
            }
        }
    }
}

namespace System.Windows.Threading
{
    public class Dispatcher
    {
        readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();

        /// <summary>
        /// Only queues the work, which runs when RunUntilIdle drains the queue; Silverlight's
        /// returns a DispatcherOperation, and its UI thread runs the work on its own.
        /// </summary>
        public void BeginInvoke(Action a)
        {
            queue.Add(a);
        }

        // Runs the dispatched work on the calling thread until, for quietMilliseconds, none has come and no thread
        // pool worker more than on entry is busy (the service client's calls run on those until they call back).
        internal void RunUntilIdle(int quietMilliseconds)
        {
            int busyOnEntry = BusyWorkers();
            DateTime lastBusy = DateTime.UtcNow;
            Action work;
            while (DateTime.UtcNow - lastBusy < TimeSpan.FromMilliseconds(quietMilliseconds))
            {
                if (BusyWorkers() > busyOnEntry)
                    lastBusy = DateTime.UtcNow;
                if (!queue.TryTake(out work, 20))
                    continue;
                lastBusy = DateTime.UtcNow;
                try
                {
                    work();
                }
                catch (Exception ex)
                {
                    if (!Application.Current.OnUnhandledException(ex))
                    {
                        Console.WriteLine("Unhandled exception: " + ex);
                    }
                }
            }
        }

        static int BusyWorkers()
        {
            int max, available, io;
            ThreadPool.GetMaxThreads(out max, out io);
            ThreadPool.GetAvailableThreads(out available, out io);
            return max - available;
        }
    }
}

namespace System.Windows.Input
{
    public class MouseButtonEventArgs : RoutedEventArgs
    {
        public int ClickCount { get; internal set; }
    }
}

namespace System.Windows.Media
{
    public enum Stretch
    {
        None,
        Fill,
        Uniform,
        UniformToFill
    }

    public class ImageSource
    {
    }
}

namespace System.Windows.Media.Imaging
{
    public class BitmapImage : ImageSource
    {
        public Uri UriSource { get; private set; }

        public BitmapImage(Uri uriSource)
        {
            UriSource = uriSource;
        }
    }
}

namespace System.Windows.Ink
{
    // Named only in the application's using directives.
    static class Namespace
    {
    }
}

namespace System.Windows.Media.Animation
{
    // Named only in the application's using directives.
    static class Namespace
    {
    }
}

namespace System.Json
{
    // Named only in the application's using directives.
    static class Namespace
    {
    }
}
