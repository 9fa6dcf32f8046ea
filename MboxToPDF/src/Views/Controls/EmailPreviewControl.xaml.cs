/*
 * Code-behind for the email preview. It renders the current email's body into a WebBrowser as a
 * generated HTML page, and rebuilds that page when the view model, the email or the theme changes.
 * A DataContext change hooks the EmailPreviewViewModel's PropertyChanged, and a CurrentEmail
 * change moves a second subscription onto the new email. Each of these paths ends in
 * RefreshBodyWebBrowser, which builds an empty page, a loading page or the body page between
 * AppendPreviewDocumentStart and AppendPreviewDocumentEnd. The browser's size is set by hand from
 * its host element after size, layout and load events. Header buttons copy the subject or sender
 * and open the more menu.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using MboxToPDF.Models;
using MboxToPDF.Services;
using MboxToPDF.ViewModels;

namespace MboxToPDF.Views.Controls
{
    /// <summary>
    /// Reusable email preview control with header fields,
    /// attachment display and body viewer.
    /// </summary>
    public partial class EmailPreviewControl : UserControl
    {
        /// <summary>Thin vertical + horizontal scrollbars tuned for WebBrowser preview (theme-aware).</summary>
        private static string PreviewChromeScrollbarCss =>
            SettingsViewModel.IsDarkThemeActive
                ? "body,html{scrollbar-base-color:#1A1E27;scrollbar-face-color:#3E4657;scrollbar-track-color:#141720;scrollbar-arrow-color:#94a3b8;scrollbar-highlight-color:#4A5568;scrollbar-shadow-color:#141720;scrollbar-3dlight-color:#282E3B;scrollbar-darkshadow-color:#141720;}"
                : "body,html{scrollbar-base-color:#e2e8f0;scrollbar-face-color:#22c55e;scrollbar-track-color:#f1f5f9;scrollbar-arrow-color:#475569;scrollbar-highlight-color:#4ade80;scrollbar-shadow-color:#15803d;scrollbar-3dlight-color:#f1f5f9;scrollbar-darkshadow-color:#94a3b8;}";

        /// <summary>
        /// The email whose PropertyChanged is subscribed, kept so the handler can be removed when
        /// another email becomes current.
        /// </summary>
        private EmailItem? _emailHooked;
        /// <summary>
        /// The view model whose PropertyChanged is subscribed; it is replaced on every DataContext
        /// change.
        /// </summary>
        private EmailPreviewViewModel? _vmHooked;
        private readonly IHtmlNormalizerService _htmlNormalizer = new HtmlNormalizerService();

        public EmailPreviewControl()
        {
            InitializeComponent();
            BodyWebBrowser.LoadCompleted += BodyWebBrowser_LoadCompleted;
            BodyWebBrowserHost.SizeChanged += BodyWebBrowserHost_SizeChanged;
            BodyWebBrowserHost.LayoutUpdated += BodyWebBrowserHost_LayoutUpdated;
            // Resizing the control itself re-syncs the browser size too, in addition to the host's
            // own size and layout events.
            this.SizeChanged += (_, _) => SyncWebBrowserSizeToHost();
            this.Loaded += EmailPreviewControl_Loaded;
            this.Unloaded += EmailPreviewControl_Unloaded;
            this.DataContextChanged += OnDataContextChanged;
        }

        private void EmailPreviewControl_Loaded(object sender, RoutedEventArgs e)
        {
            // ThemeChanged is static, so it is removed before being added, which avoids a second
            // handler when Loaded fires again. It is removed on Unloaded so the static event does
            // not keep this control alive. The page is then rebuilt with the current theme.
            SettingsViewModel.ThemeChanged -= SettingsViewModel_ThemeChanged;
            SettingsViewModel.ThemeChanged += SettingsViewModel_ThemeChanged;
            RefreshBodyWebBrowser();
        }

        private void EmailPreviewControl_Unloaded(object? sender, RoutedEventArgs e)
        {
            SettingsViewModel.ThemeChanged -= SettingsViewModel_ThemeChanged;
        }

        private void SettingsViewModel_ThemeChanged(object? sender, EventArgs e)
        {
            // Theme colours are baked into the generated HTML, so a theme switch needs a new page;
            // it is queued on the dispatcher rather than built inside the event.
            Dispatcher.BeginInvoke(new Action(RefreshBodyWebBrowser));
        }

        private void OnDataContextChanged(object? sender, DependencyPropertyChangedEventArgs e)
        {
            if (_vmHooked != null)
            {
                _vmHooked.PropertyChanged -= VmOnPropertyChanged;
            }
            _vmHooked = DataContext as EmailPreviewViewModel;
            if (_vmHooked != null)
            {
                _vmHooked.PropertyChanged += VmOnPropertyChanged;
            }

            // Hooks the email the new view model already shows. When DataContext is not a preview
            // view model, this unhooks the old email and shows the empty page.
            HookEmail(_vmHooked?.CurrentEmail);
        }

        private void VmOnPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(EmailPreviewViewModel.CurrentEmail))
            {
                // _vmHooked is the only object this handler is attached to, and it is detached
                // whenever _vmHooked is replaced.
                HookEmail(_vmHooked!.CurrentEmail);
                return;
            }

            if (e.PropertyName == nameof(EmailPreviewViewModel.AttachmentPreview))
            {
                // ContextIdle runs after layout, so the attachment preview panel has its final
                // size before it is brought into view.
                Dispatcher.BeginInvoke(new Action(ScrollAttachmentPreviewIntoView), System.Windows.Threading.DispatcherPriority.ContextIdle);
            }
        }

        /// <summary>
        /// Moves the PropertyChanged subscription from the previous email to the new one and
        /// rebuilds the page at once. A null email leads to the empty page.
        /// </summary>
        private void HookEmail(EmailItem? email)
        {
            if (_emailHooked != null)
            {
                _emailHooked.PropertyChanged -= EmailOnPropertyChanged;
            }

            _emailHooked = email;

            if (_emailHooked != null)
            {
                _emailHooked.PropertyChanged += EmailOnPropertyChanged;
            }

            RefreshBodyWebBrowser();
        }

        private void EmailOnPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only changes to Body, BodyHtml or IsBodyLoaded rebuild the page; other property
            // changes leave the browser alone.
            if (e.PropertyName == nameof(EmailItem.Body) ||
                e.PropertyName == nameof(EmailItem.BodyHtml) ||
                e.PropertyName == nameof(EmailItem.IsBodyLoaded))
            {
                Dispatcher.BeginInvoke(new Action(RefreshBodyWebBrowser));
            }
        }

        private void BodyWebBrowserHost_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            SyncWebBrowserSizeToHost();
        }

        private void BodyWebBrowserHost_LayoutUpdated(object? sender, EventArgs e)
        {
            SyncWebBrowserSizeToHost();
        }

        /// <summary>
        /// Copies the host's actual size onto the browser's explicit Width and Height. It does
        /// nothing while the host has no size yet. It also skips the update when both dimensions
        /// already match within half a unit (400.2 against 400.6 is kept), so the frequent
        /// LayoutUpdated calls don't set the same size again. A NaN Width or Height means no size
        /// has been set yet, so it is always written.
        /// </summary>
        private void SyncWebBrowserSizeToHost()
        {
            if (BodyWebBrowserHost == null || BodyWebBrowser == null)
            {
                return;
            }

            double w = BodyWebBrowserHost.ActualWidth;
            double h = BodyWebBrowserHost.ActualHeight;
            if (w <= 0 || h <= 0)
            {
                return;
            }

            double curW = BodyWebBrowser.Width;
            double curH = BodyWebBrowser.Height;
            if (!double.IsNaN(curW) && !double.IsNaN(curH) &&
                Math.Abs(curW - w) < 0.5 && Math.Abs(curH - h) < 0.5)
            {
                return;
            }

            BodyWebBrowser.Width = w;
            BodyWebBrowser.Height = h;
        }

        private void BodyWebBrowser_LoadCompleted(object? sender, System.Windows.Navigation.NavigationEventArgs e)
        {
            SyncWebBrowserSizeToHost();
            // Syncs now and queues two more syncs at later dispatcher priorities, so a host size
            // that only settles after the load is still applied. Script error dialogs are then
            // turned off for the loaded document.
            Dispatcher.BeginInvoke(new Action(SyncWebBrowserSizeToHost), System.Windows.Threading.DispatcherPriority.ContextIdle);
            Dispatcher.BeginInvoke(new Action(SyncWebBrowserSizeToHost), System.Windows.Threading.DispatcherPriority.Loaded);
            TrySuppressScriptErrors(BodyWebBrowser);
        }

        private void RefreshBodyWebBrowser()
        {
            if (BodyWebBrowser == null)
            {
                return;
            }

            var vm = DataContext as EmailPreviewViewModel;

            // With no view model or no current email, a styled empty page is shown so the
            // background still matches the theme.
            if (vm == null || vm.CurrentEmail == null)
            {
                SyncWebBrowserSizeToHost();
                var empty = new StringBuilder();
                AppendPreviewDocumentStart(empty);
                AppendPreviewDocumentEnd(empty);
                BodyWebBrowser.NavigateToString(empty.ToString());
                return;
            }

            var selected = vm.CurrentEmail;

            // Until the body is loaded a Loading... page is shown. EmailOnPropertyChanged calls
            // back here when IsBodyLoaded, Body or BodyHtml changes.
            if (!selected.IsBodyLoaded)
            {
                var loading = new StringBuilder();
                AppendPreviewDocumentStart(loading);
                loading.Append("<p class=\"preview-loading\">Loading...</p>");
                AppendPreviewDocumentEnd(loading);
                SyncWebBrowserSizeToHost();
                BodyWebBrowser.NavigateToString(loading.ToString());
                return;
            }

            string content;
            // HTML bodies go through the normalizer. Plain-text bodies are HTML-decoded and then
            // encoded again, so entities appear once as characters and any markup appears as
            // literal text. Example: "a &lt;b&gt;" decodes to "a <b>", which is encoded back and
            // displayed as "a <b>".
            if (!string.IsNullOrWhiteSpace(selected.BodyHtml))
            {
                content = _htmlNormalizer.Normalize(selected.BodyHtml);
            }
            else
            {
                var decoded = WebUtility.HtmlDecode(selected.Body ?? string.Empty);
                content = "<pre style=\"white-space:pre-wrap;font-family:Segoe UI,sans-serif;font-size:14px;line-height:1.6;margin:0\">" + WebUtility.HtmlEncode(decoded) + "</pre>";
            }

            // Guards against a null result from the normalizer before it is appended.
            content = content ?? string.Empty;

            var html = new StringBuilder();
            AppendPreviewDocumentStart(html);
            html.Append("<div class=\"email-body\">");
            html.Append(content);
            html.Append("</div>");
            AppendPreviewDocumentEnd(html);
            SyncWebBrowserSizeToHost();
            BodyWebBrowser.NavigateToString(html.ToString());
            TrySuppressScriptErrors(BodyWebBrowser);
        }

        /// <summary>
        /// Writes the doctype, the head with the theme-coloured styles, and the opening body tag;
        /// every page built from it is closed with AppendPreviewDocumentEnd. The X-UA-Compatible
        /// meta asks the browser control for its newest document mode.
        /// </summary>
        private static void AppendPreviewDocumentStart(StringBuilder html)
        {
            bool dark = SettingsViewModel.IsDarkThemeActive;
            string htmlBg = dark ? "#1A1E27" : "#ffffff";
            string bodyText = dark ? "#E2E8F0" : "#1e293b";
            string loadingText = dark ? "#94a3b8" : "#64748b";

            html.Append("<!DOCTYPE html><html><head><meta charset=\"utf-8\"/>");
            html.Append("<meta http-equiv=\"X-UA-Compatible\" content=\"IE=edge\"/>");
            html.Append("<style>");
            html.Append(PreviewChromeScrollbarCss);
            // The html element never scrolls; the body fills it and always shows both scrollbars,
            // which is where the scrollbar colours apply.
            html.Append($"html{{height:100%;margin:0;padding:0;width:100%;max-width:100%;box-sizing:border-box;overflow:hidden;background:{htmlBg};}}");
            html.Append($"body{{min-height:100%;height:100%;margin:0;padding:0;width:100%;max-width:100%;box-sizing:border-box;background:{htmlBg};overflow-x:scroll;overflow-y:scroll;-ms-overflow-style:scrollbar;font-family:Segoe UI,sans-serif;font-size:14px;color:{bodyText};line-height:1.6;word-wrap:break-word;word-break:break-word;}}");
            html.Append(".email-body{padding:16px 20px 20px 20px;box-sizing:border-box;width:100%;max-width:none;font-size:14px;}");
            html.Append($".preview-loading{{padding:16px 20px 20px 20px;color:{loadingText};font-size:14px;}}");
            html.Append("pre{font-family:inherit;font-size:14px;margin:0;white-space:pre-wrap;word-break:break-word;}");
            html.Append("a{color:#60a5fa;}img{max-width:100%;height:auto;}");
            html.Append("table{max-width:none;}");
            // In the dark theme, text elements inside the email body are forced to light text on a
            // transparent background with !important. This overrides colours set in the email's
            // own HTML, which would otherwise show dark text on the dark page.
            if (dark)
            {
                html.Append(".email-body,.email-body p,.email-body div,.email-body span,.email-body td,.email-body th,.email-body table,.email-body tr,.email-body tbody,.email-body thead,.email-body pre,.email-body blockquote,.email-body li{");
                html.Append("color:#E2E8F0!important;background-color:transparent!important;");
                html.Append("}");
            }
            html.Append("</style></head><body>");
        }

        private static void AppendPreviewDocumentEnd(StringBuilder html)
        {
            html.Append("</body></html>");
        }

        /// <summary>
        /// Does nothing when either named element is missing; otherwise it lays out the panel first
        /// so BringIntoView works with its current size.
        /// </summary>
        private void ScrollAttachmentPreviewIntoView()
        {
            if (AttachmentPreviewPanel == null || AttachmentsScrollViewer == null)
            {
                return;
            }

            AttachmentPreviewPanel.UpdateLayout();
            AttachmentPreviewPanel.BringIntoView();
        }

        /// <summary>
        /// Reaches the browser's underlying ActiveX object through a private field by reflection,
        /// trying a second field name when the first is missing or null. It then sets that object's
        /// Silent property to true so script error dialogs are not shown. Any failure, including
        /// neither field existing, is swallowed and leaves the browser as it was.
        /// </summary>
        private static void TrySuppressScriptErrors(WebBrowser browser)
        {
            if (browser == null)
            {
                return;
            }

            try
            {
                FieldInfo? field = typeof(WebBrowser).GetField("_axIWebBrowser2", BindingFlags.Instance | BindingFlags.NonPublic);
                if (field == null || field.GetValue(browser) == null)
                {
                    field = typeof(WebBrowser).GetField("m_axIWebBrowser2", BindingFlags.Instance | BindingFlags.NonPublic);
                }

                object? axIWebBrowser2 = field?.GetValue(browser);
                if (axIWebBrowser2 == null)
                {
                    return;
                }

                axIWebBrowser2.GetType().InvokeMember(
                    "Silent",
                    BindingFlags.SetProperty,
                    null,
                    axIWebBrowser2,
                    new object[] { true });
            }
            catch
            {
                // Ignore if COM object cannot be accessed.
            }
        }

        private void MoreButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.ContextMenu != null)
            {
                // The menu is opened in code on a left click, anchored below the button through
                // PlacementTarget.
                btn.ContextMenu.PlacementTarget = btn;
                btn.ContextMenu.Tag = this.DataContext; // pass VM
                btn.ContextMenu.IsOpen = true;
            }
        }

        /// <summary>
        /// A null subject or sender is copied as an empty string; nothing is copied when there is
        /// no current email.
        /// </summary>
        private void CopySubject_Click(object sender, RoutedEventArgs e)
        {
            var vm = this.DataContext as EmailPreviewViewModel;
            if (vm != null && vm.CurrentEmail != null)
            {
                System.Windows.Clipboard.SetText(vm.CurrentEmail.Subject ?? string.Empty);
            }
        }

        private void CopySender_Click(object sender, RoutedEventArgs e)
        {
            var vm = this.DataContext as EmailPreviewViewModel;
            if (vm != null && vm.CurrentEmail != null)
            {
                System.Windows.Clipboard.SetText(vm.CurrentEmail.From ?? string.Empty);
            }
        }
    }
}
