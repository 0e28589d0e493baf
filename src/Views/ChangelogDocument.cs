/*
 * Renders a list of ChangelogEntry into a RichTextBox through an attached Source property. Each
 * time a new list is assigned, the callback builds a completely new FlowDocument: a semibold
 * heading with the title and an optional date in normal weight, then for each group an optional
 * label paragraph and a bulleted list of its items. Changing the assigned list in place does not
 * rebuild anything, because the callback runs only when the property value changes, which is why
 * the view model assigns fresh lists.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Calvomex.ModManager.ViewModels;

namespace Calvomex.ModManager.Views
{
    /// <summary>
    /// Attached to a RichTextBox: fills it with a list of changelog entries, each a heading with
    /// its date, then its groups as an optional label over a bulleted list.
    /// </summary>
    public static class ChangelogDocument
    {
        public static readonly DependencyProperty SourceProperty =
            DependencyProperty.RegisterAttached("Source", typeof(List<ChangelogEntry>), typeof(ChangelogDocument),
                new PropertyMetadata(null, OnSourceChanged));

        public static List<ChangelogEntry> GetSource(RichTextBox box) =>
            (List<ChangelogEntry>)box.GetValue(SourceProperty);

        public static void SetSource(RichTextBox box, List<ChangelogEntry> value) =>
            box.SetValue(SourceProperty, value);

        private static void OnSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // The property has no effect on anything that is not a RichTextBox.
            if (!(d is RichTextBox box)) return;
            var document = new FlowDocument();
            // A null or wrong-typed value produces an empty document, which clears the box.
            foreach (ChangelogEntry entry in (e.NewValue as List<ChangelogEntry>) ?? new List<ChangelogEntry>())
            {
                var heading = new Paragraph { Margin = new Thickness(0, 10, 0, 4), FontWeight = FontWeights.SemiBold };
                heading.Inlines.Add(new Run(entry.Title ?? string.Empty));
                if (!string.IsNullOrEmpty(entry.Date))
                    heading.Inlines.Add(new Run("   " + entry.Date) { FontWeight = FontWeights.Normal });
                document.Blocks.Add(heading);
                foreach (ChangelogGroup group in entry.Groups)
                {
                    if (!string.IsNullOrEmpty(group.Label))
                        document.Blocks.Add(new Paragraph(new Run(group.Label)) { Margin = new Thickness(0, 4, 0, 0) });
                    var items = new System.Windows.Documents.List { Margin = new Thickness(0, 2, 0, 2) };
                    foreach (string item in group.Items)
                        items.ListItems.Add(new ListItem(new Paragraph(new Run(item)) { Margin = new Thickness(0) }));
                    document.Blocks.Add(items);
                }
            }
            // The box's document is replaced as a whole instead of being edited.
            box.Document = document;
        }
    }
}
