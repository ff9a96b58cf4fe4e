// Stand-in for the Silverlight runtime's XAML parser behind Application.LoadComponent: reads a page's XAML embedded
// in its assembly, creates the elements, sets the attributes the stand-in's elements have, registers x:Name, wires
// the named events to the page's handlers and fills Application.Resources. Layout attributes are skipped.
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml.Linq;

namespace System.Windows
{
    static class XamlLoader
    {
        static readonly XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml";

        public static void Load(object component, Uri resourceLocator)
        {
            Fill(component, XElement.Load(Resource(resourceLocator)), component);
        }

        // The embedded resource that a component URI (/Assembly;component/path) names, or null.
        internal static Stream Resource(Uri uri)
        {
            string[] parts = uri.OriginalString.Split(new[] { ";component/" }, StringSplitOptions.None);
            return Assembly.Load(parts[0].TrimStart('/')).GetManifestResourceStream(parts[1]);
        }

        static void Fill(object element, XElement xaml, object page)
        {
            foreach (XAttribute attribute in xaml.Attributes().Where(a => !a.IsNamespaceDeclaration))
            {
                if (attribute.Name == x + "Name")
                {
                    ((FrameworkElement)element).Name = attribute.Value;
                    ((FrameworkElement)page).names[attribute.Value] = element;
                    continue;
                }

                EventInfo handler = element.GetType().GetEvent(attribute.Name.LocalName);
                PropertyInfo property = element.GetType().GetProperty(attribute.Name.LocalName);
                if (handler != null)
                {
                    handler.AddEventHandler(element, Delegate.CreateDelegate(handler.EventHandlerType, page, page.GetType().GetMethod(attribute.Value, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)));
                }
                else if (property != null && property.CanWrite)
                {
                    // No markup extensions are resolved, so text such as {StaticResource Name} is
                    // converted as a plain string, whereas Silverlight looks the resource up.
                    property.SetValue(element, Convert(attribute.Value, property.PropertyType));
                }
            }

            foreach (XElement child in xaml.Elements())
            {
                if (child.Name.LocalName.EndsWith(".Resources"))
                {
                    foreach (XElement resource in child.Elements())
                    {
                        ((Application)element).Resources[resource.Attribute(x + "Key").Value] = Create(resource, page);
                    }
                }
                else if (!child.Name.LocalName.Contains("."))
                {
                    object created = Create(child, page);
                    if (element is Panel)
                        ((Panel)element).Children.Add((UIElement)created);
                    else if (element is Border)
                        ((Border)element).Child = (UIElement)created;
                    else
                        ((ContentControl)element).Content = created;
                }
            }
        }

        static object Create(XElement xaml, object page)
        {
            // Finds the type by local name in this assembly's System.Windows.Controls or
            // System.Windows only, ignoring the XML namespace that Silverlight maps to assemblies
            // and CLR namespaces.
            Type type = typeof(XamlLoader).Assembly.GetType("System.Windows.Controls." + xaml.Name.LocalName) ?? typeof(XamlLoader).Assembly.GetType("System.Windows." + xaml.Name.LocalName);
            object element = Activator.CreateInstance(type);
            Fill(element, xaml, page);
            return element;
        }

        static object Convert(string value, Type type)
        {
            if (type.IsEnum)
                return Enum.Parse(type, value);
            if (type == typeof(ImageSource))
                return new BitmapImage(new Uri(value, UriKind.RelativeOrAbsolute));
            if (type == typeof(Thickness))
            {
                double[] lengths = value.Split(',').Select(l => double.Parse(l, CultureInfo.InvariantCulture)).ToArray();
                return lengths.Length == 1 ? new Thickness(lengths[0]) : new Thickness(lengths[0], lengths[1], lengths[2], lengths[3]);
            }
            return System.Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }
    }
}
