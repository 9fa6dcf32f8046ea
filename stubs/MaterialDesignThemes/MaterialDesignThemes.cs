// Stand-in for the MaterialDesignThemes package (the MaterialDesign icon and theme toolkit for
// WPF), which is not served here. It holds only what the program calls: PackIcon and its kinds,
// drawn as a blank placeholder of the icon's size, and PaletteHelper with Theme, which keep the
// base theme last set.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://materialdesigninxaml.net/winfx/xaml/themes", "MaterialDesignThemes.Wpf")]

namespace MaterialDesignThemes.Wpf
{
    /// <summary>
    /// The icon kinds the program's code and views name.
    /// </summary>
    public enum PackIconKind
    {
        AlertCircle,
        AlertCircleOutline,
        CheckCircle,
        ChevronLeft,
        ChevronRight,
        Close,
        CloseCircle,
        ContentCopy,
        Download,
        Email,
        FileDocument,
        FileExcel,
        FileImage,
        FileOutline,
        FilePdfBox,
        FilePowerpoint,
        FileWord,
        Folder,
        FolderZip,
        HelpCircleOutline,
        Home,
        InformationOutline,
        Key,
        Magnify,
        Monitor,
        Plus,
        Printer,
        Star,
        Warning,
        WeatherNight,
        WeatherSunny,
    }

    public class PackIcon : Control
    {
        /// <summary>
        /// 16 by 16 unless the view gives another size.
        /// </summary>
        public PackIcon()
        {
            Width  = 16;
            Height = 16;
        }

        public static readonly DependencyProperty KindProperty =
            DependencyProperty.Register(nameof(Kind), typeof(PackIconKind), typeof(PackIcon));

        public PackIconKind Kind
        {
            get => (PackIconKind)GetValue(KindProperty);
            set => SetValue(KindProperty, value);
        }
    }

    public enum BaseTheme { Light, Dark }

    public class Theme
    {
        public static BaseTheme Light => BaseTheme.Light;
        public static BaseTheme Dark => BaseTheme.Dark;

        public BaseTheme Base { get; private set; }

        public void SetBaseTheme(BaseTheme baseTheme) => Base = baseTheme;
    }

    public class PaletteHelper
    {
        private static Theme _current = new Theme();

        public Theme GetTheme()
        {
            var copy = new Theme();
            copy.SetBaseTheme(_current.Base);
            return copy;
        }

        public void SetTheme(Theme theme) => _current = theme;
    }
}
