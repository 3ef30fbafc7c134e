/*
 * Builds the settings window's keyboard-shortcut legend by filling the HotkeysLegend panel with
 * one bordered row per shortcut: a monospace key badge beside a localized description. In PAM
 * gateway mode the new-connection and vault-lock shortcuts are left out. All colours come from
 * theme resources through ResBrush. The panel is cleared before rows are added, so calling the
 * method again rebuilds the legend instead of appending to it.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TerminalManager.Localization;
using TerminalManager.Models;
using TerminalManager.Services;

namespace TerminalManager.Views
{
    public partial class SettingsWindow : Window
    {
        // ==========================================================
        // Keyboard shortcuts legend
        // ==========================================================
        private void BuildHotkeyLegend(AppSettings settings)
        {
            bool pam = settings.IsPamGatewayMode;
            // The filter matches on the exact key label text, so renaming "Ctrl + T" or "Ctrl + L"
            // here also means changing the filter. In PAM mode, 5 of the 7 rows remain.
            var rows = new[]
            {
                ("Ctrl + T", LocalizationService.T("New connection")),
                ("Ctrl + W", LocalizationService.T("Close current tab")),
                ("Ctrl + Tab / Ctrl + PgDn", LocalizationService.T("Next tab")),
                ("Ctrl + Shift + Tab / Ctrl + PgUp", LocalizationService.T("Previous tab")),
                ("Ctrl + 1 … 9", LocalizationService.T("Jump to tab 1–9")),
                ("Ctrl + F", LocalizationService.T("Focus the search box")),
                ("Ctrl + L", LocalizationService.T("Lock the master-password vault")),
            }.Where(r => !pam || (r.Item1 != "Ctrl + T" && r.Item1 != "Ctrl + L")).ToArray();
            HotkeysLegend.Children.Clear();
            for (int i = 0; i < rows.Length; i++)
            {
                var r = rows[i];
                var keyBadge = new Border
                {
                    Background = ResBrush("Brush.SurfaceAlt"),
                    BorderBrush = ResBrush("Brush.Border"),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(4),
                    Padding = new Thickness(8, 2, 8, 2),
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = new TextBlock
                    {
                        Text = r.Item1,
                        FontFamily = ThemeResource.MonoFont,
                        FontSize = 11.5,
                        Foreground = ResBrush("Brush.TextPrimary")
                    }
                };
                // Long descriptions are cut off with an ellipsis, and the tooltip shows the full
                // text.
                var desc = new TextBlock
                {
                    Text = r.Item2,
                    FontSize = 12.5,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(12, 0, 0, 0),
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    ToolTip = r.Item2,
                    Foreground = ResBrush("Brush.TextMuted")
                };
                // The Auto column takes the badge's width and the star column gives the rest to
                // the description, which is what lets trimming apply.
                var grid = new Grid();
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                Grid.SetColumn(desc, 1);
                grid.Children.Add(keyBadge);
                grid.Children.Add(desc);
                // Every row except the last two gets a bottom divider, and rows at even indexes
                // get a 24-unit right margin. With 7 rows, indexes 0–4 get dividers and indexes 0,
                // 2, 4 and 6 get the margin.
                var row = new Border
                {
                    BorderBrush = ResBrush("Brush.Border"),
                    BorderThickness = new Thickness(0, 0, 0, i < rows.Length - 2 ? 1 : 0),
                    Padding = new Thickness(0, 7, 0, 7),
                    Margin = new Thickness(0, 0, i % 2 == 0 ? 24 : 0, 0),
                    Child = grid
                };
                HotkeysLegend.Children.Add(row);
            }
        }

        /// <summary>
        /// Thin wrapper that looks up a brush by theme key.
        /// </summary>
        private static Brush ResBrush(string key)
        {
            return ThemeResource.Brush(key);
        }
    }
}
