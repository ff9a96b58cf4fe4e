// Stand-in for Silverlight 5's System.Windows.Controls and the Silverlight Toolkit's BusyIndicator: the elements the
// application's pages and code use, with only the members they call. Nothing is laid out or drawn.
using System.Collections.Generic;
using System.Windows.Media;

namespace System.Windows.Controls
{
    /// <summary>
    /// Carries no AddedItems or RemovedItems here, unlike Silverlight's, which lists what the
    /// change selected and deselected.
    /// </summary>
    public class SelectionChangedEventArgs : RoutedEventArgs
    {
    }

    public class Control : FrameworkElement
    {
        public bool IsEnabled { get; set; }

        public Control()
        {
            IsEnabled = true;
        }
    }

    public class ContentControl : Control
    {
        public object Content { get; set; }
    }

    public class UserControl : ContentControl
    {
    }

    public class BusyIndicator : ContentControl
    {
        public bool IsBusy { get; set; }
    }

    public class ScrollViewer : ContentControl
    {
        // Nothing is laid out, so there is nothing to scroll.
        public void ScrollToVerticalOffset(double offset)
        {
        }
    }

    public class HyperlinkButton : ContentControl
    {
        public event RoutedEventHandler Click;

        internal void OnClick()
        {
            if (IsEnabled && Click != null)
            {
                Click(this, new RoutedEventArgs());
            }
        }
    }

    public class Panel : FrameworkElement
    {
        /// <summary>
        /// A plain list rather than Silverlight's UIElementCollection, so an element already in
        /// another panel is added again without the error Silverlight raises.
        /// </summary>
        public List<UIElement> Children { get; private set; }

        public Panel()
        {
            Children = new List<UIElement>();
        }
    }

    public class Grid : Panel
    {
    }

    public class StackPanel : Panel
    {
    }

    public class Border : FrameworkElement
    {
        public UIElement Child { get; set; }
    }

    public class TextBlock : FrameworkElement
    {
        public string Text { get; set; }
    }

    public class Image : FrameworkElement
    {
        public ImageSource Source { get; set; }

        public Stretch Stretch { get; set; }
    }

    public class ListBox : Control
    {
        object selectedItem;

        public List<object> Items { get; private set; }

        public event EventHandler<SelectionChangedEventArgs> SelectionChanged;

        public ListBox()
        {
            Items = new List<object>();
        }

        public object SelectedItem
        {
            get { return Items.Contains(selectedItem) ? selectedItem : null; }
            set
            {
                if (value != SelectedItem)
                {
                    selectedItem = value;
                    if (SelectionChanged != null)
                    {
                        SelectionChanged(this, new SelectionChangedEventArgs());
                    }
                }
            }
        }
    }
}
