using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;

namespace TerminalManager.Views
{
    /// <summary>
    /// Automation names for the app's tab strips: AutomationProperties.Name is set explicitly
    /// and kept bound to the tab's title text.
    /// </summary>
    internal static class TabAutomationName
    {
        /// <summary>Keep the tab's accessibility name equal to its current title text.</summary>
        public static void FollowTitle(TabItem tab, TextBlock title)
        {
            // A binding rather than a one-time copy, so the automation name changes when the tab
            // is renamed.
            tab.SetBinding(AutomationProperties.NameProperty,
                new Binding("Text") { Source = title });
        }
    }
}
