/*
 * Holds the user's base theme and accent choice, applies them live to the WPF application
 * resources, and saves them to a small JSON file. Construction loads the saved values and then
 * paints them, and each property setter repaints and saves at once. A theme repaint sets
 * MaterialDesign's base theme, overwrites a fixed set of named brushes, re-applies the current
 * accent and raises the static ThemeChanged event. The dark flag and the current accent tag live
 * in static fields, so every instance and the static event share one global appearance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using MaterialDesignThemes.Wpf;
using MboxConvertorSoftware.ViewModels.Base;
using MboxToPDF.ViewModels;

namespace MboxConvertorSoftware.ViewModels
{
    public class SettingsViewModel : ViewModelBase
    {
        // ── Static state ─────────────────────────────────────────────────────────
        private static bool _isDarkThemeActive;
        /// <summary>
        /// Reports the resolved mode, so Auto reads as true or false according to the Windows
        /// setting at the last theme application.
        /// </summary>
        public static bool IsDarkThemeActive => _isDarkThemeActive;
        /// <summary>
        /// Static and raised with a null sender after each theme repaint, so listeners need no
        /// reference to any instance.
        /// </summary>
        public static event EventHandler? ThemeChanged;

        /// <summary>
        /// Resolves under the user's roaming application data folder, and Save creates that folder
        /// if it is absent.
        /// </summary>
        private static readonly string SettingsPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "MboxConvertorSoftware", "settings.json");

        // ── Backing fields ────────────────────────────────────────────────────
        private string _selectedBaseTheme = "Dark";
        /// <summary>
        /// These defaults stand whenever no settings file exists or its values fail validation in
        /// Load.
        /// </summary>
        private string _selectedAccent    = "Tangerine";

        // ── Available options ─────────────────────────────────────────────────
        public List<ThemeOption> BaseThemes { get; } = new()
        {
            new() { Name = "Auto",   Tag = "Auto",   Description = "Follows your Windows light / dark mode setting", IconKind = "Monitor"         },
            new() { Name = "Light",  Tag = "Light",  Description = "Always use light background",       IconKind = "WeatherSunny"   },
            new() { Name = "Dark",   Tag = "Dark",   Description = "Always use dark background",        IconKind = "WeatherNight"   },
        };

        /// <summary>
        /// Each Tag must match a key in both accent palettes, because ApplyAccentLiveInternal
        /// silently skips a tag it cannot find.
        /// </summary>
        public List<AccentOption> AccentColors { get; } = new()
        {
            new() { Name = "Tangerine", ColorHex = "#F26B21", Tag = "Tangerine" },
            new() { Name = "Emerald",   ColorHex = "#159A6B", Tag = "Emerald"   },
            new() { Name = "Amber",     ColorHex = "#D89200", Tag = "Amber"     },
            new() { Name = "Copper",    ColorHex = "#B9631A", Tag = "Copper"    },
            new() { Name = "Ruby",      ColorHex = "#D64545", Tag = "Ruby"      },
            new() { Name = "Olive",     ColorHex = "#718A2B", Tag = "Olive"     },
        };

        // ── Properties ────────────────────────────────────────────────────────
        public string SelectedBaseTheme
        {
            get => _selectedBaseTheme;
            set
            {
                // The setter ignores SetProperty's result, so this early return is what keeps a
                // re-selection of the current theme from repainting and rewriting the file.
                if (_selectedBaseTheme == value) return;
                SetProperty(ref _selectedBaseTheme, value);
                // Updates the static dark flag first, so the accent call below picks the palette
                // for the new mode.
                ApplyThemeLive(value);
                ApplyAccentLive(_selectedAccent);   // re-apply accent after brush refresh
                Save();
            }
        }

        public string SelectedAccent
        {
            get => _selectedAccent;
            set
            {
                if (_selectedAccent == value) return;
                SetProperty(ref _selectedAccent, value);
                // Refreshes IsSelected on every accent option so that only the matching one is
                // marked. For example, choosing Ruby clears Tangerine's flag.
                SyncAccentSelection();
                ApplyAccentLive(value);
                Save();
            }
        }

        // ── Constructor ───────────────────────────────────────────────────────
        public SettingsViewModel()
        {
            // Load writes only the backing fields and bypasses the setters, so nothing is painted
            // or saved until the explicit calls below.
            Load();
            SyncAccentSelection();
            ApplyThemeLive(_selectedBaseTheme);
            // Needed because ApplyThemeLive paints whatever accent tag was last stored statically,
            // which on first construction is the Tangerine default rather than the loaded value.
            // This call records the loaded accent and paints it.
            ApplyAccentLive(_selectedAccent);
        }

        private void SyncAccentSelection()
        {
            foreach (var a in AccentColors)
                a.IsSelected = a.Tag == _selectedAccent;
        }

        // ── Apply theme ───────────────────────────────────────────────────────
        private static void ApplyThemeLive(string theme)
        {
            // Auto is resolved through the registry each time the theme is applied, and any
            // unrecognized string falls through to light.
            var isDark = theme == "Dark" || (theme == "Auto" && IsSystemInDarkMode());
            _isDarkThemeActive = isDark;

            // Skipped when no Application exists, though the dark flag above is still updated.
            // Invoke runs synchronously, so the brushes are in place before the caller continues.
            Application.Current?.Dispatcher.Invoke(() =>
            {
                // 1. Notify MaterialDesign controls (TextBox, Button outlines, etc.)
                var ph    = new PaletteHelper();
                // Reads the current MaterialDesign theme and changes only its light or dark base
                // before writing it back.
                var theme = ph.GetTheme();
                theme.SetBaseTheme(isDark ? Theme.Dark : Theme.Light);
                ph.SetTheme(theme);

                // 2. Override custom brush values with explicit hardcoded colors so
                //    they always take priority over the DynamicResource MD values
                if (isDark)
                {
                    // Both branches set the same brush keys, so a mode switch replaces every one
                    // of them. Eight-digit values carry the alpha byte first, as ColorConverter
                    // reads #AARRGGBB.
                    SetBrush("ContentBgBrush",     "#0B111E");
                    SetBrush("TopBarBgBrush",      "#070C16");
                    SetBrush("CardBgBrush",        "#0F172A");
                    SetBrush("PanelHeaderBgBrush", "#131E33");
                    SetBrush("TextPrimaryBrush",   "#F8FAFC");
                    SetBrush("TextSecondaryBrush", "#CBD5E1");
                    SetBrush("TextMutedBrush",     "#94A3B8");
                    SetBrush("BorderBrush",        "#1E293B");
                    SetBrush("DividerBrush",       "#1E293B");
                    SetBrush("InputBgBrush",       "#09101C");
                    SetBrush("PreviewBgBrush",     "#0F172A");
                    SetBrush("ChipBgBrush",        "#1E293B");
                    SetBrush("SelectionBgBrush",   "#1E3A8A");
                    SetBrush("ControlHoverBrush",  "#17253D");
                    SetBrush("SuccessTintBrush",   "#064E3B");
                    SetBrush("FailureTintBrush",   "#450A0A");
                    SetBrush("InfoTintBrush",      "#1E293B");
                    SetBrush("WarningTintBrush",   "#451A03");
                    SetBrush("LoadingOverlayBrush","#D90B111E");
                    SetBrush("ScrollTrackBrush",   "#0B111E");
                    SetBrush("ScrollThumbBrush",   "#334155");
                    SetBrush("EmailRowHoverBrush",    "#162238");
                    SetBrush("EmailRowSelectedBrush", "#1E3A8A");
                    SetBrush("SidebarBgBrush",              "#0F172A");
                    SetBrush("SidebarItemHoverBrush",       "#162238");
                    SetBrush("SidebarItemSelectedBrush",    "#1E3A8A");
                    SetBrush("SidebarTextBrush",            "#CBD5E1");
                    SetBrush("SidebarTextActiveBrush",      "#F8FAFC");
                    SetBrush("SidebarSeparatorBrush",       "#1E293B");
                }
                else
                {
                    SetBrush("ContentBgBrush",     "#F6F3ED");
                    SetBrush("TopBarBgBrush",      "#0F172A");
                    SetBrush("CardBgBrush",        "#FFFFFF");
                    SetBrush("PanelHeaderBgBrush", "#F9F8F5");
                    SetBrush("TextPrimaryBrush",   "#111827");
                    SetBrush("TextSecondaryBrush", "#374151");
                    SetBrush("TextMutedBrush",     "#4B5563");
                    SetBrush("BorderBrush",        "#D2C9BC");
                    SetBrush("DividerBrush",       "#E5E7EB");
                    SetBrush("InputBgBrush",       "#FFFFFF");
                    SetBrush("PreviewBgBrush",     "#FFFFFF");
                    SetBrush("ChipBgBrush",        "#F3EEE5");
                    SetBrush("SelectionBgBrush",   "#FFF0DE");
                    SetBrush("ControlHoverBrush",  "#FBF2E5");
                    SetBrush("SuccessTintBrush",   "#EAF8F2");
                    SetBrush("FailureTintBrush",   "#FDEEEE");
                    SetBrush("InfoTintBrush",      "#FFF4E5");
                    SetBrush("WarningTintBrush",   "#FFF6D9");
                    SetBrush("LoadingOverlayBrush","#E8F6F3ED");
                    SetBrush("ScrollTrackBrush",   "#EEE8DE");
                    SetBrush("ScrollThumbBrush",   "#8C8376");
                    SetBrush("EmailRowHoverBrush",    "#FBF4E9");
                    // In light mode, this brush and SidebarItemSelectedBrush are overwritten
                    // moments later by the accent's fourth colour.
                    SetBrush("EmailRowSelectedBrush", "#FFF0DE");
                    SetBrush("SidebarBgBrush",              "#FFFFFF");
                    SetBrush("SidebarItemHoverBrush",       "#FBF4E9");
                    SetBrush("SidebarItemSelectedBrush",    "#FFF0DE");
                    SetBrush("SidebarTextBrush",            "#111827");
                    SetBrush("SidebarTextActiveBrush",      "#111827");
                    SetBrush("SidebarSeparatorBrush",       "#D2C9BC");
                }

                // 3. Re-apply accent on top, then notify windows to refresh their colors
                ApplyAccentLiveInternal(_currentAccentTag, isDark);
                // Raised last, after the accent pass, so handlers see the final brush values.
                ThemeChanged?.Invoke(null, EventArgs.Empty);
            });
        }

        /// <summary>
        /// Any parse or resource failure is swallowed, so a bad hex string leaves that brush
        /// unchanged without stopping the remaining calls. This method is called only inside
        /// dispatcher callbacks, which run only when Application.Current is non-null.
        /// </summary>
        private static void SetBrush(string key, string hex)
        {
            try
            {
                var color = (Color)ColorConverter.ConvertFromString(hex);
                if (!TrySetInTree(Application.Current.Resources, key, color))
                    Application.Current.Resources[key] = new SolidColorBrush(color);
            }
            catch { }
        }

        private static bool TrySetInTree(ResourceDictionary dict, string key, Color color)
        {
            if (dict.Contains(key))
            {
                // Changing an unfrozen brush in place updates every element already holding it. A
                // frozen brush cannot change, so a new brush replaces the entry instead.
                if (dict[key] is SolidColorBrush b && !b.IsFrozen)
                    b.Color = color;
                else
                    dict[key] = new SolidColorBrush(color);
                return true;
            }
            // Searches depth first in merged order, and the first dictionary holding the key wins.
            // If no level holds it, the method returns false and SetBrush adds the brush at
            // application level.
            foreach (ResourceDictionary md in dict.MergedDictionaries)
                if (TrySetInTree(md, key, color)) return true;
            return false;
        }

        // ── Apply accent ──────────────────────────────────────────────────────
        private static string _currentAccentTag = "Tangerine";

        /// <summary>
        /// Each array holds four colours mapped by index to PrimaryBlueBrush, PrimaryBlueDarkBrush,
        /// PrimaryBlueLightBrush and PrimaryBlueExtraLightBrush. For each accent, the dark and
        /// light tables share the first two entries and differ in the last two.
        /// </summary>
        private static readonly Dictionary<string, string[]> DarkAccentPalette = new()
        {
            ["Tangerine"] = new[] { "#F26B21", "#D9550D", "#4D2814", "#24160E" },
            ["Emerald"]   = new[] { "#159A6B", "#0E7E57", "#134232", "#0C241B" },
            ["Amber"]     = new[] { "#D89200", "#B97700", "#4A3308", "#271B04" },
            ["Copper"]    = new[] { "#B9631A", "#984B11", "#44240C", "#241306" },
            ["Ruby"]      = new[] { "#D64545", "#B83232", "#4D1B1B", "#260E0E" },
            ["Olive"]     = new[] { "#718A2B", "#586D20", "#313D13", "#1B220B" },
        };

        private static readonly Dictionary<string, string[]> LightAccentPalette = new()
        {
            ["Tangerine"] = new[] { "#F26B21", "#D9550D", "#FFD7BE", "#FFF3E9" },
            ["Emerald"]   = new[] { "#159A6B", "#0E7E57", "#CDEFE3", "#ECF9F4" },
            ["Amber"]     = new[] { "#D89200", "#B97700", "#F6DFA2", "#FFF6D9" },
            ["Copper"]    = new[] { "#B9631A", "#984B11", "#E8C49E", "#FAF0E5" },
            ["Ruby"]      = new[] { "#D64545", "#B83232", "#F4CACA", "#FCECEC" },
            ["Olive"]     = new[] { "#718A2B", "#586D20", "#DCE7BC", "#F3F7E8" },
        };

        /// <summary>
        /// Records the tag for later theme repaints, then paints with the mode resolved by the last
        /// ApplyThemeLive call.
        /// </summary>
        private static void ApplyAccentLive(string accentTag)
        {
            _currentAccentTag = accentTag;
            ApplyAccentLiveInternal(accentTag, _isDarkThemeActive);
        }

        private static void ApplyAccentLiveInternal(string accentTag, bool isDark)
        {
            var palette = isDark ? DarkAccentPalette : LightAccentPalette;
            // A tag missing from the palette leaves the existing accent brushes as they were.
            if (!palette.TryGetValue(accentTag, out var colors)) return;
            Application.Current?.Dispatcher.Invoke(() =>
            {
                SetBrush("PrimaryBlueBrush",       colors[0]);
                SetBrush("PrimaryBlueDarkBrush",   colors[1]);
                SetBrush("PrimaryBlueLightBrush",  colors[2]);
                SetBrush("PrimaryBlueExtraLightBrush", colors[3]);
                // Also accent-tint the sidebar selected / selection backgrounds
                SetBrush("SidebarItemSelectedBrush", isDark ? "#1E3A8A" : colors[3]);
                SetBrush("EmailRowSelectedBrush",    isDark ? "#1E3A8A" : colors[3]);
            });
        }

        // ── Persistence ───────────────────────────────────────────────────────
        private void Save()
        {
            // CreateDirectory does nothing when the folder exists. Any I/O error is swallowed, so
            // the live appearance still changes even when nothing is written.
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
                // Writes the compact form that Extract expects, for example
                // {"BaseTheme":"Light","Accent":"Ruby"}.
                File.WriteAllText(SettingsPath,
                    $"{{\"BaseTheme\":\"{_selectedBaseTheme}\",\"Accent\":\"{_selectedAccent}\"}}");
            }
            catch { }
        }

        private void Load()
        {
            try
            {
                // A missing file returns before touching the fields, which leaves the Dark and
                // Tangerine defaults. Read failures are swallowed with the same result.
                if (!File.Exists(SettingsPath)) return;
                var json = File.ReadAllText(SettingsPath);
                var bt = Extract(json, "BaseTheme");
                var ac = Extract(json, "Accent");
                // A base theme is accepted only if it matches one of the three option tags. A
                // stored "Sepia", for example, is ignored and Dark stays.
                if (!string.IsNullOrEmpty(bt) && BaseThemes.Any(t => t.Tag == bt))
                    _selectedBaseTheme = bt;
                if (!string.IsNullOrEmpty(ac))
                {
                    // Handle legacy values from older settings files
                    if (ac == "Blue" || ac == "Purple" || ac == "Indigo" || ac == "Coral" || ac == "Orange" || ac == "Pink")
                        ac = "Tangerine";
                    else if (ac == "Teal" || ac == "Green")
                        ac = "Emerald";
                    else if (ac == "Gold")
                        ac = "Amber";
                    else if (ac == "Red")
                        ac = "Ruby";
                    else if (ac == "DeepOrange")
                        ac = "Copper";
                    // Validation runs after the legacy mapping, so "Teal" becomes "Emerald" and is
                    // accepted, while an unknown name leaves the default in place.
                    if (AccentColors.Any(a => a.Tag == ac))
                        _selectedAccent = ac;
                }
            }
            catch { }
        }

        /// <summary>
        /// Uses a plain text search rather than JSON parsing: it finds the first "key":" sequence
        /// and returns the text up to the next quote. Key Accent in
        /// {"BaseTheme":"Dark","Accent":"Ruby"} gives Ruby. Only the compact form Save writes
        /// matches, so spacing around the colon or a missing closing quote yields null.
        /// </summary>
        private static string? Extract(string json, string key)
        {
            var needle = $"\"{key}\":\"";
            var idx = json.IndexOf(needle, StringComparison.Ordinal);
            if (idx < 0) return null;
            idx += needle.Length;
            var end = json.IndexOf('"', idx);
            return end >= 0 ? json.Substring(idx, end - idx) : null;
        }

        private static bool IsSystemInDarkMode()
        {
            try
            {
                using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
                // Windows stores AppsUseLightTheme as a DWORD in which 0 means apps use dark mode.
                // A missing key, a missing value, a non-integer value or any registry exception
                // reads as light.
                return key?.GetValue("AppsUseLightTheme") is int v && v == 0;
            }
            catch { return false; }
        }
    }
}
