/*
 * Gives a StatusIndicator the clickable template only when it has a click option and some user
 * content, and the default template otherwise.
 */
using System.Windows;
using System.Windows.Controls;

namespace RenriNex.Utils {
    public class StatusTemplateSelector : DataTemplateSelector {
        public DataTemplate DefaultTemplate { get; set; }

        public DataTemplate ClickableTemplate { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container) {
            // The item must be a StatusIndicator, or the cast throws.
            var indicator = (StatusIndicator)item;
            if (indicator.OpenOnStatusClickSpecified && !string.IsNullOrEmpty(indicator.UserContent)) {
                return ClickableTemplate;
            }
            else {
                return DefaultTemplate;
            }
        }
    }
}
