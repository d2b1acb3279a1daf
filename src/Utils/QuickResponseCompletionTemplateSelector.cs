/*
 * Chooses the WPF template for a quick-response completion from the click option of a
 * StatusIndicatorViewModel. There is one template property per content kind: notes, link or file.
 */
using System.Windows;
using System.Windows.Controls;
using RenriNex.Model;
using RenriNex.ViewModels;

namespace RenriNex.Utils;

public class QuickResponseCompletionTemplateSelector: DataTemplateSelector
{
    public DataTemplate NotesTemplate { get; set; }

    public DataTemplate LinkTemplate { get; set; }
    public DataTemplate FileTemplate { get; set; }

    public override DataTemplate SelectTemplate(object item, DependencyObject container)
    {
        // The item must be a StatusIndicatorViewModel; the direct cast throws for any other type.
        var statusIndicatorViewModel = (StatusIndicatorViewModel)item;
        switch (statusIndicatorViewModel.OpenOnStatusClick)
        {
            case StatusClickInfoOption.File:
                return FileTemplate;
            case StatusClickInfoOption.ShowNotes:
                return NotesTemplate;
            case StatusClickInfoOption.HTTPLink:
                return LinkTemplate;
            // Other options, None among them, fall through to the base selector, which returns
            // null.
            default:
                return base.SelectTemplate(item, container);
        }
    }
}
