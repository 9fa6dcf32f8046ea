/*
 * Shows a message-box style modal window with a title, a message, an icon and a row of buttons
 * built from a MessageBoxButton value. The constructor maps the MessageBoxImage to an icon and
 * colour, optionally switches to red error colours, and then builds the buttons. _errorChrome must
 * be set before BuildButtons because AddButton reads it to colour the primary button. Each button
 * stores its MessageBoxResult in Result and closes with DialogResult true. Escape or a click
 * outside the card yields Cancel, and the close button yields None.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MaterialDesignThemes.Wpf;

namespace MboxToPDF.Views.Dialogs
{
    public partial class ThemedDialog : Window
    {
        /// <summary>
        /// Registered with InformationOutline as its default; ConfigureIcon sets it together with
        /// IconMark.Kind so both name the same icon.
        /// </summary>
        public static readonly DependencyProperty IconKindProperty =
            DependencyProperty.Register("IconKind", typeof(PackIconKind), typeof(ThemedDialog),
                new PropertyMetadata(PackIconKind.InformationOutline));

        public PackIconKind IconKind
        {
            get => (PackIconKind)GetValue(IconKindProperty);
            set => SetValue(IconKindProperty, value);
        }

        /// <summary>
        /// Tells the caller which button was pressed; DialogResult alone cannot, since every
        /// button, including No and Cancel, sets it to true.
        /// </summary>
        public MessageBoxResult Result { get; private set; }

        private readonly bool _errorChrome;

        public ThemedDialog(string title, string message, MessageBoxButton buttons, MessageBoxImage icon, bool redChrome = false)
        {
            InitializeComponent();

            _errorChrome = redChrome;
            TitleText.Text = title;
            MessageText.Text = message;
            ConfigureIcon(icon);
            if (_errorChrome)
                ApplyErrorChrome();
            BuildButtons(buttons);

            KeyDown += (_, e) =>
            {
                if (e.Key == Key.Escape)
                {
                    // Escape reports Cancel with DialogResult false, the same as a click outside
                    // the card.
                    Result = MessageBoxResult.Cancel;
                    DialogResult = false;
                    Close();
                }
            };

            MouseLeftButtonDown += (_, e) =>
            {
                // Dismiss only when the click lands outside the card
                var pos = e.GetPosition(DialogCard);
                // Coordinates are relative to DialogCard, so a negative value or one past its
                // actual size means the click fell on the area around the card.
                if (pos.X < 0 || pos.Y < 0 || pos.X > DialogCard.ActualWidth || pos.Y > DialogCard.ActualHeight)
                {
                    Result = MessageBoxResult.Cancel;
                    DialogResult = false;
                    Close();
                }
            };
        }

        /// <summary>
        /// Fixed red tints override the theme for the header, title text, footer and card border,
        /// and the border is thickened to 1.5.
        /// </summary>
        private void ApplyErrorChrome()
        {
            var headerBg = (Color)ColorConverter.ConvertFromString("#FEE2E2");
            var cardBorder = (Color)ColorConverter.ConvertFromString("#FECACA");
            var footerBg = (Color)ColorConverter.ConvertFromString("#FEF2F2");
            var titleFg = (Color)ColorConverter.ConvertFromString("#991B1B");

            TitleBarBorder.Background = new SolidColorBrush(headerBg);
            TitleText.Foreground = new SolidColorBrush(titleFg);
            DialogFooterBorder.Background = new SolidColorBrush(footerBg);
            DialogCard.BorderBrush = new SolidColorBrush(cardBorder);
            DialogCard.BorderThickness = new Thickness(1.5);
        }

        private void ConfigureIcon(MessageBoxImage icon)
        {
            // MessageBoxImage.Hand shares its value with Error and Stop, and Exclamation shares
            // its value with Warning, so those cases also land here. Asterisk, Information and
            // None fall to the default, which uses the same colour as Question and differs only in
            // its icon.
            switch (icon)
            {
                case MessageBoxImage.Hand:
                    IconKind = PackIconKind.AlertCircleOutline;
                    IconMark.Kind = PackIconKind.AlertCircleOutline;
                    IconMark.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EF4444"));
                    break;
                case MessageBoxImage.Exclamation:
                    IconKind = PackIconKind.Warning;
                    IconMark.Kind = PackIconKind.Warning;
                    IconMark.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F59E0B"));
                    break;
                case MessageBoxImage.Question:
                    IconKind = PackIconKind.HelpCircleOutline;
                    IconMark.Kind = PackIconKind.HelpCircleOutline;
                    IconMark.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF6534"));
                    break;
                default:
                    IconKind = PackIconKind.InformationOutline;
                    IconMark.Kind = PackIconKind.InformationOutline;
                    IconMark.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF6534"));
                    break;
            }
        }

        private void BuildButtons(MessageBoxButton buttons)
        {
            // In each case the primary button is added last; for example, YesNoCancel yields
            // Cancel, No, Yes. Any value other than the three listed, including OK, gets a single
            // OK button.
            switch (buttons)
            {
                case MessageBoxButton.YesNo:
                    AddButton("No", MessageBoxResult.No, false);
                    AddButton("Yes", MessageBoxResult.Yes, true);
                    break;
                case MessageBoxButton.YesNoCancel:
                    AddButton("Cancel", MessageBoxResult.Cancel, false);
                    AddButton("No", MessageBoxResult.No, false);
                    AddButton("Yes", MessageBoxResult.Yes, true);
                    break;
                case MessageBoxButton.OKCancel:
                    AddButton("Cancel", MessageBoxResult.Cancel, false);
                    AddButton("OK", MessageBoxResult.OK, true);
                    break;
                default:
                    AddButton("OK", MessageBoxResult.OK, true);
                    break;
            }
        }

        private void AddButton(string label, MessageBoxResult result, bool isPrimary)
        {
            Brush background, borderBrush;
            // Primary buttons are red under error chrome and otherwise use the theme's
            // PrimaryBlueDarkBrush; secondary buttons get a transparent background and the theme
            // border.
            if (isPrimary && _errorChrome)
            {
                background = new SolidColorBrush(
                    (Color)ColorConverter.ConvertFromString("#DC2626"));
                borderBrush = background;
            }
            else if (isPrimary)
            {
                background = (Brush)Application.Current.Resources["PrimaryBlueDarkBrush"];
                borderBrush = background;
            }
            else
            {
                background = Brushes.Transparent;
                borderBrush = (Brush)Application.Current.Resources["BorderBrush"];
            }

            // Non-primary buttons take the transparent background and theme border whatever was
            // chosen above, and the 8 px left margin spaces each button from its left neighbour.
            var btn = new Button
            {
                Content = label,
                Margin = new Thickness(8, 0, 0, 0),
                Style = (Style)FindResource("DialogButtonStyle"),
                Background = isPrimary ? background : Brushes.Transparent,
                Foreground = isPrimary
                    ? Brushes.White
                    : (Brush)Application.Current.Resources["TextPrimaryBrush"],
                BorderBrush = isPrimary
                    ? borderBrush
                    : (Brush)Application.Current.Resources["BorderBrush"]
            };

            MessageBoxResult capture = result;
            btn.Click += (_, __) =>
            {
                Result = capture;
                DialogResult = true;
                Close();
            };

            ButtonPanel.Children.Add(btn);
        }

        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
                DragMove();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // None (not Cancel) marks dismissal through the close button, so callers can tell it
            // apart from Escape or an outside click.
            Result = MessageBoxResult.None;
            DialogResult = false;
            Close();
        }
    }
}
