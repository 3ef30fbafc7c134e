using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using TerminalManager.Localization;
using TerminalManager.Models;
using TerminalManager.Services.PamGateway;

namespace TerminalManager.Services
{
    /// <summary>
    /// How a closed way is shown, in every place that lists one.
    ///
    /// A catalog entry whose way the gateway has closed is shown, greyed out,
    /// exactly where it stood, with its reason.
    /// </summary>
    internal static class PamClosedWay
    {
        /// <summary>dimmed strongly enough to be unmistakably unavailable.</summary>
        public const double DimmedOpacity = 0.45;

        public static bool IsClosed(Client? c) => c is not null && c.PamChannelOff;

        /// <summary>Opacity a tree leaf or a context-menu item takes.</summary>
        public static double OpacityOf(Client? c) => IsClosed(c) ? DimmedOpacity : 1.0;

        /// <summary>
        /// The tooltip text for a closed leaf: the gateway's note when there
        /// is one, otherwise the fixed sentence.  Null for every other leaf.
        /// </summary>
        public static string? TipOf(Client? c)
        {
            if (!IsClosed(c)) return null;
            // The gateway's own note is preferred; a blank or whitespace-only note falls back to
            // the fixed sentence.
            return string.IsNullOrWhiteSpace(c!.PamNote)
                ? PamErrorText.ChannelOffSentence()
                : c.PamNote;
        }

        /// <summary>The tooltip text for a catalog account, closed or not.</summary>
        public static string? TipOf(PamCatalogAccount? account) =>
            PamCatalogMapper.ChannelClosed(account)
                ? PamErrorText.ChannelOffSentence()
                : null;

        /// <summary>
        /// Dims and explains a closed point wherever it is drawn.
        /// </summary>
        public static void Apply(FrameworkElement element, Client? c)
        {
            // Only closed points are touched, so an element that is reused after its point reopens
            // keeps the dim and tooltip; ConnectControl resets both ways instead.
            if (!IsClosed(c)) return;
            element.Opacity = DimmedOpacity;
            element.ToolTip = TipOf(c);
            AutomationProperties.SetHelpText(element, TipOf(c));
        }

        /// <summary>
        /// A control that acts on a point: disabled, dimmed, with the reason
        /// behind the tooltip.  ShowOnDisabled keeps the tooltip reachable on
        /// a disabled control, which WPF otherwise suppresses.
        /// </summary>
        public static void ConnectControl(FrameworkElement control, Client? c)
        {
            var closed = IsClosed(c);
            // SetCurrentValue leaves any binding on IsEnabled in place.
            control.SetCurrentValue(UIElement.IsEnabledProperty, !closed);
            control.ToolTip = TipOf(c);
            if (closed)
                AutomationProperties.SetHelpText(control, TipOf(c));
            else
                control.ClearValue(AutomationProperties.HelpTextProperty);
            // Set even when enabled, so a control that later becomes disabled still shows its
            // tooltip.
            ToolTipService.SetShowOnDisabled(control, true);
        }

        /// <summary>
        /// Where a person is put when a window opens: past a row whose way
        /// is closed.  Nothing at all when every way is closed.
        /// </summary>
        public static int FirstSelectable(IReadOnlyList<PamCatalogAccount> accounts)
        {
            for (var i = 0; i < accounts.Count; i++)
            {
                if (!PamCatalogMapper.ChannelClosed(accounts[i])) return i;
            }
            // -1 as SelectedIndex leaves the list with nothing selected.
            return -1;
        }

        /// <summary>
        /// The account list, dimmed and explained where a way is closed,
        /// and not selectable there.
        /// </summary>
        public static Style AccountItemStyle(Style? basedOn)
        {
            var style = new Style(typeof(ListBoxItem), basedOn);
            // The binding is relative to each item's DataContext, so it reads the account's own
            // ChannelOff.
            var trigger = new DataTrigger
            {
                Binding = new Binding(nameof(PamCatalogAccount.ChannelOff)),
                Value = true,
            };
            trigger.Setters.Add(new Setter(UIElement.IsEnabledProperty, false));
            trigger.Setters.Add(new Setter(UIElement.OpacityProperty, DimmedOpacity));
            trigger.Setters.Add(new Setter(FrameworkElement.ToolTipProperty,
                PamErrorText.ChannelOffSentence()));
            trigger.Setters.Add(new Setter(AutomationProperties.HelpTextProperty,
                PamErrorText.ChannelOffSentence()));
            trigger.Setters.Add(new Setter(ToolTipService.ShowOnDisabledProperty, true));
            style.Triggers.Add(trigger);
            return style;
        }

        /// <summary>
        /// Put accounts in a list: the closed ones dimmed and explained,
        /// and the selection on the first one that can be acted on.
        /// </summary>
        public static void FillAccountList(ListBox list, IReadOnlyList<PamCatalogAccount> accounts)
        {
            // The style is based on the implicit ListBoxItem style, if one exists, so the theme's
            // look is kept under the trigger.
            list.ItemContainerStyle = AccountItemStyle(
                list.TryFindResource(typeof(ListBoxItem)) as Style);
            list.ItemsSource = accounts;
            // The style is set before the items so containers are generated with it; the selection
            // skips closed rows.
            list.SelectedIndex = FirstSelectable(accounts);
        }
    }
}
