/*
 * Drives one search box shared by two lists. RouteSearch rebinds the box's Text and placeholder to
 * either the mod search text or the authors query, depending on which list is on screen. It runs
 * whenever the page or the authors list changes, and the old binding is flushed first so pending
 * text reaches its own list. Enter flushes the text and jumps to the next match. Escape and the
 * template's clear button both empty the search and move focus to the page host.
 * HookSearchClearButton finds that button once the template exists and shows it only while there
 * is text.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Calvomex.ModManager.Services;
using Calvomex.ModManager.ViewModels;
using Wpf.Ui.Controls;

namespace Calvomex.ModManager.Views
{
    public partial class MainWindow
    {
        /// <summary>
        /// Holds the path currently bound, so RouteSearch rebinds only when the target actually
        /// changes.
        /// </summary>
        private string _searchPath = "Mods.SearchBoxText";

        private void RouteSearch()
        {
            if (DataContext is not MainViewModel viewModel)
            {
                return;
            }
            string path = viewModel.IsAuthorsListOnScreen ? "Mods.AuthorsQuery" : "Mods.SearchBoxText";
            string placeholder = viewModel.IsAuthorsListOnScreen ? "Mods.AuthorsSearch" : "Search.Placeholder";
            if (string.Equals(path, _searchPath, StringComparison.Ordinal))
            {
                return;
            }
            // Carrying unfinished text alone across the boundary would search the other
            // list while the old text remains under the new placeholder and source.
            BindingOperations.GetBindingExpression(SearchBox, System.Windows.Controls.TextBox.TextProperty)?.UpdateSource();
            // Switching the binding also replaces what the box shows with the new source's text.
            _searchPath = path;
            SearchBox.SetBinding(System.Windows.Controls.TextBox.TextProperty,
                new Binding(path) { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged, Delay = 250 });
            // A resource reference, so the placeholder follows later resource changes such as a
            // language switch.
            SearchBox.SetResourceReference(Wpf.Ui.Controls.TextBox.PlaceholderTextProperty, placeholder);
        }

        private void OnMainViewModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // A page change can also change which list is on screen, so it reroutes the search as
            // well as showing the page.
            if (e.PropertyName == nameof(MainViewModel.CurrentViewModel))
            {
                if (sender is MainViewModel viewModel)
                {
                    ShowPage(viewModel.CurrentViewModel);
                    RouteSearch();
                }
            }
            else if (e.PropertyName == nameof(MainViewModel.IsAuthorsListOnScreen))
            {
                RouteSearch();
            }
        }

        // Escape in the box is the fast way out of a search: the list snaps back to
        // the full catalogue and keyboard focus leaves the box so the next keystroke
        // reaches the page. Emptying the box pushes the binding first, otherwise
        // DeferFocusToPage hands focus back before LostFocus runs and the cleared
        // text is thrown away - LostFocus only fires when focus actually moves.
        private void OnSearchKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                // Enter flushes any text still waiting out the binding delay before the jump. It
                // is left unhandled when no jump is offered.
                BindingOperations.GetBindingExpression(SearchBox, System.Windows.Controls.TextBox.TextProperty)?.UpdateSource();
                if (DataContext is MainViewModel viewModel && viewModel.ShowSearchJump)
                {
                    viewModel.Mods.SearchNextCommand.Execute(null);
                    e.Handled = true;
                }
                return;
            }
            if (e.Key != Key.Escape)
            {
                return;
            }
            PushEmptySearch();
            DeferFocusToPage();
            e.Handled = true;
        }

        private void PushEmptySearch()
        {
            // Setting Text alone would wait for the 250 ms delay, so the binding is pushed
            // straight away.
            SearchBox.Text = string.Empty;
            BindingOperations.GetBindingExpression(SearchBox, System.Windows.Controls.TextBox.TextProperty)?.UpdateSource();
        }

        private void DeferFocusToPage()
        {
            // Input priority runs the focus change after the current key or click has finished
            // being processed.
            Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() => Keyboard.Focus(PageHost)));
        }

        // Wpf.Ui's clear button exists only in its template, so it is found once a
        // change of state guarantees the template is applied.
        private void HookSearchClearButton()
        {
            // The button is shared by all four handlers below through this captured local, so it
            // is looked up and wired only once; until it is found, each call tries again.
            ButtonBase clearButton = null;
            void UpdateClearButton()
            {
                try
                {
                    if (clearButton == null)
                    {
                        // Forces the template to be applied, so the button can be found even
                        // before the first render.
                        SearchBox.ApplyTemplate();
                        clearButton = FindDescendant<ButtonBase>(SearchBox);
                        if (clearButton != null)
                        {
                            clearButton.Click += (s, e) =>
                            {
                                PushEmptySearch();
                                DeferFocusToPage();
                            };
                            clearButton.SetResourceReference(
                                System.Windows.Controls.Control.ForegroundProperty, "TextFillColorPrimaryBrush");
                        }
                    }
                    if (clearButton != null)
                    {
                        // The button is collapsed whenever the box is empty.
                        clearButton.Visibility = string.IsNullOrEmpty(SearchBox.Text)
                            ? Visibility.Collapsed : Visibility.Visible;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Warn("Search clear-button visibility failed", ex);
                }
            }
            SearchBox.Loaded += (s, e) => UpdateClearButton();
            SearchBox.GotKeyboardFocus += (s, e) => UpdateClearButton();
            SearchBox.LostKeyboardFocus += (s, e) => UpdateClearButton();
            SearchBox.TextChanged += (s, e) => UpdateClearButton();
        }

        /// <summary>
        /// Depth-first in visual-tree order, returning the first match, which may be root's child
        /// or any deeper descendant. A null root gives null.
        /// </summary>
        private static T FindDescendant<T>(DependencyObject root) where T : DependencyObject
        {
            if (root == null)
            {
                return null;
            }
            int count = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);
                if (child is T hit)
                {
                    return hit;
                }
                var nested = FindDescendant<T>(child);
                if (nested != null)
                {
                    return nested;
                }
            }
            return null;
        }
    }
}
