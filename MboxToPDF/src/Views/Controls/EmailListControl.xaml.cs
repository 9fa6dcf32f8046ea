/*
 * Code-behind for the email list. It tracks the window hosting the control so that two column
 * widths change when that window is maximized or restored. It also turns clicks and arrow keys in
 * the list box into calls on the EmailListViewModel found in the list box's DataContext. Plain
 * clicks and plain arrow moves reset the range anchor, and the Shift variants extend highlighting
 * from the anchor the last plain action set. Selection changes scroll the selected item into view.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MboxToPDF.Models;
using MboxToPDF.ViewModels;

namespace MboxToPDF.Views.Controls
{
    /// <summary>
    /// Reusable email list control with search,
    /// selection handling and keyboard navigation.
    /// </summary>
    public partial class EmailListControl : UserControl
    {
        /// <summary>
        /// The window whose StateChanged is subscribed. It is kept so the handler can be removed on
        /// unload or when the control lands in another window.
        /// </summary>
        private Window? _hostWindow;

        public EmailListControl()
        {
            this.InitializeComponent();
            this.Loaded += EmailListControl_Loaded;
            this.Unloaded += EmailListControl_Unloaded;
        }

        private void EmailListControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire again with the same host still attached; the subscription then
            // already exists, so only the widths are refreshed and no second handler is added.
            Window? host = Window.GetWindow(this);
            if (ReferenceEquals(_hostWindow, host))
            {
                UpdateResponsiveColumnWidths();
                return;
            }

            if (_hostWindow != null)
            {
                _hostWindow.StateChanged -= HostWindow_StateChanged;
            }

            _hostWindow = host;
            if (_hostWindow != null)
            {
                _hostWindow.StateChanged += HostWindow_StateChanged;
            }

            UpdateResponsiveColumnWidths();
        }

        /// <summary>
        /// Removing the subscription on unload stops the window's event from holding a reference to
        /// this control and calling it while it is not shown.
        /// </summary>
        private void EmailListControl_Unloaded(object sender, RoutedEventArgs e)
        {
            if (_hostWindow != null)
            {
                _hostWindow.StateChanged -= HostWindow_StateChanged;
            }

            _hostWindow = null;
        }

        private void HostWindow_StateChanged(object? sender, EventArgs e)
        {
            UpdateResponsiveColumnWidths();
        }

        /// <summary>
        /// Replaces the resource values under the two width keys. Maximized gives 144 for From and
        /// 246 for Subject; otherwise From is 100 and Subject takes one star of the remaining
        /// width. With no host window, isMaximized is false.
        /// </summary>
        private void UpdateResponsiveColumnWidths()
        {
            bool isMaximized = _hostWindow?.WindowState == WindowState.Maximized;

            Resources["EmailListFromColumnWidth"] = new GridLength(isMaximized ? 144 : 100);
            Resources["EmailListSubjectColumnWidth"] = isMaximized
                ? new GridLength(246)
                : new GridLength(1, GridUnitType.Star);
        }

        private void EmailListBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is not ListBox lb) return;
            var vm = GetViewModel(lb);
            if (vm == null) return;
            // Clicks that don't land inside a ListBoxItem, such as on empty space, are left to the
            // list box untouched.
            if (!TryGetEmailItem(e.OriginalSource, out EmailItem? email)) return;

            bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;

            // Shift-click extends the highlight, selects the clicked email and marks the event
            // handled, so the ListBox does not apply its own selection on top. A plain click
            // clears highlights and makes the email the new anchor, but stays unhandled so the
            // ListBox still selects it.
            if (shift)
            {
                vm.ApplyShiftClick(email!);
                vm.SelectedEmail = email;
                e.Handled = true;
            }
            else
            {
                vm.ClearHighlights();
                vm.SetRangeAnchor(email!);
            }
        }

        private void EmailListBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (sender is not ListBox lb) return;
            var vm = GetViewModel(lb);
            if (vm == null) return;

            bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;

            // Ctrl+A highlights the current page through the view model instead of letting the
            // ListBox select every item.
            if (e.Key == Key.A && (Keyboard.Modifiers & ModifierKeys.Control) != 0)
            {
                vm.HighlightCurrentPage();
                e.Handled = true;
            }
            else if (e.Key == Key.Down)
            {
                // Up and Down are handled in every branch, so the ListBox's built-in navigation
                // never moves as well. A plain move selects through the view model and then makes
                // the new selection the anchor, so a later Shift move extends from it.
                if (shift)
                {
                    vm.ShiftMoveBy(1);
                    e.Handled = true;
                }
                else
                {
                    vm.NavigateNext();
                    if (vm.SelectedEmail != null)
                        vm.SetRangeAnchor(vm.SelectedEmail);
                    e.Handled = true;
                }
            }
            else if (e.Key == Key.Up)
            {
                if (shift)
                {
                    vm.ShiftMoveBy(-1);
                    e.Handled = true;
                }
                else
                {
                    vm.NavigatePrevious();
                    if (vm.SelectedEmail != null)
                        vm.SetRangeAnchor(vm.SelectedEmail);
                    e.Handled = true;
                }
            }
        }

        private static EmailListViewModel? GetViewModel(ListBox listBox)
        {
            // Returns null when the list box is bound to anything else, which makes both input
            // handlers do nothing.
            return listBox.DataContext as EmailListViewModel;
        }

        /// <summary>
        /// Walks up the visual tree from the clicked element to the first ListBoxItem whose
        /// DataContext is an EmailItem. It returns false when the tree's top is reached first, or
        /// when the source is not a DependencyObject.
        /// </summary>
        private static bool TryGetEmailItem(object source, out EmailItem? email)
        {
            email = null;
            for (DependencyObject? d = source as DependencyObject; d != null; d = VisualTreeHelper.GetParent(d))
            {
                if (d is ListBoxItem lbi && lbi.DataContext is EmailItem item)
                {
                    email = item;
                    return true;
                }
            }

            return false;
        }

        private void EmailListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is ListBox lb && lb.SelectedItem != null)
            {
                // Keeps selections made through the view model, such as by NavigateNext, visible
                // even when they move past the shown rows.
                lb.ScrollIntoView(lb.SelectedItem);
            }
        }
    }
}
