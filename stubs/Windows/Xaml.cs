// Stand-in for the Windows Runtime (Windows.UI.Xaml): only the members that DalneTro and a host app
// call. There is no renderer: the app makes its Application and puts a Frame in the window, and
// Activate raises the Frame's Loaded event as showing the window does.
using System;
using Windows.Foundation;
using Windows.UI.Xaml.Controls;

namespace Windows.UI.Xaml
{
    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);

    public class RoutedEventArgs
    {
    }

    public class Application
    {
        public Application()
        {
            Current = this;
        }

        public static Application Current { get; private set; }
    }

    public sealed class Window
    {
        public static Window Current { get; } = new Window();

        /// <summary>
        /// There is no display here: the window has a plain 1024 by 768 size.
        /// </summary>
        public Rect Bounds { get; } = new Rect(0, 0, 1024, 768);

        public object Content { get; set; }

        public void Activate()
        {
            (Content as Frame)?.RaiseLoaded();
        }
    }
}

namespace Windows.UI.Xaml.Controls
{
    public class Frame
    {
        public int CacheSize { get; set; }

        /// <summary>
        /// The type of the page that the frame navigated to last.
        /// </summary>
        public Type SourcePageType { get; private set; }

        public event RoutedEventHandler Loaded;

        public bool IsLoaded { get; private set; }

        public bool Navigate(Type sourcePageType, object parameter)
        {
            SourcePageType = sourcePageType;
            return true;
        }

        internal void RaiseLoaded()
        {
            IsLoaded = true;
            Loaded?.Invoke(this, new RoutedEventArgs());
        }
    }
}
