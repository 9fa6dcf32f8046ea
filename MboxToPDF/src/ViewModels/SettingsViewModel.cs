/*
 * Holds the user's base theme and accent colour, applies them to the running WPF application, and
 * saves them to a small JSON file. The constructor loads saved values straight into the fields,
 * marks the matching accent option, then applies the theme and after it the accent. Each property
 * setter repeats apply-then-save when its value changes. Applying a theme sets MaterialDesign's
 * base theme and overwrites the app's named brushes, and the accent pass then overwrites some of
 * the same brushes, so the accent must always follow the theme. The dark-mode flag and the
 * ThemeChanged event are static, shared with other view-models.
 */
using System;
using System.Collections.Generic;
using MaterialDesignThemes.Wpf;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Resources;
using System.Windows.Threading;
using MboxToPDF.ViewModels.Base;

namespace MboxToPDF.ViewModels
{
    public class SettingsViewModel : ViewModelBase
    {
        /// <summary>
        /// Resolves to MboxToPDF\settings.json inside the current user's application data folder;
        /// Save creates the folder when it is missing.
        /// </summary>
        private static readonly string SettingsPath = System.IO.Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
            "MboxToPDF", "settings.json");

        // Base theme: Light / Dark / Auto
        private string _selectedBaseTheme = "Auto";
        public string SelectedBaseTheme
        {
            get => _selectedBaseTheme;
            set
            {
                // Returning early skips reapplying brushes and rewriting the file when the value
                // is unchanged.
                if (_selectedBaseTheme == value) return;
                SetProperty(ref _selectedBaseTheme, value);
                ApplyThemeLive(value);
                // The theme pass writes SidebarItemSelectedBrush and EmailRowSelectedBrush with
                // theme colours; reapplying the accent afterwards puts the accent colour back on
                // them.
                ApplyAccentLive(_selectedAccent);
                // Save writes both current settings, not only the one that changed.
                Save();
            }
        }

        // Accent colour
        private string _selectedAccent = "Tangerine";
        public string SelectedAccent
        {
            get => _selectedAccent;
            set
            {
                if (_selectedAccent == value) return;
                SetProperty(ref _selectedAccent, value);
                // Updates the IsSelected flags on AccentColors so that the option whose Tag
                // matches the new value is the one marked.
                SyncAccentSelection();
                ApplyAccentLive(value);
                Save();
            }
        }

        /// <summary>
        /// These tags are the base-theme values that ApplyThemeLive understands; Load discards any
        /// saved base theme not found in this list.
        /// </summary>
        public List<ThemeOption> BaseThemes { get; } = new()
        {
            new ThemeOption { Name = "Auto",  Tag = "Auto",  Description = "Follows your Windows light / dark mode setting", IconKind = "Monitor"      },
            new ThemeOption { Name = "Light", Tag = "Light", Description = "Always use light background",                    IconKind = "WeatherSunny"  },
            new ThemeOption { Name = "Dark",  Tag = "Dark",  Description = "Always use dark background",                     IconKind = "WeatherNight"  },
        };

        /// <summary>
        /// Tags must match the keys of AccentPalette, because ApplyAccentLive ignores a tag with no
        /// palette entry; Load also checks saved accents against these tags.
        /// </summary>
        public List<AccentOption> AccentColors { get; } = new()
        {
            new AccentOption { Name = "Tangerine", ColorHex="#F26B21", Tag="Tangerine" },
            new AccentOption { Name = "Emerald",   ColorHex="#159A6B", Tag="Emerald"   },
            new AccentOption { Name = "Amber",     ColorHex="#D89200", Tag="Amber"     },
            new AccentOption { Name = "Copper",    ColorHex="#B9631A", Tag="Copper"    },
            new AccentOption { Name = "Ruby",      ColorHex="#D64545", Tag="Ruby"      },
            new AccentOption { Name = "Olive",     ColorHex="#718A2B", Tag="Olive"     },
        };

        public SettingsViewModel()
        {
            // Load writes the backing fields directly, so no setter runs and nothing is saved back
            // while loading; the calls below apply what was loaded, or the defaults.
            Load();
            SyncAccentSelection();
            ApplyThemeLive(_selectedBaseTheme);
            ApplyAccentLive(_selectedAccent);
        }

        private void SyncAccentSelection()
        {
            foreach (var c in AccentColors)
                c.IsSelected = c.Tag == _selectedAccent;
        }

        // ── Theme ─────────────────────────────────────────────────────────

        // Tracks the currently-active base theme.
        private static bool _isDarkThemeActive;

        /// <summary>Exposes the current theme to other view-models.</summary>
        public static bool IsDarkThemeActive => _isDarkThemeActive;

        /// <summary>
        /// Raised with a null sender on the application's dispatcher thread, only after the
        /// MaterialDesign theme and every custom brush for the new base theme are in place, so
        /// handlers can read IsDarkThemeActive and the brushes.
        /// </summary>
        public static event EventHandler ThemeChanged;

        private static void ApplyThemeLive(string theme)
        {
            // Auto follows the Windows app mode as read at this moment, and any string other than
            // Dark or Auto falls through to light. Example: "Auto" with the registry value 0 gives
            // isDark = true.
            bool isDark = theme == "Dark" || (theme == "Auto" && IsSystemInDarkMode());
            // Set before the dispatcher call, so IsDarkThemeActive changes even when there is no
            // Application.Current and no brushes are touched.
            _isDarkThemeActive = isDark;

            // Dispatcher.Invoke runs the block synchronously on the UI thread, so callers on any
            // thread return only after the brushes are replaced; with no Application.Current the
            // block is skipped.
            Application.Current?.Dispatcher.Invoke(() =>
            {
                // 1. Let MaterialDesign update its own theme resources.
                var ph = new PaletteHelper();
                var mt = ph.GetTheme();
                // Only the base theme changes on the existing MaterialDesign theme object; its
                // other colours are kept.
                mt.SetBaseTheme(isDark ? Theme.Dark : Theme.Light);
                ph.SetTheme(mt);

                // 2. Replace the app's custom brushes for the chosen base theme.
                if (isDark)
                {
                    SetBrush("ContentBgBrush",            "#0B111E");
                    SetBrush("TopBarBgBrush",              "#070C16");
                    SetBrush("CardBgBrush",                "#0F172A");
                    SetBrush("PanelHeaderBgBrush",         "#131E33");
                    SetBrush("TextPrimaryBrush",    "#F8FAFC");
                    SetBrush("TextSecondaryBrush",       "#CBD5E1");
                    SetBrush("TextMutedBrush",          "#94A3B8");
                    SetBrush("BorderBrush",  "#1E293B");
                    SetBrush("DividerBrush", "#1E293B");
                    SetBrush("InputBgBrush",    "#09101C");
                    SetBrush("PreviewBgBrush",    "#0F172A");
                    SetBrush("ChipBgBrush",    "#1E293B");
                    SetBrush("SelectionBgBrush",    "#1E3A8A");
                    SetBrush("ControlHoverBrush",  "#17253D");
                    SetBrush("SuccessTintBrush",    "#064E3B");
                    SetBrush("FailureTintBrush",    "#450A0A");
                    SetBrush("InfoTintBrush",    "#1E293B");
                    SetBrush("WarningTintBrush",    "#451A03");
                    SetBrush("LoadingOverlayBrush", "#D90B111E");
                    SetBrush("ScrollTrackBrush",     "#0B111E");
                    SetBrush("ScrollThumbBrush",     "#334155");
                    SetBrush("EmailRowHoverBrush", "#162238");
                    SetBrush("EmailRowSelectedBrush", "#1E3A8A");
                    SetBrush("SidebarBgBrush",          "#0F172A");
                    SetBrush("SidebarItemHoverBrush",  "#162238");
                    SetBrush("SidebarItemSelectedBrush","#1E3A8A");
                    SetBrush("SidebarTextBrush",        "#CBD5E1");
                    SetBrush("SidebarTextActiveBrush",  "#F8FAFC");
                    SetBrush("SidebarSeparatorBrush",   "#1E293B");
                }
                else
                {
                    // Both branches set the same 29 keys in the same order, so switching themes
                    // overwrites every value the other branch wrote.
                    SetBrush("ContentBgBrush",            "#F6F3ED");
                    SetBrush("TopBarBgBrush",              "#0F172A");
                    SetBrush("CardBgBrush",                "#FFFFFF");
                    SetBrush("PanelHeaderBgBrush",         "#F9F8F5");
                    SetBrush("TextPrimaryBrush",    "#111827");
                    SetBrush("TextSecondaryBrush",       "#374151");
                    SetBrush("TextMutedBrush",          "#4B5563");
                    SetBrush("BorderBrush",  "#D2C9BC");
                    SetBrush("DividerBrush", "#E5E7EB");
                    SetBrush("InputBgBrush",    "#FFFFFF");
                    SetBrush("PreviewBgBrush",    "#FFFFFF");
                    SetBrush("ChipBgBrush",    "#F3EEE5");
                    SetBrush("SelectionBgBrush",    "#FFF0DE");
                    SetBrush("ControlHoverBrush",  "#FBF2E5");
                    SetBrush("SuccessTintBrush",    "#EAF8F2");
                    SetBrush("FailureTintBrush",    "#FDEEEE");
                    SetBrush("InfoTintBrush",    "#FFF4E5");
                    SetBrush("WarningTintBrush",    "#FFF6D9");
                    SetBrush("LoadingOverlayBrush", "#E8F6F3ED");
                    SetBrush("ScrollTrackBrush",     "#EEE8DE");
                    SetBrush("ScrollThumbBrush",     "#8C8376");
                    SetBrush("EmailRowHoverBrush", "#FBF4E9");
                    SetBrush("EmailRowSelectedBrush", "#FFF0DE");
                    SetBrush("SidebarBgBrush",          "#FFFFFF");
                    SetBrush("SidebarItemHoverBrush",  "#FBF4E9");
                    SetBrush("SidebarItemSelectedBrush","#FFF0DE");
                    SetBrush("SidebarTextBrush",        "#111827");
                    SetBrush("SidebarTextActiveBrush",  "#111827");
                    SetBrush("SidebarSeparatorBrush",   "#D2C9BC");
                }

                ThemeChanged?.Invoke(null, EventArgs.Empty);
            });
        }

        private static void SetBrush(string key, string hex)
        {
            try
            {
                // Parses any string ColorConverter accepts, such as #RRGGBB or #AARRGGBB. A parse
                // failure or a missing application throws, and the empty catch leaves the resource
                // as it was.
                var color = (Color)ColorConverter.ConvertFromString(hex);
                // An existing entry anywhere in the resource tree is updated where it lives; only
                // when no dictionary holds the key is a new brush added to the top-level
                // application resources.
                if (!TrySetInTree(Application.Current.Resources, key, color))
                    Application.Current.Resources[key] = new SolidColorBrush(color);
            }
            catch { }
        }

        // ── Accent ────────────────────────────────────────────────────────

        private static readonly Dictionary<string, string[]> AccentPalette = new()
        {
            { "Tangerine", new[] { "#F26B21", "#D9550D", "#FFD7BE", "#FFF3E9" } },
            { "Emerald",   new[] { "#159A6B", "#0E7E57", "#CDEFE3", "#ECF9F4" } },
            { "Amber",     new[] { "#D89200", "#B97700", "#F6DFA2", "#FFF6D9" } },
            { "Copper",    new[] { "#B9631A", "#984B11", "#E8C49E", "#FAF0E5" } },
            { "Ruby",      new[] { "#D64545", "#B83232", "#F4CACA", "#FCECEC" } },
            { "Olive",     new[] { "#718A2B", "#586D20", "#DCE7BC", "#F3F7E8" } },
        };

        private static void ApplyAccentLive(string accentTag)
        {
            // An unrecognised tag leaves all accent brushes as they are.
            if (!AccentPalette.TryGetValue(accentTag, out var palette)) return;

            Application.Current?.Dispatcher.Invoke(() =>
            {
                // Palette entries are used by position: indexes 0 to 3 feed the primary, dark,
                // light and extra-light brushes, and index 3 also colours the selected sidebar
                // item and the selected email row.
                SetBrush("PrimaryBlueBrush",          palette[0]);
                SetBrush("PrimaryBlueDarkBrush",      palette[1]);
                SetBrush("PrimaryBlueLightBrush",     palette[2]);
                SetBrush("PrimaryBlueExtraLightBrush",palette[3]);
                SetBrush("SidebarItemSelectedBrush",  palette[3]);
                SetBrush("EmailRowSelectedBrush",     palette[3]);
            });
        }

        /// <summary>
        /// Checks the dictionary itself first, then each merged dictionary depth-first in order,
        /// stopping at the first one that holds the key.
        /// </summary>
        private static bool TrySetInTree(ResourceDictionary dict, string key, Color color)
        {
            if (dict.Contains(key))
            {
                // A mutable brush has its Color changed on the same object, so elements already
                // holding it repaint; a frozen brush cannot be modified and is swapped for a new
                // one in that dictionary.
                if (dict[key] is SolidColorBrush brush && !brush.IsFrozen)
                    brush.Color = color;
                else
                    dict[key] = new SolidColorBrush(color);
                return true;
            }
            foreach (ResourceDictionary d in dict.MergedDictionaries)
                if (TrySetInTree(d, key, color)) return true;
            return false;
        }

        private static bool IsSystemInDarkMode()
        {
            try
            {
                // Reads AppsUseLightTheme under the current user's Personalize key. Only an
                // integer 0 counts as dark; a missing key, a missing or non-integer value, or any
                // exception gives false, which Auto treats as light.
                using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize"))
                    return key?.GetValue("AppsUseLightTheme") is int val && val == 0;
            }
            catch { return false; }
        }

        // ── Persist ───────────────────────────────────────────────────────

        private void Save()
        {
            try
            {
                // The directory must exist before WriteAllText; CreateDirectory does nothing when
                // it already exists.
                Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
                // Writes the compact form {"BaseTheme":"Dark","Accent":"Ruby"}, the exact layout
                // Extract searches for; any I/O exception is swallowed.
                File.WriteAllText(SettingsPath,
                    $"{{\"BaseTheme\":\"{_selectedBaseTheme}\",\"Accent\":\"{_selectedAccent}\"}}");
            }
            catch { }
        }

        private void Load()
        {
            try
            {
                // With no saved file the field defaults, Auto and Tangerine, stay in place.
                if (!File.Exists(SettingsPath)) return;
                var json = File.ReadAllText(SettingsPath);
                var bt = Extract(json, "BaseTheme");
                var ac = Extract(json, "Accent");
                // An empty, missing or unknown base theme keeps the current value.
                if (!string.IsNullOrEmpty(bt) && BaseThemes.Any(t => t.Tag == bt)) _selectedBaseTheme = bt;
                if (!string.IsNullOrEmpty(ac))
                {
                    // Migrate legacy accent names to the current 6-color set.
                    if (ac == "Blue" || ac == "Purple" || ac == "Indigo" || ac == "Coral"
                        || ac == "Orange" || ac == "Pink") ac = "Tangerine";
                    else if (ac == "Teal" || ac == "Green") ac = "Emerald";
                    else if (ac == "Gold") ac = "Amber";
                    else if (ac == "Red") ac = "Ruby";
                    else if (ac == "DeepOrange") ac = "Copper";
                    // A name still not among the AccentColors tags after mapping is dropped.
                    // Example: saved "Teal" becomes "Emerald" and is kept, while saved "Violet"
                    // matches no tag and the default stays.
                    if (AccentColors.Any(a => a.Tag == ac)) _selectedAccent = ac;
                }
            }
            catch { }
        }

        private static string? Extract(string json, string key)
        {
            // Matches the first "key":" sequence by ordinal comparison, with no whitespace allowed
            // around the colon, and returns the text up to the next double quote.
            var prefix = $"\"{key}\":\"";
            int s = json.IndexOf(prefix, StringComparison.Ordinal);
            if (s < 0) return null;
            s += prefix.Length;
            // Example: for {"BaseTheme":"Dark","Accent":"Ruby"} and key Accent, s lands on R and e
            // on the quote after y, giving Ruby; a missing key or a missing closing quote gives
            // null.
            int e = json.IndexOf('"', s);
            return e >= 0 ? json.Substring(s, e - s) : null;
        }
    }
}
