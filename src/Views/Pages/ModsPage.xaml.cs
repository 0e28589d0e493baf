/*
 * Runs the mods page behind its XAML: sizes the list and selection columns from stored widths and
 * the page width, turns pointer and keyboard input into view model selection and keyboard-cursor
 * calls, and scrolls the list when the view model asks for a group or a mod. It also builds hidden
 * row lists ahead of time while the app is idle, freezes list blocks far off screen while a
 * splitter or a window edge is dragged, and shows a borderless full-size preview window. Most
 * deferred work is queued on the dispatcher at Loaded or ApplicationIdle priority, so it runs
 * after layout. Shared flags let these paths hold each other off: _railJumpInFlight,
 * _modJumpPending, _splitterDragging, _windowResizing and _warmPaused.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Calvomex.ModManager.Services;
using Calvomex.ModManager.ViewModels;
using Rectangle = System.Drawing.Rectangle;

namespace Calvomex.ModManager.Views.Pages
{
  public partial class ModsPage : UserControl
  {
    /// <summary>
    /// The current DataContext as ModsViewModel. The DataContextChanged handler moves the four
    /// event subscriptions from the previous instance to this one, so handlers that use this field
    /// always see the instance they are subscribed to.
    /// </summary>
    private ModsViewModel _viewModel;
    /// <summary>
    /// Window whose PreviewKeyDown feeds OnModsKeyDown. It is set on the first Loaded and cleared
    /// on Unloaded, so a second Loaded without an Unloaded in between does not subscribe twice.
    /// </summary>
    private Window _keyHost;

    /// <summary>
    /// Upper bound for the list column. The SizeChanged handler lowers MaxWidth to a third of the
    /// page width, but not below ListColumnMinCap. At a 900 px page: min(560, max(260, 300)) = 300.
    /// </summary>
    private const double ListColumnMaxWidth = 560;
    private const double ListColumnMinCap = 260;

    /// <summary>
    /// Sizing rules for the selection column. With no stored width, the auto width is 18% of the
    /// content width, held between 250 and 520. The drag ceiling is a third of the content width,
    /// held between 250 and 720, and is then limited further by the room the list and the preview
    /// leave.
    /// </summary>
    private const double SelectedColumnMinWidth = 250;
    private const double SelectedColumnAutoMaxWidth = 520;
    private const double SelectedColumnShare = 0.18;
    private const double SelectedColumnDragMaxWidth = 720;
    private const double SelectedColumnDragShare = 1.0 / 3;
    private const double SelectedColumnMinCap = 250;
    /// <summary>
    /// Column width when the selection splitter drag began, and NaN between drags. DragCompleted
    /// compares against it so that a drag moving less than a pixel is not saved.
    /// </summary>
    private double _selectedWidthAtDragStart = double.NaN;
    /// <summary>
    /// Width of the category rail. ContentWidth subtracts it from the page width before any column
    /// is sized.
    /// </summary>
    private const double RailWidth = 84;
    private const double SplitterWidth = 5;
    private const double PreviewMinWidth = 320;
    private const double ListColumnMinWidth = 240;
    /// <summary>
    /// True while the guided tour shows the selection panel. SelectedRoom then stops reserving
    /// PreviewMinWidth, and the preview column's own MinWidth is kept in _tourPreviewMinWidth so it
    /// can be put back afterwards.
    /// </summary>
    private bool _tourSelectionPreview;
    private double _tourPreviewMinWidth;

    /// <summary>
    /// These two flags follow one press on the contacts toggle. If the popup closes between the
    /// press and the release, that press closed it, and the release is swallowed so the toggle does
    /// not open it again.
    /// </summary>
    private bool _contactsPressSeen;
    private bool _contactsClosedDuringPress;
    /// <summary>
    /// When the play menu popup last closed. OnPlayMenuToggleChecked treats a check within 200 ms
    /// of this moment as the same click.
    /// </summary>
    private DateTime _playMenuClosedAt = DateTime.MinValue;

    /// <summary>
    /// Pointer position when a key last moved the keyboard cursor. Pointer events within half a
    /// pixel of it count as no movement, so the keyboard cursor is kept.
    /// </summary>
    private Point _pointerAnchor;
    /// <summary>
    /// Set from a rail jump until its alignment passes finish. Scroll tracking ignores scrolling
    /// while it is set, so the jump's own scrolling does not highlight another category.
    /// </summary>
    private bool _railJumpInFlight;
    /// <summary>
    /// Set from a row jump request until its Land step has run. ScrollListToTop checks it so it
    /// does not overwrite the jump's scroll position.
    /// </summary>
    private bool _modJumpPending;
    /// <summary>
    /// The row currently flashing and the brush that animates it. StopPulse uses them to cancel an
    /// earlier pulse before a new one starts.
    /// </summary>
    private Border _pulsingRow;
    private SolidColorBrush _pulseBrush;

    /// <summary>
    /// A rail jump is accepted once the group lies within 4 px of the viewport top. Otherwise it is
    /// corrected, and attempts 0, 1 and 2 each scroll, so one jump makes at most three scroll
    /// calls.
    /// </summary>
    private const double AlignTolerance = 4;
    private const int MaxAlignAttempts = 2;

    /// <summary>
    /// A group container counts as at the top when its top lies at most 12 px below the viewport
    /// top, or anywhere above it.
    /// </summary>
    private const double RailSpyTopThreshold = 12;
    /// <summary>
    /// Merges bursts of scroll events so that at most one scroll-tracking update is queued at a
    /// time.
    /// </summary>
    private bool _railSpyQueued;

    /// <summary>
    /// Warm-up budget. A pass stops taking groups once their row counts add up to 20. The wheel
    /// must have been still for 300 ms, and a blocked step is tried again every 100 ms. A group is
    /// never split, so one pass can build more than 20 rows.
    /// </summary>
    private const int WarmPassRows = 20;
    private const int WarmWheelQuietMs = 300;
    private const int WarmRetryMs = 100;
    /// <summary>
    /// Virtual-key codes of the left, right and middle mouse buttons, read with GetAsyncKeyState in
    /// GestureUnderWay.
    /// </summary>
    private const int VK_LBUTTON = 0x01;
    private const int VK_RBUTTON = 0x02;
    private const int VK_MBUTTON = 0x04;
    /// <summary>
    /// Group contents waiting to be warmed, each paired with its total row count.
    /// </summary>
    private readonly Queue<KeyValuePair<FrameworkElement, int>> _warmQueue = new();
    /// <summary>
    /// Elements that OpenHidden made visible for the time being. RestoreWarmedRows undoes them in
    /// reverse order.
    /// </summary>
    private readonly List<FrameworkElement> _warmOpen = new();
    /// <summary>
    /// Row lists already checked in this run, so each one is opened at most once.
    /// </summary>
    private readonly HashSet<FrameworkElement> _warmSeen = new();
    /// <summary>
    /// Time the run spent waiting on mouse gestures. It is only reported in the completion log
    /// line.
    /// </summary>
    private readonly Stopwatch _warmHeld = new();
    /// <summary>
    /// Monotonic clock for the wheel check. _wheelTurnedAt starts at long.MinValue / 2, so the
    /// subtraction in GestureUnderWay cannot overflow and passes until the wheel turns for the
    /// first time.
    /// </summary>
    private readonly Stopwatch _warmUptime = Stopwatch.StartNew();
    private long _wheelTurnedAt = long.MinValue / 2;
    /// <summary>
    /// Raised by every schedule and every stop. A queued step whose run number no longer matches
    /// returns at once, which cancels older runs without tracking their callbacks.
    /// </summary>
    private int _warmRun;
    /// <summary>
    /// Set while a BeginRowWarmUp is queued, so repeated triggers collapse into one run.
    /// </summary>
    private bool _warmScheduled;
    /// <summary>
    /// Set when a step found the list frozen by a drag. ThawList then queues the step again.
    /// </summary>
    private bool _warmPaused;
    private DispatcherTimer _warmRetry;
    private int _warmRetryRun;
    /// <summary>
    /// These counters only feed the PERF log line written when a run ends.
    /// </summary>
    private Stopwatch _warmClock;
    private long _warmBuilding;
    private long _warmLongestPass;
    private int _warmPasses;
    private int _warmGroups;
    private int _warmLists;

    /// <summary>
    /// Borderless full-size preview window and its image. Both are null while no zoom is open.
    /// </summary>
    private Window _zoomWindow;
    private Image _zoomImage;
    /// <summary>
    /// Transparent margin around the zoom image that holds its drop shadow. The space is reserved
    /// on each side unless OpaqueOnWine.Active is set; UpdateStatusFit also uses this value as the
    /// minimum clip height.
    /// </summary>
    private const double ShadowMargin = 26;

    /// <summary>
    /// SetWindowPos flags that keep the window's size, z-order and activation, so the call changes
    /// only its position.
    /// </summary>
    private const uint SWP_NOSIZE = 0x0001;
    private const uint SWP_NOZORDER = 0x0004;
    private const uint SWP_NOACTIVATE = 0x0010;

    /// <summary>
    /// Created on the first audio request and reused afterwards. Its MediaFailed handler logs the
    /// error and shows a notice.
    /// </summary>
    private MediaPlayer _audioPlayer;

    /// <summary>
    /// Off-screen freeze margin: half the viewport height, but at least 450 px. A 1200 px viewport
    /// gives 600, and a 600 px viewport gives 450.
    /// </summary>
    private const double FreezeMarginFloor = 450;
    private const double FreezeMarginShare = 0.5;
    /// <summary>
    /// Blocks frozen by the current gesture. ThawList thaws every one and empties the list.
    /// </summary>
    private readonly List<LayoutFreezePanel> _frozenBlocks = new();

    /// <summary>
    /// A negative result (the high bit set) means the key is down at the moment of the call.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetAsyncKeyState")]
    private static extern short GetAsyncKeyState(int key);

    /// <summary>
    /// Screen rectangle of a window in physical pixels. It is used to place the zoom window by its
    /// real pixel size.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetWindowRect")]
    private static extern bool GetWindowRect(nint window, out NativeRect rect);

    [DllImport("user32.dll", EntryPoint = "SetWindowPos")]
    private static extern bool SetWindowPos(nint window, nint after, int x, int y, int cx, int cy, uint flags);

    /// <summary>
    /// Same layout as the Win32 RECT filled by GetWindowRect.
    /// </summary>
    private struct NativeRect
    {
      public int Left;
      public int Top;
      public int Right;
      public int Bottom;
    }

    /// <summary>
    /// Wires all lifetime handlers. Several Loaded and Unloaded handlers are added separately, and
    /// each subscription made on Loaded is removed on Unloaded, so a page that is unloaded and
    /// loaded again keeps one subscription of each.
    /// </summary>
    public ModsPage()
    {
      InitializeComponent();
      // Applies the stored list width before the first layout pass.
      RestoreListWidth();
      // Both columns are sized again whenever the page becomes visible, because stored widths and
      // the page width are read fresh each time.
      IsVisibleChanged += (_, _) =>
      {
        if (!IsVisible) return;
        RestoreListWidth();
        ApplySelectedWidth();
      };
      // Showing or hiding the selection panel opens or collapses its column through
      // ApplySelectedWidth.
      SelectedPanel.IsVisibleChanged += (_, _) => ApplySelectedWidth();
      Loaded += (_, _) =>
      {
        if (_keyHost != null)
          return;
        _keyHost = Window.GetWindow(this);
        if (_keyHost != null)
          _keyHost.PreviewKeyDown += OnModsKeyDown;
      };
      Unloaded += (_, _) =>
      {
        if (_keyHost == null)
          return;
        _keyHost.PreviewKeyDown -= OnModsKeyDown;
        _keyHost = null;
      };
      // Any real pointer movement over the page drops the keyboard cursor, unless PointerIsStill
      // says the pointer has not moved.
      PreviewMouseMove += OnModsPointerMoved;
      // Moves the PropertyChanged and the three request subscriptions from the old view model to
      // the new one. A DataContext that is not a ModsViewModel leaves _viewModel null and nothing
      // subscribed.
      DataContextChanged += (_, _) =>
      {
        if (_viewModel != null)
        {
          _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
          _viewModel.PlayAudioRequested -= OnPlayAudioRequested;
          _viewModel.ScrollToGroupRequested -= OnScrollToGroupRequested;
          _viewModel.ScrollToModRequested -= OnScrollToModRequested;
        }
        _viewModel = DataContext as ModsViewModel;
        if (_viewModel != null)
        {
          _viewModel.PropertyChanged += OnViewModelPropertyChanged;
          _viewModel.PlayAudioRequested += OnPlayAudioRequested;
          _viewModel.ScrollToGroupRequested += OnScrollToGroupRequested;
          _viewModel.ScrollToModRequested += OnScrollToModRequested;
        }
      };
      // Leaving the page removes the window message hook and thaws anything a drag left frozen,
      // which also clears both drag flags.
      Unloaded += (_, _) =>
      {
        DetachWindowHook();
        ThawList();
      };
      Loaded += (_, _) => AttachWindowHook();
      ((INotifyCollectionChanged)ModList.Items).CollectionChanged += (_, _) => ScheduleRowWarmUp();
      ModList.IsVisibleChanged += (_, _) =>
      {
        if (ModList.IsVisible)
          ScheduleRowWarmUp();
      };
      Unloaded += (_, _) => StopRowWarmUp();
      // Theme and language changes also schedule a warm-up. These are static events, which keep
      // their subscribers alive, so the handlers are removed again on Unloaded.
      Loaded += (_, _) =>
      {
        ThemeService.Applied += ScheduleRowWarmUp;
        LocalizationService.LanguageChanged += ScheduleRowWarmUp;
      };
      Unloaded += (_, _) =>
      {
        ThemeService.Applied -= ScheduleRowWarmUp;
        LocalizationService.LanguageChanged -= ScheduleRowWarmUp;
      };
      // Records when the wheel last turned, for the quiet check in GestureUnderWay.
      PreviewMouseWheel += (_, _) => _wheelTurnedAt = _warmUptime.ElapsedMilliseconds;
      // Resets the list cap to a third of the page width, held between 260 and 560, then fits the
      // selection column to the new width.
      SizeChanged += (_, _) =>
      {
        ListColumn.MaxWidth = Math.Min(ListColumnMaxWidth, Math.Max(ListColumnMinCap, ActualWidth / 3));
        ApplySelectedWidth();
      };
    }

    /// <summary>
    /// Configuration from the application object. Options holds the stored list and selection
    /// column widths, and Save writes them.
    /// </summary>
    private ConfigurationService Configuration => ((App)Application.Current).Configuration;

    /// <summary>
    /// Applies the stored list width only if it is at least 240 px, capped at 560. Smaller or unset
    /// values keep the width set in XAML. A stored 700 becomes 560; a read failure is logged and
    /// ignored.
    /// </summary>
    private void RestoreListWidth()
    {
      try
      {
        double stored = Configuration.Config.Options.ModListWidth;
        if (stored >= ListColumnMinWidth)
          ListColumn.Width = new GridLength(Math.Min(stored, ListColumnMaxWidth), GridUnitType.Pixel);
      }
      catch (Exception ex)
      {
        Logger.Warn("Failed to restore list column width", ex);
      }
    }

    /// <summary>
    /// Page width minus the rail, never below zero.
    /// </summary>
    private double ContentWidth => Math.Max(0, ActualWidth - RailWidth);

    /// <summary>
    /// Width the list column will actually take: its pixel width (240 if it is not in pixels), held
    /// between 240 and the current cap. At a 1500 px page with a stored 600, the cap is min(560,
    /// max(260, 500)) = 500, so the result is 500.
    /// </summary>
    private double EffectiveListWidth()
    {
      double cap = Math.Min(ListColumnMaxWidth, Math.Max(ListColumnMinCap, ActualWidth / 3));
      double width = ListColumn.Width.IsAbsolute ? ListColumn.Width.Value : ListColumnMinWidth;
      return Math.Max(ListColumnMinWidth, Math.Min(width, cap));
    }

    /// <summary>
    /// Room left for the selection column after the list, both splitters and, outside the tour, the
    /// preview's minimum. For a 1584 px page: content 1500 and list 500 give 1500 - 500 - 10 - 320
    /// = 670.
    /// </summary>
    private double SelectedRoom() =>
      Math.Max(0, ContentWidth - EffectiveListWidth() - SplitterWidth * 2 -
        (_tourSelectionPreview ? 0 : PreviewMinWidth));

    /// <summary>
    /// The drag ceiling: a third of the content width held between 250 and 720, then limited to
    /// SelectedRoom. In the 1500 px example this is min(720, 500) = 500, and min(670, 500) keeps
    /// 500.
    /// </summary>
    private double SelectedCeiling()
    {
      double ceiling = Math.Min(SelectedColumnDragMaxWidth,
        Math.Max(SelectedColumnMinCap, ContentWidth * SelectedColumnDragShare));
      return Math.Min(SelectedRoom(), ceiling);
    }

    /// <summary>
    /// Shows or hides the selection panel for the guided tour. It returns early when the state does
    /// not change, so the preview's saved MinWidth is never overwritten with the zero set here.
    /// </summary>
    internal void ShowTourSelectionPreview(bool show)
    {
      if (_tourSelectionPreview == show)
        return;
      _tourSelectionPreview = show;
      if (show)
      {
        // the preview does not exist in the walkthrough, so its floor must not pin the selection
        _tourPreviewMinWidth = TourPreviewColumn.MinWidth;
        TourPreviewColumn.MinWidth = 0;
        // SetCurrentValue keeps the panel's Visibility binding in place, so the else branch can
        // return to the bound value with UpdateTarget.
        SelectedPanel.SetCurrentValue(VisibilityProperty, Visibility.Visible);
      }
      else
      {
        TourPreviewColumn.MinWidth = _tourPreviewMinWidth;
        SelectedPanel.GetBindingExpression(VisibilityProperty)?.UpdateTarget();
      }
      // The example entry is shown only during the tour and only while nothing is selected.
      TourSelectionExample.Visibility = show && _viewModel?.HasSelection != true
        ? Visibility.Visible
        : Visibility.Collapsed;
      ApplySelectedWidth();
    }

    /// <summary>
    /// Sizes the selection column. It uses the stored width if positive, otherwise 18% of the
    /// content width held between 250 and 520, then limits the result to the ceiling. With content
    /// 1500 and nothing stored, the width is 270; a stored 800 is cut to the 500 ceiling. Errors
    /// are logged, not thrown.
    /// </summary>
    private void ApplySelectedWidth()
    {
      try
      {
        if (SelectedPanel == null || !SelectedPanel.IsVisible)
        {
          // zero minimum too, or it would hold part of the layout back when nothing is selected
          SelectedColumn.MinWidth = 0;
          SelectedColumn.MaxWidth = double.PositiveInfinity;
          SelectedColumn.Width = new GridLength(0, GridUnitType.Pixel);
          return;
        }

        double content = ContentWidth;
        double stored = Configuration.Config.Options.SelectedPanelWidth;
        double width = stored > 0 ? stored :
          Math.Min(SelectedColumnAutoMaxWidth, Math.Max(SelectedColumnMinCap, content * SelectedColumnShare));

        // Before the first layout the content width is 0, so no limits are set and the width is
        // used as computed.
        if (content > 0)
        {
          double ceiling = SelectedCeiling();
          width = Math.Min(width, ceiling);
          // The minimum also gives way to the ceiling, so on a narrow page the column can go below
          // 250.
          SelectedColumn.MinWidth = Math.Min(SelectedColumnMinWidth, ceiling);
          SelectedColumn.MaxWidth = ceiling;
        }

        // While the panel is visible the column is at least 1 px wide; only the hidden branch
        // above sets it to zero.
        SelectedColumn.Width = new GridLength(Math.Max(1, width), GridUnitType.Pixel);
      }
      catch (Exception ex)
      {
        Logger.Error("Failed to size the selected mods panel", ex);
      }
    }

    private void OnSelectedSplitterDragStarted(object sender, DragStartedEventArgs e)
    {
      // Keeps the starting width, in pixels if the column is in pixels and otherwise as rendered,
      // so DragCompleted can tell a real move from a click.
      _selectedWidthAtDragStart = SelectedColumn.Width.IsAbsolute ? SelectedColumn.Width.Value : SelectedColumn.ActualWidth;
    }

    /// <summary>
    /// Saves the dragged width unless the drag was cancelled or moved it by less than a pixel. A
    /// width of zero or below is never saved, and a save failure is logged.
    /// </summary>
    private void OnSelectedSplitterDragCompleted(object sender, DragCompletedEventArgs e)
    {
      double baseline = _selectedWidthAtDragStart;
      _selectedWidthAtDragStart = double.NaN;
      try
      {
        // Uses the positive pixel width the splitter wrote, falling back to the rendered width
        // when the column is not in pixel units.
        double width = SelectedColumn.Width.IsAbsolute && SelectedColumn.Width.Value > 0
          ? SelectedColumn.Width.Value
          : SelectedColumn.ActualWidth;
        if (width <= 0)
          return;
        if (e.Canceled || (!double.IsNaN(baseline) && Math.Abs(width - baseline) < 1))
          return;
        Configuration.Config.Options.SelectedPanelWidth = width;
        Configuration.Save();
      }
      catch (Exception ex)
      {
        Logger.Error("Failed to persist selected panel width", ex);
      }
    }

    private void OnPreviewHostSizeChanged(object sender, SizeChangedEventArgs e)
    {
      // Gives the preview a 16:9 height from the host width, capped at 60% of the host height. A
      // 640x500 host gives 360, which the 300 cap cuts to 300. The height is only set again when
      // it differs by a pixel or more.
      double height = PreviewHost.ActualWidth * 9.0 / 16.0;
      double cap = PreviewHost.ActualHeight * 0.6;
      if (cap > 0 && height > cap)
        height = cap;

      if (height > 0 && Math.Abs(PreviewBorder.Height - height) >= 1)
        PreviewBorder.Height = height;
    }

    /// <summary>
    /// Clicking any item in the play menu unchecks its toggle, which closes the menu.
    /// </summary>
    private void OnPlayMenuClick(object sender, RoutedEventArgs e)
    {
      PlayMenuToggle.IsChecked = false;
    }

    /// <summary>
    /// Records whether the popup closed while a press on its toggle was under way.
    /// </summary>
    private void OnContactsPopupClosed(object sender, EventArgs e)
    {
      _contactsClosedDuringPress = _contactsPressSeen;
    }

    private void OnContactsTogglePressed(object sender, MouseButtonEventArgs e)
    {
      _contactsPressSeen = true;
      _contactsClosedDuringPress = false;
    }

    /// <summary>
    /// When the popup was open at the press and closed during it, the release is handled here and
    /// mouse capture given up, so the press that closed the popup does not go on to open it again.
    /// </summary>
    private void OnContactsToggleReleased(object sender, MouseButtonEventArgs e)
    {
      bool popupClosedByThisPress = !_contactsPressSeen || _contactsClosedDuringPress;
      _contactsPressSeen = false;
      _contactsClosedDuringPress = false;
      if (!popupClosedByThisPress)
        return;
      if (ContactsToggle.IsMouseCaptured)
        ContactsToggle.ReleaseMouseCapture();
      e.Handled = true;
    }

    private void OnPlayMenuPopupClosed(object sender, EventArgs e)
    {
      _playMenuClosedAt = DateTime.Now;
    }

    private void OnPlayMenuToggleChecked(object sender, RoutedEventArgs e)
    {
      // Clicking the button while the popup is open first closes the popup (the click is the popup's
      // outside click), then this toggle reopens it. Close it on the next cycle instead.
      if ((DateTime.Now - _playMenuClosedAt).TotalMilliseconds < 200)
      {
        // Unchecked on the next dispatcher cycle, after the current Checked notification has
        // finished.
        Dispatcher.BeginInvoke((Action)(() => { PlayMenuToggle.IsChecked = false; }));
      }
    }

    /// <summary>
    /// True only while a keyboard cursor exists and the pointer sits within half a pixel of where
    /// it was when a key last moved it. Rows scrolling under a still pointer raise enter and move
    /// events, and this test keeps those from clearing the cursor.
    /// </summary>
    private bool PointerIsStill(MouseEventArgs e) =>
      _viewModel != null && _viewModel.HasKeyboardCursor && (e.GetPosition(this) - _pointerAnchor).Length < 0.5;

    private void OnModsPointerMoved(object sender, MouseEventArgs e)
    {
      if (PointerIsStill(e))
        return;
      _viewModel?.ClearKeyboardCursor();
    }

    /// <summary>
    /// Hovering a mod row selects it for the preview pane and drops the keyboard cursor, unless the
    /// pointer has not moved since the last key step.
    /// </summary>
    private void OnModRowMouseEnter(object sender, MouseEventArgs e)
    {
      if (PointerIsStill(e))
        return;
      if (sender is FrameworkElement element && element.DataContext is ModItem mod && _viewModel != null)
      {
        _viewModel.ClearKeyboardCursor();
        _viewModel.HoverSelect(mod);
      }
    }

    private void OnGroupRowMouseEnter(object sender, MouseEventArgs e) => HoverHeader(sender, e, false);

    private void OnBannerRowMouseEnter(object sender, MouseEventArgs e) => HoverHeader(sender, e, true);

    /// <summary>
    /// Hovering a header selects one of the group's preview items: BannerPreview for a category
    /// banner row, HeaderPreview for a group header.
    /// </summary>
    private void HoverHeader(object sender, MouseEventArgs e, bool banner)
    {
      if (PointerIsStill(e))
        return;
      if (sender is FrameworkElement element && element.DataContext is ModGroup group && _viewModel != null)
      {
        _viewModel.ClearKeyboardCursor();
        _viewModel.HoverSelect(banner ? group.BannerPreview : group.HeaderPreview);
      }
    }

    /// <summary>
    /// A click on a row toggles the mod. Clicks inside a toggle button in the row are left alone,
    /// and unavailable mods are skipped. Focus is cleared first, so OnModsKeyDown does not leave
    /// later keys to a focused list or text box.
    /// </summary>
    private void OnModRowClick(object sender, MouseButtonEventArgs e)
    {
      if (IsWithinToggleButton(e.OriginalSource as DependencyObject))
        return;
      Keyboard.ClearFocus();
      if (sender is FrameworkElement element && element.DataContext is ModItem mod && !mod.IsUnavailable && _viewModel != null)
      {
        _viewModel.ToggleModCommand.Execute(mod);
        e.Handled = true;
      }
    }

    /// <summary>
    /// The row context menu opens only while search or author filtering is active. Otherwise it is
    /// blocked, and right click cycles previews in OnModRowMouseDown instead.
    /// </summary>
    private void OnModRowContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
      if (!RowMenuOn)
        e.Handled = true;
    }

    private bool RowMenuOn => _viewModel != null && (_viewModel.IsSearchFiltering || _viewModel.AuthorFilterActive);

    /// <summary>
    /// Closes the context menu that holds the clicked entry. It walks up through logical parents,
    /// falling back to visual parents, until it reaches a ContextMenu or runs out of parents.
    /// </summary>
    private void OnRowMenuEntryClick(object sender, RoutedEventArgs e)
    {
      for (FrameworkElement walk = sender as FrameworkElement; walk != null;)
      {
        if (walk is ContextMenu menu)
        {
          menu.IsOpen = false;
          return;
        }
        walk = (walk.Parent as FrameworkElement) ?? VisualTreeHelper.GetParent(walk) as FrameworkElement;
      }
    }

    private void OnModRowMouseDown(object sender, MouseButtonEventArgs e)
    {
      if (!(sender is FrameworkElement element) || !(element.DataContext is ModItem mod))
        return;

      // Right click cycles previews only while the row menu is off, so the menu and the preview
      // cycle never both answer one click.
      if (e.ChangedButton == MouseButton.Right && mod.HasMultiplePreviews && !RowMenuOn)
      {
        mod.CyclePreview();
        e.Handled = true;
        return;
      }
      // Middle click opens the author link. A failure to start it is logged, and the event is
      // handled either way.
      if (e.ChangedButton == MouseButton.Middle && mod.HasAuthorUrl)
      {
        try
        {
          Process.Start(mod.AuthorUrl);
        }
        catch (Exception ex)
        {
          Logger.Error("Failed to open author page: " + mod.AuthorUrl, ex);
        }
        e.Handled = true;
      }
    }

    /// <summary>
    /// Opens the selected mod's author link. It reads the view model from DataContext directly, and
    /// does nothing without a selection or a link.
    /// </summary>
    private void OnAuthorLinkClick(object sender, RoutedEventArgs e)
    {
      ModItem mod = (DataContext as ModsViewModel)?.SelectedMod;
      if (mod == null || !mod.HasAuthorUrl)
        return;
      try
      {
        Process.Start(mod.AuthorUrl);
      }
      catch (Exception ex)
      {
        Logger.Error("Failed to open author page: " + mod.AuthorUrl, ex);
      }
      e.Handled = true;
    }

    /// <summary>
    /// Clicking a group header toggles every mod in the group, unless the group is unavailable or
    /// the click landed inside a toggle button.
    /// </summary>
    private void OnGroupHeaderClick(object sender, MouseButtonEventArgs e)
    {
      if (IsWithinToggleButton(e.OriginalSource as DependencyObject))
        return;
      if (sender is FrameworkElement element && element.DataContext is ModGroup group && !group.IsUnavailable)
      {
        group.ToggleAll();
        e.Handled = true;
      }
    }

    /// <summary>
    /// Clicking a category banner flips whether the category is expanded.
    /// </summary>
    private void OnCategoryBannerClick(object sender, MouseButtonEventArgs e)
    {
      if (IsWithinToggleButton(e.OriginalSource as DependencyObject))
        return;
      if (sender is FrameworkElement element && element.DataContext is ModGroup banner)
      {
        banner.CategoryExpanded = !banner.CategoryExpanded;
        e.Handled = true;
      }
    }

    /// <summary>
    /// Jumps to a mod in two dispatcher hops at Loaded priority. The first scrolls the stack panel
    /// to the group's index so its container is created; the second finds the row's Border, brings
    /// it into view and pulses it if asked. _modJumpPending holds from the request until Land ends
    /// or the first hop fails.
    /// </summary>
    private void OnScrollToModRequested(ModGroup group, ModItem mod, bool pulse)
    {
      if (mod == null)
        return;

      _modJumpPending = true;

      void RealiseAndLocate()
      {
        try
        {
          if (group != null && _viewModel != null)
          {
            // A group missing from VisibleGroups is not scrolled to, and the row is only looked
            // for among rows that already exist.
            int idx = _viewModel.VisibleGroups.IndexOf(group);
            if (idx >= 0)
              FindVisualChild<BringIntoViewStackPanel>(ModList)?.ScrollToIndex(idx);
          }

          void Land()
          {
            try
            {
              var row = FindRowFor(ModList, mod);
              if (row != null)
              {
                row.BringIntoView();
                if (pulse)
                  PulseRow(row);
              }
            }
            catch (Exception ex)
            {
              Logger.Error("Catalog jump scroll failed", ex);
            }
            finally
            {
              _modJumpPending = false;
            }
          }

          Dispatcher.BeginInvoke((Action)Land, DispatcherPriority.Loaded);
        }
        catch (Exception ex)
        {
          _modJumpPending = false;
          Logger.Error("Catalog jump failed", ex);
        }
      }

      // wait for the list to lay out before scrolling, or the measured positions are off
      Dispatcher.BeginInvoke((Action)RealiseAndLocate, DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Depth-first search for a Border named Row whose DataContext is the same object as the one
    /// given, compared by reference. Returns the first match, or null.
    /// </summary>
    private static Border FindRowFor(DependencyObject root, object dataContext)
    {
      int count = VisualTreeHelper.GetChildrenCount(root);
      for (int i = 0; i < count; i++)
      {
        DependencyObject child = VisualTreeHelper.GetChild(root, i);
        if (child is Border border && border.Name == "Row" && border.DataContext == dataContext)
          return border;
        Border found = FindRowFor(child, dataContext);
        if (found != null)
          return found;
      }
      return null;
    }

    /// <summary>
    /// Stops the running animation. The background is cleared only if the row still uses the pulse
    /// brush, so a background set in the meantime is kept.
    /// </summary>
    private void StopPulse()
    {
      if (_pulsingRow == null)
        return;
      _pulseBrush.BeginAnimation(SolidColorBrush.ColorProperty, null);
      if (_pulsingRow.Background == _pulseBrush)
        _pulsingRow.ClearValue(Border.BackgroundProperty);
      _pulsingRow = null;
      _pulseBrush = null;
    }

    /// <summary>
    /// Flashes the row in the theme accent colour, from transparent to alpha 150 and back, twice at
    /// 220 ms each way, about 880 ms in all. Nothing happens when no SystemAccentColor resource is
    /// found.
    /// </summary>
    private void PulseRow(Border row)
    {
      StopPulse();

      if (!(TryFindResource("SystemAccentColor") is Color accent))
        return;

      Color clear = Color.FromArgb(0, accent.R, accent.G, accent.B);
      Color strong = Color.FromArgb(150, accent.R, accent.G, accent.B);

      var brush = new SolidColorBrush(clear);
      row.Background = brush;
      _pulsingRow = row;
      _pulseBrush = brush;

      var animation = new ColorAnimation
      {
        From = clear,
        To = strong,
        Duration = new Duration(TimeSpan.FromMilliseconds(220)),
        AutoReverse = true,
        RepeatBehavior = new RepeatBehavior(2),
        FillBehavior = FillBehavior.Stop
      };
      // The completion handler only clears state that still belongs to this pulse, because a newer
      // PulseRow may have taken the fields.
      animation.Completed += (_, _) =>
      {
        if (row.Background == brush)
          row.ClearValue(Border.BackgroundProperty);
        if (_pulseBrush == brush)
        {
          _pulsingRow = null;
          _pulseBrush = null;
        }
      };
      brush.BeginAnimation(SolidColorBrush.ColorProperty, animation);
    }

    /// <summary>
    /// Scrolls to the group's index after layout, then aligns it to the viewport top in a second
    /// Loaded pass. _railJumpInFlight is set here and cleared on every exit of AlignIndexToTop, or
    /// here if queuing fails.
    /// </summary>
    private void OnScrollToGroupRequested(ModGroup group)
    {
      try
      {
        if (_viewModel == null || group == null)
          return;

        int index = _viewModel.VisibleGroups.IndexOf(group);
        if (index < 0)
          return;

        _railJumpInFlight = true;
        Dispatcher.BeginInvoke((Action)(() =>
        {
          var stack = FindVisualChild<BringIntoViewStackPanel>(ModList);
          stack?.ScrollToIndex(index);

          Dispatcher.BeginInvoke((Action)(() => AlignIndexToTop(index, 0)), DispatcherPriority.Loaded);
        }), DispatcherPriority.Loaded);
      }
      catch (Exception ex)
      {
        _railJumpInFlight = false;
        Logger.Error("Scroll to category failed", ex);
      }
    }

    /// <summary>
    /// Scrolls by the container's distance from the viewport top, then measures again after layout.
    /// If it is still more than 4 px off and the list is not at its end, it corrects again. For
    /// example, a group 37 px below the top scrolls by 37; if rows then resize and it lands 12 px
    /// off, attempt 1 scrolls by 12.
    /// </summary>
    private void AlignIndexToTop(int index, int attempt)
    {
      try
      {
        var scrollViewer = FindVisualChild<ScrollViewer>(ModList);
        if (scrollViewer == null)
        {
          _railJumpInFlight = false;
          return;
        }

        double? offset = OffsetFromViewportTop(scrollViewer, index);
        if (offset == null)
        {
          _railJumpInFlight = false;
          return;
        }

        scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset + offset.Value);

        if (attempt >= MaxAlignAttempts)
        {
          _railJumpInFlight = false;
          return;
        }

        Dispatcher.BeginInvoke((Action)(() =>
        {
          double? drift = OffsetFromViewportTop(scrollViewer, index);
          if (drift == null || Math.Abs(drift.Value) <= AlignTolerance)
          {
            _railJumpInFlight = false;
            return;
          }

          // At the end of the list the group cannot reach the top, so the remaining drift is
          // accepted.
          if (scrollViewer.VerticalOffset >= scrollViewer.ScrollableHeight - 1)
          {
            _railJumpInFlight = false;
            return;
          }

          Logger.Info($"Category jump landed {Math.Round(drift.Value)} px off the viewport top (attempt {attempt + 1}) - correcting");
          AlignIndexToTop(index, attempt + 1);
        }), DispatcherPriority.Loaded);
      }
      catch (Exception ex)
      {
        _railJumpInFlight = false;
        Logger.Error("Align category to top failed", ex);
      }
    }

    /// <summary>
    /// Deferred to Loaded priority, so it scrolls the list after the new category's layout, not the
    /// old one.
    /// </summary>
    private void ScrollListToTop()
    {
      Dispatcher.BeginInvoke((Action)(() =>
      {
        try
        {
          if (_modJumpPending) return; // a row jump owns the scroll - overwriting it would lose the target
          FindVisualChild<ScrollViewer>(ModList)?.ScrollToTop();
        }
        catch (Exception ex)
        {
          Logger.Error("Could not scroll the mod list back to the top", ex);
        }
      }), DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Y of the container's top-left corner in scroll viewer coordinates: negative above the
    /// viewport top, positive below. Null when the container does not exist or cannot be
    /// transformed to the viewer.
    /// </summary>
    private double? OffsetFromViewportTop(ScrollViewer scrollViewer, int index)
    {
      if (!(ModList.ItemContainerGenerator.ContainerFromIndex(index) is FrameworkElement container))
        return null;

      try
      {
        return container.TransformToAncestor(scrollViewer).Transform(new Point(0, 0)).Y;
      }
      catch (InvalidOperationException)
      {
        return null;
      }
    }

    /// <summary>
    /// Runs on the window's PreviewKeyDown. It ignores keys already handled, an open guided tour, a
    /// hidden page and any Alt or Ctrl chord.
    /// </summary>
    private void OnModsKeyDown(object sender, KeyEventArgs e)
    {
      if (e.Handled)
        return;
      if ((sender is MainWindow host && host.IsGuidedTourOpen) ||
        _viewModel == null || !IsVisible || (Keyboard.Modifiers &
          (ModifierKeys.Alt | ModifierKeys.Control)) != 0)
        return;

      IInputElement focused = Keyboard.FocusedElement;
      // Escape clears the author filter, unless a text box has focus.
      if (e.Key == Key.Escape)
      {
        if (_viewModel.AuthorFilterActive && !(focused is TextBoxBase))
        {
          _viewModel.ShowAllModsCommand.Execute(null);
          e.Handled = true;
        }
        return;
      }
      // Keys stay with a focused list control or an item inside one, and Home and End stay with a
      // focused text box. Arrow and page keys in a text box still move the cursor.
      if (focused is Selector || (focused is DependencyObject owner &&
        ItemsControl.ItemsControlFromItemContainer(owner) is Selector) ||
        (focused is TextBoxBase && (e.Key == Key.Home || e.Key == Key.End)))
        return;

      ModItem moved;
      switch (e.Key)
      {
        case Key.Up:
          moved = StepCursor(-1);
          break;
        case Key.Down:
          moved = StepCursor(1);
          break;
        case Key.PageUp:
          moved = StepCursor(-RowsPerScreen());
          break;
        case Key.PageDown:
          moved = StepCursor(RowsPerScreen());
          break;
        case Key.Home:
          moved = _viewModel.EndKeyboardCursor(false);
          break;
        case Key.End:
          moved = _viewModel.EndKeyboardCursor(true);
          break;
        case Key.Space:
          if (focused is TextBoxBase)
            return;
          PickUpCursorFromPointer();
          if (!_viewModel.HasKeyboardCursor)
            return;
          _viewModel.ToggleKeyboardCursorRow();
          e.Handled = true;
          return;
        default:
          return;
      }
      // When the cursor moved, the pointer position is stored, so pointer events at the same spot
      // do not clear the cursor afterwards.
      if (moved == null)
        return;
      _pointerAnchor = Mouse.GetPosition(this);
      e.Handled = true;
    }

    /// <summary>
    /// When there is no cursor yet, the row under the pointer becomes the start. The first row on
    /// screen is also passed to the view model's step.
    /// </summary>
    private ModItem StepCursor(int step)
    {
      PickUpCursorFromPointer();
      return _viewModel.StepKeyboardCursor(step, FirstRowOnScreen());
    }

    private void PickUpCursorFromPointer()
    {
      if (_viewModel.HasKeyboardCursor)
        return;
      ModItem underPointer = RowUnderPointer();
      if (underPointer != null)
        _viewModel.SetKeyboardCursor(underPointer);
    }

    /// <summary>
    /// Returns the mod under the pointer, or null when the pointer is outside the list's scroll
    /// viewer.
    /// </summary>
    private ModItem RowUnderPointer()
    {
      var scrollViewer = FindVisualChild<ScrollViewer>(ModList);
      if (scrollViewer == null || !scrollViewer.IsMouseOver)
        return null;
      return RowAt(scrollViewer, Mouse.GetPosition(scrollViewer));
    }

    /// <summary>
    /// Probes at x = 12 every 12 px from y = 4, stopping at the viewport height or at 400 px, and
    /// returns the first mod hit. Points over headers or gaps hit no mod and are skipped.
    /// </summary>
    private ModItem FirstRowOnScreen()
    {
      var scrollViewer = FindVisualChild<ScrollViewer>(ModList);
      if (scrollViewer == null)
        return null;
      for (double y = 4; y < scrollViewer.ViewportHeight && y < 400; y += 12)
      {
        ModItem mod = RowAt(scrollViewer, new Point(12, y));
        if (mod != null)
          return mod;
      }
      return null;
    }

    /// <summary>
    /// Hit tests the point, then walks up visual parents (logical parents for content elements) to
    /// the first element whose DataContext is a ModItem. Returns null if none is found.
    /// </summary>
    private static ModItem RowAt(ScrollViewer scrollViewer, Point at)
    {
      for (DependencyObject node = scrollViewer.InputHitTest(at) as DependencyObject; node != null;)
      {
        if (node is FrameworkElement element && element.DataContext is ModItem mod)
          return mod;
        if (node is FrameworkContentElement content && content.DataContext is ModItem contentMod)
          return contentMod;
        node = node is Visual || node is System.Windows.Media.Media3D.Visual3D ?
          VisualTreeHelper.GetParent(node) : LogicalTreeHelper.GetParent(node);
      }
      return null;
    }

    /// <summary>
    /// Viewport height divided by 30 px per row, at least 1, or 10 when there is no viewer or no
    /// height. A 615 px viewport gives 20.
    /// </summary>
    private int RowsPerScreen()
    {
      var scrollViewer = FindVisualChild<ScrollViewer>(ModList);
      if (scrollViewer == null || scrollViewer.ViewportHeight <= 0)
        return 10;
      return Math.Max(1, (int)(scrollViewer.ViewportHeight / 30));
    }

    private void OnModListScrollChanged(object sender, ScrollChangedEventArgs e)
    {
      // Any change in extent can leave the offset past the new end, so it is pulled back first.
      if (e.ExtentHeightChange != 0)
        ClampOffsetIntoContent(FindVisualChild<ScrollViewer>(ModList));

      if (_viewModel == null || !_viewModel.ShowAllCategories || _railJumpInFlight || _viewModel.IsSearchFiltering)
        return;
      // ignore the echo of our own re-clamp after a drag or resize - it is not a browse by the user
      if (_splitterDragging || _windowResizing)
        return;
      if (e.VerticalChange == 0 && e.ExtentHeightChange == 0)
        return;

      // Only one scroll-tracking update waits at a time; later scroll events are covered by the
      // queued one, which reads positions when it runs.
      if (_railSpyQueued)
        return;

      _railSpyQueued = true;
      Dispatcher.BeginInvoke((Action)(() =>
      {
        _railSpyQueued = false;
        UpdateRailSpy();
      }), DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Moves the offset back to the last valid position when it is more than a pixel past
    /// ScrollableHeight. Skipped while a splitter or edge drag has the list frozen.
    /// </summary>
    private void ClampOffsetIntoContent(ScrollViewer scrollViewer)
    {
      try
      {
        if (scrollViewer == null || _splitterDragging || _windowResizing)
          return;
        double overshoot = scrollViewer.VerticalOffset - scrollViewer.ScrollableHeight;
        if (overshoot <= 1)
          return;
        Logger.Info($"Mod list scrolled past its content by {Math.Round(overshoot)} px " +
          $"after it changed height ({Math.Round(scrollViewer.ExtentHeight)} px) - the position was brought back");
        scrollViewer.ScrollToVerticalOffset(scrollViewer.ScrollableHeight);
      }
      catch (Exception ex)
      {
        Logger.Error("Could not bring the mod list scroll back into range", ex);
      }
    }

    /// <summary>
    /// Highlights the category shown at the top of the list. At the bottom, the last group with a
    /// banner wins, so the final category is highlighted even when it cannot scroll to the top.
    /// Otherwise the lowest container at or above the 12 px line is found, and the nearest banner
    /// at or before it names the category, or null if there is none.
    /// </summary>
    private void UpdateRailSpy()
    {
      try
      {
        if (_viewModel == null || !_viewModel.ShowAllCategories || _railJumpInFlight || _viewModel.IsSearchFiltering)
          return;

        var mod = FindVisualChild<ScrollViewer>(ModList);
        if (mod == null)
          return;

        var groups = _viewModel.VisibleGroups;

        if (mod.ScrollableHeight > 0 && mod.VerticalOffset >= mod.ScrollableHeight - 2)
        {
          for (int i = groups.Count - 1; i >= 0; i--)
            if (groups[i].ShowCategoryBanner)
            {
              _viewModel.HighlightScrolledCategory(groups[i].OwnerCategory);
              return;
            }
        }

        int topIndex = -1;
        double topMost = double.NegativeInfinity;
        // Only existing containers are measured. Others give null from the generator and are
        // skipped.
        for (int i = 0; i < groups.Count; i++)
        {
          var container = ModList.ItemContainerGenerator.ContainerFromIndex(i);
          if (!(container is FrameworkElement element))
            continue;
          double y;
          try
          {
            y = element.TransformToAncestor(mod).Transform(new Point(0, 0)).Y;
          }
          catch (InvalidOperationException)
          {
            continue;
          }
          if (y <= RailSpyTopThreshold && y > topMost)
          {
            topMost = y;
            topIndex = i;
          }
        }

        if (topIndex < 0)
          return;

        ModGroup banner = null;
        for (int i = topIndex; i >= 0; i--)
          if (groups[i].ShowCategoryBanner)
          {
            banner = groups[i];
            break;
          }
        _viewModel.HighlightScrolledCategory(banner?.OwnerCategory);
      }
      catch (Exception ex)
      {
        Logger.Warn("Rail scroll-spy failed", ex);
      }
    }

    /// <summary>
    /// Depth-first search that returns the first visual descendant of type T, or null for a null
    /// parent or no match.
    /// </summary>
    private static T FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
    {
      if (parent == null)
        return null;
      int count = VisualTreeHelper.GetChildrenCount(parent);
      for (int i = 0; i < count; i++)
      {
        DependencyObject child = VisualTreeHelper.GetChild(parent, i);
        if (child is T t)
          return t;
        T found = FindVisualChild<T>(child);
        if (found != null)
          return found;
      }
      return null;
    }

    /// <summary>
    /// Walks visual parents looking for a ToggleButton. Reaching an element that is not a Visual or
    /// Visual3D, such as a text run, ends the walk with false.
    /// </summary>
    private static bool IsWithinToggleButton(DependencyObject source)
    {
      while (source != null)
      {
        if (source is ToggleButton)
          return true;
        if (source is Visual || source is System.Windows.Media.Media3D.Visual3D)
          source = VisualTreeHelper.GetParent(source);
        else
          return false;
      }
      return false;
    }

    private void OnProgressHostSizeChanged(object sender, SizeChangedEventArgs e)
    {
      UpdateProgressTextClip();
      UpdateStatusFit();
    }

    // The operation label is fitted to the strip left of the status cluster: its width is set
    // to that strip and it is clipped to it.
    private void UpdateStatusFit()
    {
      if (ProgressHost == null || StatusOp == null || StatusOpW == null)
        return;

      const double minStrip = 60;
      const double clusterWidth = 374;
      const double clusterMargin = 32;
      // A 900 px host gives 900 - 374 - 32 = 494. A host of 466 px or less gives the 60 px floor.
      double strip = ProgressHost.ActualWidth
        - clusterWidth
        - clusterMargin;

      if (double.IsNaN(strip) || strip < minStrip)
        strip = minStrip;

      var fit = new RectangleGeometry(new Rect(0, 0, strip,
        Math.Max(ShadowMargin, ProgressHost.ActualHeight)));
      fit.Freeze();

      StatusOp.Width = strip;
      StatusOpW.Width = strip;
      StatusOp.Clip = fit;
      StatusOpW.Clip = fit;
    }

    private void UpdateProgressTextClip()
    {
      if (_viewModel == null)
        return;
      try
      {
        // Clips the filled copy of the progress text to the progress fraction, so its width
        // follows ProgressValue. At 40% of an 800 px host the clip is 320 px wide.
        double width = ProgressHost.ActualWidth * _viewModel.ProgressValue / 100.0;
        ProgressTextFill.Clip = new RectangleGeometry(new Rect(0, 0,
          Math.Max(0, width), Math.Max(0, ProgressHost.ActualHeight)));
      }
      catch (Exception ex)
      {
        Logger.Warn("Progress text clip failed", ex);
      }
    }

    /// <summary>
    /// Merges triggers: while a start is queued, further calls do nothing. The run number taken
    /// here lets StopRowWarmUp cancel it.
    /// </summary>
    private void ScheduleRowWarmUp()
    {
      if (_warmScheduled)
        return;
      _warmScheduled = true;
      int run = ++_warmRun;
      Dispatcher.BeginInvoke((Action)(() => BeginRowWarmUp(run)), DispatcherPriority.ApplicationIdle);
    }

    /// <summary>
    /// Cancels the current run by raising the run number, drops the queue and the retry, and puts
    /// back anything left open.
    /// </summary>
    private void StopRowWarmUp()
    {
      _warmRun++;
      _warmScheduled = false;
      _warmPaused = false;
      _warmRetry?.Stop();
      _warmQueue.Clear();
      RestoreWarmedRows();
    }

    /// <summary>
    /// Starts a run from scratch. It puts back any open elements, forgets checked lists, and queues
    /// the content of each existing group container with the largest row count first.
    /// </summary>
    private void BeginRowWarmUp(int run)
    {
      if (run != _warmRun)
        return;
      _warmScheduled = false;
      _warmPaused = false;
      _warmRetry?.Stop();
      _warmHeld.Reset();
      RestoreWarmedRows();
      _warmQueue.Clear();
      _warmSeen.Clear();
      if (!ModList.IsVisible)
        return;

      var fewestFirst = new List<KeyValuePair<FrameworkElement, int>>();
      for (int i = 0; i < ModList.Items.Count; i++)
      {
        // Only groups whose containers exist and already have a generated child are warmed.
        if (!(ModList.ItemContainerGenerator.ContainerFromIndex(i) is ContentPresenter presenter)
          || VisualTreeHelper.GetChildrenCount(presenter) <= 0)
          continue;
        if (!(VisualTreeHelper.GetChild(presenter, 0) is FrameworkElement content))
          continue;
        fewestFirst.Add(new KeyValuePair<FrameworkElement, int>(content, RowCount(ModList.Items[i] as ModGroup)));
      }
      foreach (KeyValuePair<FrameworkElement, int> candidate in fewestFirst.OrderByDescending(candidate => candidate.Value))
        _warmQueue.Enqueue(candidate);

      _warmGroups = 0;
      _warmLists = 0;
      _warmBuilding = 0;
      _warmLongestPass = 0;
      _warmPasses = 0;
      _warmClock = Stopwatch.StartNew();
      QueueRowWarmStep(run);
    }

    /// <summary>
    /// Counts a group's mods and all their nested children using an explicit stack. A group with
    /// two mods, one of which has three children, gives 5; null gives 0.
    /// </summary>
    private static int RowCount(ModGroup group)
    {
      if (group == null)
        return 0;
      int rows = 0;
      var pending = new Stack<ModItem>(group.Mods);
      while (pending.Count > 0)
      {
        ModItem current = pending.Pop();
        rows++;
        foreach (ModItem child in current.Children)
          pending.Push(child);
      }
      return rows;
    }

    private void QueueRowWarmStep(int run)
    {
      Dispatcher.BeginInvoke((Action)(() => RowWarmStep(run)), DispatcherPriority.ApplicationIdle);
    }

    // Builds up to a pass's worth of rows at a time, only while no mouse button is held, the wheel
    // is quiet and no drag is open; otherwise it waits until the gesture stops.
    private void RowWarmStep(int run)
    {
      if (run != _warmRun)
        return;
      try
      {
        if (!ModList.IsVisible)
        {
          StopRowWarmUp();
          return;
        }
        // A freeze pauses the run without a retry; ThawList resumes it.
        if (_splitterDragging || _windowResizing)
        {
          _warmPaused = true;
          return;
        }
        // A held mouse button or a recent wheel turn sends the step to the 100 ms retry timer, and
        // the wait is added to _warmHeld.
        if (GestureUnderWay())
        {
          _warmHeld.Start();
          RetryRowWarmStep(run);
          return;
        }
        _warmHeld.Stop();

        var pass = Stopwatch.StartNew();
        var measured = new List<FrameworkElement>();
        int built = 0;
        while (_warmQueue.Count > 0 && built < WarmPassRows)
        {
          KeyValuePair<FrameworkElement, int> next = _warmQueue.Dequeue();
          FrameworkElement content = next.Key;
          int opened = 0;
          // A collapsed group content with a bound Visibility is opened itself. Its bound value
          // returns in RestoreWarmedRows.
          if (content.Visibility == Visibility.Collapsed &&
            BindingOperations.GetBindingExpression(content, UIElement.VisibilityProperty) != null)
          {
            OpenHidden(content);
            opened++;
          }
          opened += OpenHiddenRowLists(content);
          // Only groups that opened something count toward the 20-row budget, so groups already
          // open cost nothing.
          if (opened > 0)
          {
            measured.Add(content);
            built += next.Value;
            _warmGroups++;
          }
        }

        // a pass can replace or expand a row being warmed mid-build - go back over the rows until a
        // pass opens nothing, then lay out once and put the real values back
        if (measured.Count > 0)
        {
          int reopened;
          do
          {
            ModList.UpdateLayout();
            reopened = 0;
            foreach (FrameworkElement content in measured)
              reopened += OpenHiddenRowLists(content);
          } while (reopened > 0);
          RestoreWarmedRows();
          long elapsed = pass.ElapsedMilliseconds;
          _warmPasses++;
          _warmBuilding += elapsed;
          if (elapsed > _warmLongestPass)
            _warmLongestPass = elapsed;
        }

        // Remaining groups go to another ApplicationIdle step, so input queued between passes is
        // handled first.
        if (_warmQueue.Count > 0)
        {
          QueueRowWarmStep(run);
        }
        else if (_warmGroups > 0)
        {
          Logger.Stage("PERF", $"mod list rows built ahead: {_warmGroups} group(s), {_warmLists} row list(s) " +
            $"in {_warmClock.ElapsedMilliseconds} ms " +
            $"({_warmBuilding} ms building in {_warmPasses} pass(es), longest {_warmLongestPass} ms)" +
            (_warmHeld.ElapsedMilliseconds > 0 ? $", held off {_warmHeld.ElapsedMilliseconds} ms by a gesture" : string.Empty));
        }
      }
      catch (Exception ex)
      {
        Logger.Warn("Building the mod list rows ahead failed", ex);
        StopRowWarmUp();
      }
    }

    /// <summary>
    /// True while any mouse button is down, or within 300 ms of the last wheel turn on the page.
    /// </summary>
    private bool GestureUnderWay()
    {
      return GetAsyncKeyState(VK_LBUTTON) < 0 || GetAsyncKeyState(VK_RBUTTON) < 0 ||
        GetAsyncKeyState(VK_MBUTTON) < 0 || _warmUptime.ElapsedMilliseconds - _wheelTurnedAt < WarmWheelQuietMs;
    }

    /// <summary>
    /// One timer is reused. Storing the run and restarting the timer means only the latest retry
    /// fires, and a stale run number makes RowWarmStep return.
    /// </summary>
    private void RetryRowWarmStep(int run)
    {
      _warmRetryRun = run;
      if (_warmRetry == null)
      {
        _warmRetry = new DispatcherTimer(DispatcherPriority.ApplicationIdle, Dispatcher)
        {
          Interval = TimeSpan.FromMilliseconds(WarmRetryMs)
        };
        _warmRetry.Tick += (_, _) =>
        {
          _warmRetry.Stop();
          RowWarmStep(_warmRetryRun);
        };
      }
      _warmRetry.Stop();
      _warmRetry.Start();
    }

    // Opens the collapsed row lists under root that are bound to a group's or a row's expansion,
    // so their rows get built; a collapsed list is not searched further.
    private int OpenHiddenRowLists(DependencyObject root)
    {
      int opened = 0;
      var pending = new Stack<DependencyObject>();
      pending.Push(root);
      while (pending.Count > 0)
      {
        DependencyObject current = pending.Pop();
        if (current is ItemsControl list && list.Visibility == Visibility.Collapsed &&
          _warmSeen.Add(list))
        {
          string bound = BindingOperations.GetBindingExpression(list, UIElement.VisibilityProperty)
            ?.ParentBinding?.Path?.Path;
          // Only lists bound to these two paths are opened. Other collapsed lists are marked as
          // checked and left closed, and nothing below a collapsed list is searched.
          if (bound == "GroupContentVisible" || bound == "ChildrenVisible")
          {
            OpenHidden(list);
            opened++;
            _warmLists++;
          }
          continue;
        }
        for (int i = VisualTreeHelper.GetChildrenCount(current) - 1; i >= 0; i--)
          pending.Push(VisualTreeHelper.GetChild(current, i));
      }
      return opened;
    }

    /// <summary>
    /// Makes the element visible to layout but with zero height, clipped and fully transparent, so
    /// its children are built without showing. SetCurrentValue keeps the Visibility binding for the
    /// restore.
    /// </summary>
    private void OpenHidden(FrameworkElement element)
    {
      element.Height = 0;
      element.ClipToBounds = true;
      element.Opacity = 0;
      element.SetCurrentValue(VisibilityProperty, Visibility.Visible);
      _warmOpen.Add(element);
    }

    /// <summary>
    /// Clears the local values and re-reads the binding so Visibility returns to its bound value.
    /// The loop runs from the newest entry back, undoing them in the reverse of the order they were
    /// opened.
    /// </summary>
    private void RestoreWarmedRows()
    {
      for (int i = _warmOpen.Count - 1; i >= 0; i--)
      {
        FrameworkElement element = _warmOpen[i];
        element.ClearValue(HeightProperty);
        element.ClearValue(ClipToBoundsProperty);
        element.ClearValue(OpacityProperty);
        BindingOperations.GetBindingExpression(element, UIElement.VisibilityProperty)?.UpdateTarget();
      }
      _warmOpen.Clear();
    }

    /// <summary>
    /// Sends view model changes to page work: progress clip, keyboard cursor look, stopping audio
    /// and resetting the description on a new selection, rail and list scrolling on a new category,
    /// and movie playback.
    /// </summary>
    private void OnViewModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
      if (e.PropertyName == "ProgressValue")
      {
        UpdateProgressTextClip();
        return;
      }

      if (e.PropertyName == "HasKeyboardCursor")
      {
        KeyboardCursor.SetActive(this, _viewModel.HasKeyboardCursor);
        return;
      }

      if (e.PropertyName == "SelectedMod")
      {
        StopAudioPreview();
        DescriptionScroll?.ScrollToTop();
        return;
      }

      if (e.PropertyName == "SelectedCategory")
      {
        try
        {
          // The rail scroll waits for layout. When a single category is shown, the mod list also
          // goes back to its top.
          var category = _viewModel?.SelectedCategory;
          if (category != null)
            Dispatcher.BeginInvoke((Action)(() => { RailList.ScrollIntoView(category); }), DispatcherPriority.Loaded);
          if (_viewModel != null && !_viewModel.ShowAllCategories)
            ScrollListToTop();
        }
        catch (Exception ex)
        {
          Logger.Error("Rail scroll-into-view failed", ex);
        }
        return;
      }

      // An empty MovieSource stops and unloads the player; any other value must be an absolute URI
      // and starts playback. Failures are logged.
      if (e.PropertyName != "MovieSource")
        return;
      try
      {
        if (string.IsNullOrEmpty(_viewModel.MovieSource))
        {
          PreviewMovie.Stop();
          PreviewMovie.Source = null;
        }
        else
        {
          PreviewMovie.Source = new Uri(_viewModel.MovieSource, UriKind.Absolute);
          PreviewMovie.Play();
        }
      }
      catch (Exception ex)
      {
        Logger.Error("Movie playback failed", ex);
      }
    }

    /// <summary>
    /// Clearing the view model's MovieSource when the movie ends makes the MovieSource branch above
    /// stop the player.
    /// </summary>
    private void OnMovieEnded(object sender, RoutedEventArgs e)
    {
      _viewModel.MovieSource = null;
    }

    /// <summary>
    /// Clicking a preview dot shows the preview at that dot's position in the list.
    /// </summary>
    private void OnPreviewDotClick(object sender, MouseButtonEventArgs e)
    {
      ModItem mod = _viewModel?.SelectedMod;
      if (mod == null || !(sender is FrameworkElement element) || !(element.DataContext is PreviewDot dot))
        return;

      int index = mod.PreviewDots.IndexOf(dot);
      if (index >= 0)
        mod.PreviewIndex = index;

      e.Handled = true;
    }

    /// <summary>
    /// Left click opens the zoom unless it was on a button and stays unhandled; right click cycles
    /// previews; middle click opens the author link.
    /// </summary>
    private void OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
      ModItem mod = _viewModel?.SelectedMod;
      if (mod == null)
        return;

      if (e.ChangedButton == MouseButton.Left)
      {
        if (!IsInsideButton(e.OriginalSource as DependencyObject))
          OpenPreviewZoom();
        return;
      }

      if (e.ChangedButton == MouseButton.Right && mod.HasMultiplePreviews)
      {
        mod.CyclePreview();
        e.Handled = true;
        return;
      }

      if (e.ChangedButton == MouseButton.Middle && mod.HasAuthorUrl)
      {
        try
        {
          Process.Start(mod.AuthorUrl);
        }
        catch (Exception ex)
        {
          Logger.Error("Failed to open author page: " + mod.AuthorUrl, ex);
        }
        e.Handled = true;
      }
    }

    /// <summary>
    /// Keeps the tooltip only when the text is trimmed. Measured without limits, a desired width
    /// within half a pixel of the actual width means it fits, so the tooltip is cancelled. Entries
    /// with structure always show it.
    /// </summary>
    private void OnTrimmedTextToolTipOpening(object sender, ToolTipEventArgs e)
    {
      if (!(sender is TextBlock block))
        return;
      if (block.DataContext is SelectedEntry entry && entry.HasStructure)
        return;

      block.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
      if (block.DesiredSize.Width <= block.ActualWidth + 0.5)
        e.Handled = true;
    }

    /// <summary>
    /// Walks visual parents and returns true on the first ButtonBase.
    /// </summary>
    private static bool IsInsideButton(DependencyObject source)
    {
      while (source != null)
      {
        if (source is ButtonBase)
          return true;
        source = VisualTreeHelper.GetParent(source);
      }
      return false;
    }

    /// <summary>
    /// Loads the current preview at full size, decoded smaller if it exceeds the work area, and
    /// converts pixels to device-independent units. The zoom opens only if the pane shows the image
    /// narrower than that size minus a pixel. Nothing opens while a movie plays, and the pane image
    /// is hidden while the zoom is open.
    /// </summary>
    private void OpenPreviewZoom()
    {
      try
      {
        if (_viewModel?.MovieSource != null)
          return;

        Rectangle work = CurrentWorkArea();
        BitmapSource source = LoadPreviewAtFullSize(_viewModel?.SelectedMod?.CurrentPreviewPath, work);
        if (source == null)
          return;

        DpiScale dpi = VisualTreeHelper.GetDpi(this);
        // At 150% scaling a 1920 px wide image is 1280 units wide.
        double naturalWidth = source.PixelWidth / dpi.DpiScaleX;
        double naturalHeight = source.PixelHeight / dpi.DpiScaleY;
        if (naturalWidth <= 0 || naturalHeight <= 0)
          return;

        if (PreviewImage.ActualWidth >= naturalWidth - 1)
          return;

        EnsureZoomWindow();
        _zoomImage.Source = source;
        PlaceZoomWindow(naturalWidth, naturalHeight, dpi, work);
        _zoomWindow.Show();
        _zoomWindow.Activate();
        SnapZoomToPreview(work);

        PreviewImage.Visibility = Visibility.Hidden;
      }
      catch (Exception ex)
      {
        Logger.Error("Failed to open the full-size preview", ex);
      }
    }

    /// <summary>
    /// Reads the pixel size through a delayed-creation frame first, then decodes once with OnLoad
    /// caching so the file can be closed when the stream is disposed. Images larger than the work
    /// area are decoded at a smaller width with the aspect kept: 3840x2160 on a 1920x1040 area
    /// shrinks by min(0.5, 0.4815) to 1848 px wide.
    /// </summary>
    private static BitmapSource LoadPreviewAtFullSize(string path, Rectangle work)
    {
      if (string.IsNullOrEmpty(path) || !File.Exists(path))
        return null;
      try
      {
        using (var stream = File.OpenRead(path))
        {
          var frame = BitmapFrame.Create(stream, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);
          int width = frame.PixelWidth;
          int height = frame.PixelHeight;
          if (width <= 0 || height <= 0)
            return null;

          stream.Position = 0;
          var image = new BitmapImage();
          image.BeginInit();
          image.StreamSource = stream;
          image.CacheOption = BitmapCacheOption.OnLoad;
          if (width > work.Width || height > work.Height)
          {
            double shrink = Math.Min(work.Width / (double)width, work.Height / (double)height);
            image.DecodePixelWidth = Math.Max(1, (int)(width * shrink));
          }
          image.EndInit();
          image.Freeze();
          return image;
        }
      }
      catch (Exception ex)
      {
        Logger.Error("Failed to read the preview image " + path, ex);
        return null;
      }
    }

    /// <summary>
    /// Builds the zoom window once per opening. The selection-change subscription closes it, and
    /// the Closed handler only resets the fields if they still point to this window.
    /// </summary>
    private void EnsureZoomWindow()
    {
      if (_zoomWindow != null)
        return;

      _zoomImage = new Image { Stretch = Stretch.Fill };
      RenderOptions.SetBitmapScalingMode(_zoomImage, BitmapScalingMode.HighQuality);

      var frame = new Border
      {
        Margin = new Thickness(ShadowMargin),
        Background = Brushes.Transparent,
        Child = _zoomImage,
        Effect = new DropShadowEffect
        {
          BlurRadius = 28,
          ShadowDepth = 8,
          Direction = 270,
          Opacity = 0.75,
          Color = Colors.Black
        }
      };

      _zoomWindow = new Window
      {
        WindowStyle = WindowStyle.None,
        ResizeMode = ResizeMode.NoResize,
        AllowsTransparency = true,
        ShowInTaskbar = false,
        Background = Brushes.Transparent,
        Owner = Window.GetWindow(this),
        WindowStartupLocation = WindowStartupLocation.Manual,
        Cursor = Cursors.Hand,
        Content = frame
      };
      OpaqueOnWine.Apply(_zoomWindow);

      _zoomWindow.MouseDown += OnZoomWindowMouseDown;
      _zoomWindow.KeyDown += (s, args) =>
      {
        if (args.Key == Key.Escape)
          CloseZoomWindow();
      };
      // Closing on deactivation is deferred to Input priority, so it runs outside the deactivation
      // notification.
      _zoomWindow.Deactivated += (s, args) =>
      {
        Dispatcher.BeginInvoke((Action)CloseZoomWindow, DispatcherPriority.Input);
      };
      if (_viewModel != null)
        _viewModel.PropertyChanged += OnViewModelPropertyChangedWhileZoomed;
      _zoomWindow.Closed += (s, args) =>
      {
        if (ReferenceEquals(_zoomWindow, s))
        {
          _zoomWindow = null;
          _zoomImage = null;
          PreviewImage.Visibility = Visibility.Visible;
          if (_viewModel != null)
            _viewModel.PropertyChanged -= OnViewModelPropertyChangedWhileZoomed;
        }
      };
    }

    /// <summary>
    /// Shrinks the image to the work area minus the shadow, never enlarging it, then centres it on
    /// the preview pane (or on the work area if the pane has no size) and clamps it inside the work
    /// area. At scale 1 with a 1920x1040 area and a 52 px shadow, a 2400x1200 image shrinks by
    /// min(1868/2400, 988/1200), about 0.778, to a 1920x986 window.
    /// </summary>
    private void PlaceZoomWindow(double naturalWidth, double naturalHeight, DpiScale dpi, Rectangle work)
    {
      double workWidth = work.Width / dpi.DpiScaleX;
      double workHeight = work.Height / dpi.DpiScaleY;

      double shadow = OpaqueOnWine.Active ? 0 : ShadowMargin * 2;
      double shrink = Math.Min(1, Math.Min(
        (workWidth - shadow) / naturalWidth,
        (workHeight - shadow) / naturalHeight));

      double windowWidth = naturalWidth * shrink + shadow;
      double windowHeight = naturalHeight * shrink + shadow;

      double left = work.Left / dpi.DpiScaleX + (workWidth - windowWidth) / 2;
      double top = work.Top / dpi.DpiScaleY + (workHeight - windowHeight) / 2;

      if (PreviewImage.ActualWidth > 0 && PreviewImage.ActualHeight > 0)
      {
        try
        {
          Point centre = PreviewImage.PointToScreen(new Point(PreviewImage.ActualWidth / 2, PreviewImage.ActualHeight / 2));
          left = centre.X / dpi.DpiScaleX - windowWidth / 2;
          top = centre.Y / dpi.DpiScaleY - windowHeight / 2;
        }
        catch (Exception ex)
        {
          Logger.Warn("Cannot read the preview position for the full-size view", ex);
        }
      }

      left = Clamp(left, work.Left / dpi.DpiScaleX, work.Right / dpi.DpiScaleX - windowWidth);
      top = Clamp(top, work.Top / dpi.DpiScaleY, work.Bottom / dpi.DpiScaleY - windowHeight);

      _zoomImage.Width = windowWidth - shadow;
      _zoomImage.Height = windowHeight - shadow;
      _zoomWindow.Width = windowWidth;
      _zoomWindow.Height = windowHeight;
      _zoomWindow.Left = left;
      _zoomWindow.Top = top;
    }

    /// <summary>
    /// When the range is empty because max is below min, min is returned, so an oversized window
    /// keeps to the left or top edge.
    /// </summary>
    private static double Clamp(double value, double min, double max) => max < min ? min : Math.Min(Math.Max(value, min), max);

    private static int Clamp(int value, int min, int max) => max < min ? min : Math.Min(Math.Max(value, min), max);

    /// <summary>
    /// Centres the window on the pane again in physical pixels, using its real pixel size from
    /// GetWindowRect, and moves it with SetWindowPos without changing size, z-order or activation.
    /// </summary>
    private void SnapZoomToPreview(Rectangle work)
    {
      try
      {
        if (_zoomWindow == null || PreviewImage.ActualWidth <= 0 || PreviewImage.ActualHeight <= 0)
          return;

        nint handle = new WindowInteropHelper(_zoomWindow).Handle;
        NativeRect frame;
        if (handle == IntPtr.Zero || !GetWindowRect(handle, out frame))
          return;
        int width = frame.Right - frame.Left;
        int height = frame.Bottom - frame.Top;

        Point topLeft = PreviewImage.PointToScreen(new Point(0, 0));
        Point bottomRight = PreviewImage.PointToScreen(new Point(PreviewImage.ActualWidth, PreviewImage.ActualHeight));
        int centreX = (int)((topLeft.X + bottomRight.X) / 2);
        int centreY = (int)((topLeft.Y + bottomRight.Y) / 2);

        int left = Clamp(centreX - width / 2, work.Left, work.Right - width);
        int top = Clamp(centreY - height / 2, work.Top, work.Bottom - height);

        SetWindowPos(handle, IntPtr.Zero, left, top, 0, 0, SWP_NOSIZE | SWP_NOZORDER | SWP_NOACTIVATE);
      }
      catch (Exception ex)
      {
        Logger.Warn("Cannot place the full-size preview over the pane", ex);
      }
    }

    /// <summary>
    /// Work area of the monitor that holds the page's window, or of the primary monitor when there
    /// is no window or the lookup fails.
    /// </summary>
    private Rectangle CurrentWorkArea()
    {
      try
      {
        Window window = Window.GetWindow(this);
        if (window != null)
          return System.Windows.Forms.Screen.FromHandle(new WindowInteropHelper(window).Handle).WorkingArea;
      }
      catch (Exception ex)
      {
        Logger.Warn("Cannot read the current monitor size", ex);
      }
      return System.Windows.Forms.Screen.PrimaryScreen.WorkingArea;
    }

    /// <summary>
    /// Right click cycles previews and reloads the zoom; any other button closes it.
    /// </summary>
    private void OnZoomWindowMouseDown(object sender, MouseButtonEventArgs e)
    {
      if (e.ChangedButton == MouseButton.Right)
      {
        ModItem mod = _viewModel?.SelectedMod;
        if (mod != null && mod.HasMultiplePreviews)
        {
          mod.CyclePreview();
          RefreshZoomWindow();
        }
        e.Handled = true;
        return;
      }
      CloseZoomWindow();
      e.Handled = true;
    }

    /// <summary>
    /// Loads the new current preview and places it again, or closes the zoom when the preview
    /// cannot be loaded.
    /// </summary>
    private void RefreshZoomWindow()
    {
      try
      {
        if (_zoomWindow == null)
          return;

        Rectangle work = CurrentWorkArea();
        BitmapSource source = LoadPreviewAtFullSize(_viewModel?.SelectedMod?.CurrentPreviewPath, work);
        if (source == null)
        {
          CloseZoomWindow();
          return;
        }

        DpiScale dpi = VisualTreeHelper.GetDpi(this);
        _zoomImage.Source = source;
        PlaceZoomWindow(source.PixelWidth / dpi.DpiScaleX, source.PixelHeight / dpi.DpiScaleY, dpi, work);
        SnapZoomToPreview(work);
      }
      catch (Exception ex)
      {
        Logger.Error("Failed to refresh the full-size preview", ex);
      }
    }

    private void OnViewModelPropertyChangedWhileZoomed(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
      if (e.PropertyName == "SelectedMod")
        CloseZoomWindow();
    }

    /// <summary>
    /// Clears the fields before closing, so the Closed handler's reference check finds nothing to
    /// do, and a second call returns at once.
    /// </summary>
    private void CloseZoomWindow()
    {
      Window open = _zoomWindow;
      if (open == null)
        return;

      _zoomWindow = null;
      _zoomImage = null;
      PreviewImage.Visibility = Visibility.Visible;
      if (_viewModel != null)
        _viewModel.PropertyChanged -= OnViewModelPropertyChangedWhileZoomed;

      try
      {
        open.Close();
      }
      catch (Exception ex)
      {
        Logger.Error("Failed to close the full-size preview", ex);
      }
    }

    /// <summary>
    /// Stops any sound already playing before opening the new path, which must be an absolute URI.
    /// Errors are logged.
    /// </summary>
    private void OnPlayAudioRequested(string localPath)
    {
      try
      {
        if (_audioPlayer == null)
        {
          _audioPlayer = new MediaPlayer();
          _audioPlayer.MediaFailed += OnAudioPreviewFailed;
        }
        _audioPlayer.Stop();
        _audioPlayer.Open(new Uri(localPath, UriKind.Absolute));
        _audioPlayer.Play();
      }
      catch (Exception ex)
      {
        Logger.Error("Sound preview playback failed", ex);
      }
    }

    // Without this the failure is swallowed and Play simply does nothing, which the
    // user reads as the player being broken.
    private void OnAudioPreviewFailed(object sender, ExceptionEventArgs args)
    {
      Logger.Error("Sound preview could not be played", args.ErrorException);
      try
      {
        _audioPlayer?.Close();
      }
      catch
      {
      }
      // Shows the Mods.PreviewUnavailable resource as a notice, or the built-in text when the
      // resource is missing.
      _viewModel?.SetNotice(
        TryFindResource("Mods.PreviewUnavailable") as string ?? "This preview is not available.",
        5, false);
    }

    /// <summary>
    /// Stops the sound preview; any error from the player is ignored.
    /// </summary>
    private void StopAudioPreview()
    {
      try
      {
        _audioPlayer?.Stop();
      }
      catch
      {
      }
    }

    private static double FreezeMargin(double viewport) => Math.Max(FreezeMarginFloor, viewport * FreezeMarginShare);

    // While the splitter is dragged the blocks well outside the viewport are frozen, so the width
    // change only re-measures what is near the view. The margin keeps anything the eye or a hit
    // test reaches live.
    private void OnSplitterDragStarted(object sender, DragStartedEventArgs e)
    {
      try
      {
        // Anything still frozen from an earlier gesture is thawed before a new freeze is taken.
        ThawList();

        double viewport = ModList.ActualHeight;
        if (viewport <= 0)
          return;

        // The flag is set before freezing, so scroll events caused by the freeze are not treated
        // as browsing.
        _splitterDragging = true;
        FreezeOffScreenBlocks(ModList, 0, viewport, FreezeMargin(viewport));
        RestartFreezeGuard();
      }
      catch (Exception ex)
      {
        Logger.Warn("Failed to freeze the mod list for the drag", ex);
        ThawList();
      }
    }

    // Freezes each block lying wholly beyond the margin above or below the viewport; a child's top
    // is the sum of the visual offsets down from the list.
    private void FreezeOffScreenBlocks(DependencyObject parent, double top, double viewport, double margin)
    {
      int count = VisualTreeHelper.GetChildrenCount(parent);
      for (int i = 0; i < count; i++)
      {
        DependencyObject child = VisualTreeHelper.GetChild(parent, i);
        // A child that is not a Visual keeps its parent's top.
        double childTop = child is Visual visual ? top + VisualTreeHelper.GetOffset(visual).Y : top;
        if (child is LayoutFreezePanel block &&
          (childTop + block.ActualHeight <= -margin || childTop >= viewport + margin))
        {
          block.Freeze();
          _frozenBlocks.Add(block);
          continue;
        }

        FreezeOffScreenBlocks(child, childTop, viewport, margin);
      }
    }

    // Only the frozen blocks are thawed.
    private void ThawList()
    {
      // Thawing ends both drag states. A warm-up paused by the freeze is queued again before the
      // blocks are thawed.
      _splitterDragging = false;
      _windowResizing = false;
      _freezeGuard?.Stop();
      if (_warmPaused)
      {
        _warmPaused = false;
        QueueRowWarmStep(_warmRun);
      }
      if (_frozenBlocks.Count == 0)
        return;
      foreach (LayoutFreezePanel block in _frozenBlocks)
        block.Thaw();
      _frozenBlocks.Clear();
    }

    /// <summary>
    /// Thaws the list, then saves the list width, using the positive pixel width or else the
    /// rendered width. Save failures are logged.
    /// </summary>
    private void OnSplitterDragCompleted(object sender, DragCompletedEventArgs e)
    {
      ThawList();
      try
      {
        double width = ListColumn.Width.IsAbsolute && ListColumn.Width.Value > 0
          ? ListColumn.Width.Value
          : ListColumn.ActualWidth;
        Configuration.Config.Options.ModListWidth = width;
        Configuration.Save();
      }
      catch (Exception ex)
      {
        Logger.Error("Failed to persist list column width", ex);
      }
    }

    /// <summary>
    /// State for the host window's message hook. An SC_SIZE system command arms an edge gesture and
    /// records whether the drag can change the height and the page width at its last size message.
    /// </summary>
    private HwndSource _windowSource;
    private HwndSourceHook _windowHook;
    private bool _edgeGestureArmed;
    private bool _edgeGestureGrowsHeight;
    private double _edgeGesturePageWidth;

    /// <summary>
    /// Window message and command values used by the hook. SizeRestored is the WM_SIZE kind for an
    /// ordinary resize; other kinds end the gesture.
    /// </summary>
    private const int WM_SIZE = 0x0005;
    private const int WM_SYSCOMMAND = 0x0112;
    private const int WM_EXITSIZEMOVE = 0x0232;
    private const int WM_DPICHANGED = 0x02E0;
    private const int SC_SIZE = 0xF000;
    private const int SysCommandMask = 0xFFF0;
    private const int SizeRestored = 0;
    private const int SizeEdgeLeft = 1;
    private const int SizeEdgeRight = 2;
    private const int SizeEdgeTop = 3;
    private const int SizeEdgeBottom = 6;
    private const double FreezeGuardMilliseconds = 500;
    private DispatcherTimer _freezeGuard;

    // Set while a splitter drag or a window edge drag has frozen part of the list; scroll tracking
    // and the row warm-up wait until it ends.
    private bool _splitterDragging;
    private bool _windowResizing;

    /// <summary>
    /// Hooks the host window's messages once it has a handle, removing any earlier hook first. The
    /// delegate is kept in a field so the same instance can be removed later.
    /// </summary>
    private void AttachWindowHook()
    {
      try
      {
        Window window = Window.GetWindow(this);
        if (window == null)
          return;
        IntPtr handle = new WindowInteropHelper(window).Handle;
        if (handle == IntPtr.Zero)
          return;
        HwndSource source = HwndSource.FromHwnd(handle);
        if (source == null)
          return;
        DetachWindowHook();
        if (_windowHook == null)
          _windowHook = OnWindowMessage;
        _windowSource = source;
        source.AddHook(_windowHook);
      }
      catch (Exception ex)
      {
        Logger.Warn("Failed to watch the window for edge drags", ex);
      }
    }

    private void DetachWindowHook()
    {
      try
      {
        if (_windowSource != null && _windowHook != null)
          _windowSource.RemoveHook(_windowHook);
      }
      catch (Exception ex)
      {
        Logger.Error("Failed to stop watching the window", ex);
      }
      _windowSource = null;
    }

    /// <summary>
    /// Watches size messages without changing them: the hook never sets handled and returns zero. A
    /// failure ends the gesture and thaws the list.
    /// </summary>
    private IntPtr OnWindowMessage(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
      try
      {
        switch (message)
        {
          case WM_SYSCOMMAND:
            OnWindowSysCommand(wParam.ToInt64());
            break;
          case WM_SIZE:
            OnWindowSize(wParam.ToInt64());
            break;
          case WM_EXITSIZEMOVE:
            EndEdgeGesture();
            break;
          case WM_DPICHANGED:
            // a monitor change re-measures everything against a new scale, so the freeze
            // taken on the old monitor would freeze it again at the wrong size
            ThawList();
            break;
        }
      }
      catch (Exception ex)
      {
        Logger.Warn("Window message handling failed", ex);
        EndEdgeGesture();
      }
      return IntPtr.Zero;
    }

    /// <summary>
    /// The low four bits of an SC_SIZE command name the edge. A top or bottom drag disarms, since
    /// the width does not change. A left or right drag arms with no height growth. Any other value,
    /// such as a corner, arms with height growth.
    /// </summary>
    private void OnWindowSysCommand(long wParam)
    {
      if ((wParam & SysCommandMask) != SC_SIZE)
      {
        // any other system command ends a pending edge gesture
        EndEdgeGesture();
        return;
      }
      long edge = wParam & 0xF;
      if (edge == SizeEdgeTop || edge == SizeEdgeBottom)
      {
        EndEdgeGesture();
        return;
      }
      _edgeGestureArmed = true;
      _edgeGestureGrowsHeight = edge != SizeEdgeLeft && edge != SizeEdgeRight;
      _edgeGesturePageWidth = ActualWidth;
    }

    /// <summary>
    /// On the first restored-size message of an armed gesture, the list is frozen only once the
    /// page, minus this shrink, falls below the cap breakpoint. Later messages during a freeze only
    /// restart the guard. With a 450 px list (breakpoint 1350), going from 1400 to 1380 gives 1360,
    /// no freeze; going from 1380 to 1360 gives 1340, which freezes.
    /// </summary>
    private void OnWindowSize(long kind)
    {
      if (kind != SizeRestored)
      {
        EndEdgeGesture();
        return;
      }
      if (!_edgeGestureArmed)
        return; // a maximise or a restore - no drag behind it
      if (_windowResizing)
      {
        RestartFreezeGuard();
        return;
      }

      double width = ActualWidth;
      double taken = Math.Max(0, _edgeGesturePageWidth - width);
      _edgeGesturePageWidth = width;

      double breakpoint = CapBreakpoint();
      if (breakpoint <= 0 || width - taken >= breakpoint)
        return;

      FreezeListForWindowGesture(_edgeGestureGrowsHeight);
    }

    // The page width below which the list column's cap (a third of the page) starts to narrow the
    // list; zero when the list is no wider than the cap's floor.
    private double CapBreakpoint()
    {
      double list = ListColumn.Width.IsAbsolute && ListColumn.Width.Value > 0
        ? ListColumn.Width.Value
        : ListColumn.ActualWidth;
      // A 450 px list gives 1350. A list of 260 px or less gives 0, which turns the window-drag
      // freeze off.
      return list > ListColumnMinCap ? list * 3 : 0;
    }

    /// <summary>
    /// When the height may grow, the margin reaches at least the work area height minus the
    /// viewport, so rows a taller window could show stay live.
    /// </summary>
    private void FreezeListForWindowGesture(bool heightCanGrow)
    {
      try
      {
        ThawList();
        double viewport = ModList.ActualHeight;
        if (viewport <= 0)
          return;

        double margin = FreezeMargin(viewport);
        if (heightCanGrow)
          margin = Math.Max(margin, WorkAreaHeight() - viewport); // the height can land anywhere in it

        _windowResizing = true;
        FreezeOffScreenBlocks(ModList, 0, viewport, margin);
        RestartFreezeGuard();
      }
      catch (Exception ex)
      {
        Logger.Warn("Failed to freeze the mod list for the window drag", ex);
        ThawList();
      }
    }

    /// <summary>
    /// Height of the window's monitor work area in device-independent units, using the page's
    /// vertical DPI scale (at least 0.1). Falls back to SystemParameters.WorkArea on failure.
    /// </summary>
    private double WorkAreaHeight()
    {
      try
      {
        Window window = Window.GetWindow(this);
        IntPtr handle = window == null ? IntPtr.Zero : new WindowInteropHelper(window).Handle;
        var monitor = handle == IntPtr.Zero
          ? System.Windows.Forms.Screen.PrimaryScreen
          : System.Windows.Forms.Screen.FromHandle(handle);
        double scale = VisualTreeHelper.GetDpi(this).DpiScaleY;
        return (double)monitor.WorkingArea.Height / Math.Max(0.1, scale);
      }
      catch (Exception ex)
      {
        Logger.Warn("Failed to read the work area", ex);
        return SystemParameters.WorkArea.Height;
      }
    }

    /// <summary>
    /// One 500 ms timer is created once and restarted on each call, so it fires only after 500 ms
    /// without a restart.
    /// </summary>
    private void RestartFreezeGuard()
    {
      if (_freezeGuard == null)
      {
        _freezeGuard = new DispatcherTimer(DispatcherPriority.Normal, Dispatcher)
        {
          Interval = TimeSpan.FromMilliseconds(FreezeGuardMilliseconds)
        };
        _freezeGuard.Tick += (sender, e) =>
        {
          // a window drag has no DragCompleted - the list is thawed once its sizes stop arriving
          if (_windowResizing)
          {
            _freezeGuard.Stop();
            ThawList();
            return;
          }

          // While nothing is frozen or the left button is still down, the guard keeps waiting and
          // ticks again every 500 ms.
          if (_frozenBlocks.Count == 0 || Mouse.LeftButton == MouseButtonState.Pressed)
            return;

          // A divider drag that ended without its completion event, such as when the capture
          // was lost mid-gesture; without this the blocks would stay frozen.
          _freezeGuard.Stop();
          Logger.Info("Mod list thawed by the guard - the drag ended without DragCompleted");
          ThawList();
        };
      }
      _freezeGuard.Stop();
      _freezeGuard.Start();
    }

    /// <summary>
    /// Disarms the edge gesture. If a window drag froze the list it is thawed now; otherwise only
    /// the guard timer is stopped.
    /// </summary>
    private void EndEdgeGesture()
    {
      _edgeGestureArmed = false;
      if (_windowResizing)
      {
        ThawList();
        return;
      }
      _freezeGuard?.Stop();
    }

  }
}
