/*
 * Attached properties that render a TextBlock's Source string, marking each case-insensitive
 * occurrence of Term. Setting either property runs OnChanged, which rebuilds the block's inlines
 * from scratch. A non-match shows the plain text at normal weight. A match turns the whole block
 * bold and puts each occurrence in its own Run with a translucent accent background. If the accent
 * resource is not a Color, matches stay bold but get no background.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace Calvomex.ModManager.Views
{
    // Bolds and highlights every occurrence of a search term on a TextBlock - the
    // frontend lists use it to show why a row survived filtering, which otherwise
    // looks like the row is there at random
    public static class SearchHighlight
    {
        public static readonly DependencyProperty SourceProperty =
            DependencyProperty.RegisterAttached("Source", typeof(string), typeof(SearchHighlight),
                new PropertyMetadata(null, OnChanged));

        public static readonly DependencyProperty TermProperty =
            DependencyProperty.RegisterAttached("Term", typeof(string), typeof(SearchHighlight),
                new PropertyMetadata(null, OnChanged));

        public static string GetSource(DependencyObject element) { return (string)element.GetValue(SourceProperty); }
        public static void SetSource(DependencyObject element, string value) { element.SetValue(SourceProperty, value); }
        public static string GetTerm(DependencyObject element) { return (string)element.GetValue(TermProperty); }
        public static void SetTerm(DependencyObject element, string value) { element.SetValue(TermProperty, value); }

        /// <summary>
        /// The fragment is trimmed first, so a null, empty or whitespace-only term never counts as
        /// a match.
        /// </summary>
        private static bool Contains(string text, string fragment)
        {
            if (string.IsNullOrEmpty(text) || fragment == null) return false;
            string needle = fragment.Trim();
            return needle.Length > 0 && text.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static void OnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            TextBlock block = d as TextBlock;
            if (block == null) return;
            string text = GetSource(block) ?? string.Empty;
            string term = (GetTerm(block) ?? string.Empty).Trim();

            // A new term reaches every row - only redo the inlines for rows whose match
            // state actually moved
            if (ReferenceEquals(e.Property, TermProperty) && !Contains(text, (string)e.OldValue) && !Contains(text, (string)e.NewValue))
                return;

            block.Inlines.Clear();

            // Setting Text replaces the inline collection, so a row that stops matching loses its
            // old highlighted runs.
            if (!Contains(text, term))
            {
                block.Text = text;
                block.FontWeight = FontWeights.Normal;
                return;
            }
            block.FontWeight = FontWeights.Bold;

            Brush highlight = null;
            object accent = Application.Current?.TryFindResource("CalvomexAccent");
            if (accent is Color)
            {
                Color c = (Color)accent;
                // Alpha 85 of 255 keeps the accent at roughly a third opacity so the text stays
                // readable. Freezing lets every run share the brush.
                highlight = new SolidColorBrush(Color.FromArgb(85, c.R, c.G, c.B));
                highlight.Freeze();
            }

            // Contains has proved the trimmed term is non-empty, so each pass advances position.
            // For example, "Mod Manager mod" with "mod" yields highlighted "Mod", plain " Manager
            // ", then highlighted "mod", ending at 15.
            int position = 0;
            while (position < text.Length)
            {
                int match = text.IndexOf(term, position, StringComparison.OrdinalIgnoreCase);
                if (match < 0)
                {
                    block.Inlines.Add(new Run(text.Substring(position)));
                    break;
                }
                if (match > position)
                    block.Inlines.Add(new Run(text.Substring(position, match - position)));
                block.Inlines.Add(new Run(text.Substring(match, term.Length)) { Background = highlight });
                position = match + term.Length;
            }
        }
    }
}
