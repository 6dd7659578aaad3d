/*
 * Shows one of several page panels chosen by a string key and tracks the current page for
 * navigation highlights, Escape handling and hiding the saved license key. It follows the model's
 * selected language by setting flow direction and xml:lang, and marshals model change events onto
 * its dispatcher. When the viewport width changes, it reflows the processing and microphone grids
 * between side-by-side and stacked layouts. On load it clamps the window into the work area, and
 * once a handle exists it sets the native title bar to dark colors through DWM. The Deactivate and
 * driver-removal commands run only after a Yes/No confirmation.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Globalization;
using System.Windows.Markup;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ZenviVel.Services;
using ZenviVel.ViewModels;

namespace ZenviVel.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns an HRESULT; ApplyNativeTitlebar treats any non-zero result as a rejected attribute.
    /// </summary>
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint window, int attribute, ref int value, int size);

    private readonly MainViewModel _model;
    /// <summary>
    /// Current page key, compared by Navigate when leaving settings and by HandleKey for Escape.
    /// </summary>
    private string _page = "controls";
    /// <summary>
    /// Last non-minimized state, so RestoreForActivation can return to Maximized as well as Normal;
    /// it stays at the default Normal until StateChanged fires.
    /// </summary>
    private WindowState _restoreState;

    public MainWindow(MainViewModel model)
    {
        InitializeComponent();
        _model = model;
        DataContext = model;
        _model.PropertyChanged += ModelChanged;
        // Unsubscribes on close so the model no longer holds a reference to the closed window.
        Closed += (_, _) => _model.PropertyChanged -= ModelChanged;
        IsVisibleChanged += (_, _) =>
        {
            if (!IsVisible) _model.HideSavedLicenseKey();
        };
        Deactivated += (_, _) => _model.HideSavedLicenseKey();
        SourceInitialized += (_, _) => ApplyNativeTitlebar();
        Loaded += (_, _) => PositionInWorkArea();
        ContentScroll.ScrollChanged += (_, e) =>
        {
            // Reflows only on width changes; scrolling and height changes leave the layout alone.
            if (e.ViewportWidthChange != 0) UpdateResponsiveLayout();
        };
        // Sets direction before the first Navigate so the first page lays out with the right flow.
        UpdateLanguageDirection();

        Navigate("controls");

        StateChanged += (_, _) =>
        {
            if (WindowState == WindowState.Minimized)
                _model.StopTestMode();
            else
                _restoreState = WindowState;
        };
    }

    public void RestoreForActivation()
    {
        Show();
        if (WindowState == WindowState.Minimized) WindowState = _restoreState;
        Activate();
    }

    private void Navigate(string page)
    {
        // The key is hidden only when the user leaves settings; staying on settings keeps it
        // shown.
        if (_page == "settings" && page != "settings") _model.HideSavedLicenseKey();

        _page = page;
        SetupPage.Visibility = page == "setup" ? Visibility.Visible : Visibility.Collapsed;
        ControlsPage.Visibility = page == "controls" ? Visibility.Visible : Visibility.Collapsed;
        // Shown on every page except controls, including any unrecognised key.
        PageActionErrors.Visibility = page == "controls" ? Visibility.Collapsed : Visibility.Visible;
        SettingsPage.Visibility = page == "settings" ? Visibility.Visible : Visibility.Collapsed;
        HelpPage.Visibility = page == "help" ? Visibility.Visible : Visibility.Collapsed;
        VirtualMicrophonePage.Visibility = page == "virtual" ? Visibility.Visible : Visibility.Collapsed;
        ControlsNavigationButton.Tag = page == "controls" ? "selected" : null;
        // Setup is reached from help and the virtual microphone page from settings, so those
        // parent buttons stay highlighted.
        HelpNavigationButton.Tag = page is "help" or "setup" ? "selected" : null;
        SettingsNavigationButton.Tag = page is "settings" or "virtual" ? "selected" : null;

        // Return every page to its top, then focus its first element.
        ContentScroll.ScrollToTop();
        // Focus is queued at Input priority, which runs after the current handler and after the
        // layout and render work for the new visibility; a collapsed panel cannot take focus.
        Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
        {
            // Unknown keys fall back to ControlsPage, matching the visibility defaults above.
            StackPanel target = page switch
            {
                "setup" => SetupPage,
                "settings" => SettingsPage,
                "help" => HelpPage,
                "virtual" => VirtualMicrophonePage,
                _ => ControlsPage
            };
            target.MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
        }));
    }

    /// <summary>
    /// Only this path acknowledges setup; Escape returns to controls without acknowledging it.
    /// </summary>
    private void ShowControls(object sender, RoutedEventArgs e) { _model.AcknowledgeSetup(); Navigate("controls"); }
    private void ShowSetup(object sender, RoutedEventArgs e) { Navigate("setup"); }

    private void ModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // PropertyChanged may be raised off the window's dispatcher; marshal back to it.
        if (!Dispatcher.CheckAccess())
        {
            // Re-enters with the same arguments on the UI thread, where CheckAccess then passes.
            Dispatcher.BeginInvoke(() => ModelChanged(sender, e));
            return;
        }

        // A null or empty name means every property changed, so direction is refreshed then too.
        if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == nameof(MainViewModel.SelectedLanguage))
            UpdateLanguageDirection();
    }

    private void UpdateLanguageDirection()
    {
        try
        {
            // Names GetCultureInfo cannot resolve go to the catch, which leaves Language
            // unchanged.
            var culture = CultureInfo.GetCultureInfo(_model.SelectedLanguage);
            FlowDirection = culture.TextInfo.IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
            Language = XmlLanguage.GetLanguage(culture.IetfLanguageTag);
        }
        catch (CultureNotFoundException)
        {
            FlowDirection = FlowDirection.LeftToRight;
        }
    }

    private void ShowSettings(object sender, RoutedEventArgs e) { Navigate("settings"); }
    private void ShowVirtualMicrophone(object sender, RoutedEventArgs e) { Navigate("virtual"); }
    private void ShowHelp(object sender, RoutedEventArgs e) { Navigate("help"); }

    private void ShowLanguages(object sender, RoutedEventArgs e)
    {
        // Opens toward the inner side of the window in either direction; the negative offset lifts
        // the menu above the button's top.
        var menu = new ContextMenu
        {
            PlacementTarget = (Button)sender,
            Placement = FlowDirection == FlowDirection.RightToLeft
                ? PlacementMode.Left
                : PlacementMode.Right,
            Style = (Style)FindResource("LanguageMenu"),
            VerticalOffset = -350,
            MinWidth = 176,
            MaxHeight = 440,
            Background = new SolidColorBrush(Color.FromRgb(43, 40, 34)),
            Foreground = Foreground,
            BorderBrush = new SolidColorBrush(Color.FromRgb(91, 87, 79)),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(7),
            ItemContainerStyle = (Style)FindResource("LanguageMenuItem"),
            FontFamily = FontFamily,
            FontSize = 14,
            FlowDirection = FlowDirection
        };

        // Disabled item used as a title for the menu.
        menu.Items.Add(new MenuItem
        {
            Header = Localization.Current["Language"],
            IsEnabled = false,
            FontWeight = FontWeights.SemiBold
        });
        var system = new MenuItem
        {
            Header = Localization.Current["System default"],
            IsCheckable = true,
            IsChecked = _model.FollowsSystemLanguage
        };
        // Setting "system" is how the model is told to follow the OS language.
        system.Click += (_, _) => _model.SelectedLanguage = "system";
        menu.Items.Add(system);

        foreach (string language in _model.Languages)
        {
            string native; var rightToLeft = false;
            // An unresolvable code is shown as-is and laid out left to right.
            try { var culture = CultureInfo.GetCultureInfo(language); native = culture.NativeName; rightToLeft = culture.TextInfo.IsRightToLeft; }
            catch (CultureNotFoundException) { native = language; }

            // Each name keeps its own culture's direction, so a right-to-left name reads correctly
            // even inside a left-to-right menu.
            var item = new MenuItem
            {
                Header = new TextBlock
                {
                    Text = native,
                    FlowDirection = rightToLeft
                        ? FlowDirection.RightToLeft
                        : FlowDirection.LeftToRight
                },
                IsCheckable = true,
                IsChecked = !_model.FollowsSystemLanguage && language == _model.SelectedLanguage
            };
            item.Click += (_, _) => _model.SelectedLanguage = language;
            menu.Items.Add(item);
        }

        // Keeps the button highlighted while the menu is open; closing clears it and returns focus
        // to the button.
        LanguageNavigationButton.Tag = "selected";
        menu.Closed += (_, _) =>
        {
            LanguageNavigationButton.Tag = null;
            LanguageNavigationButton.Focus();
        };
        menu.IsOpen = true;
    }

    private void UpdateResponsiveLayout()
    {
        // For example, a 700-pixel viewport stacks the processing panels and hides the divider.
        bool narrow = ContentScroll.ViewportWidth < 760;
        ReflowPair(ProcessingGrid, narrow, 24);
        ProcessingDivider.Visibility = narrow ? Visibility.Collapsed : Visibility.Visible;
        // Stacked panels leave the shared-size scope so their columns size independently.
        Grid.SetIsSharedSizeScope(ProcessingGrid, !narrow);   // narrow panels size independently
        StudioVoiceChoices.Margin = narrow ? new Thickness(0, 14, 0, 0) : new Thickness(0);

        // Full device names get the room they need once the detail column is this small.
        bool compactInput = ContentScroll.ViewportWidth < 800;
        // Below 800 the label column fills the width and the second column collapses to zero. The
        // selector moves under the label to row 1, so a 780-pixel viewport compacts only the input
        // while the processing panels stay side by side.
        MicrophoneInput.ColumnDefinitions[0].Width = compactInput
            ? new GridLength(1, GridUnitType.Star) : GridLength.Auto;
        MicrophoneInput.ColumnDefinitions[0].MaxWidth = compactInput ? double.PositiveInfinity : 150;
        MicrophoneInput.ColumnDefinitions[1].Width = compactInput
            ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
        MicrophoneInput.ColumnDefinitions[1].MinWidth = compactInput ? 0 : 150;
        Grid.SetColumn(MicrophoneInputSelector, compactInput ? 0 : 1);
        Grid.SetRow(MicrophoneInputSelector, compactInput ? 1 : 0);
        MicrophoneInputLabel.Margin = compactInput ? new Thickness(0, 0, 0, 6) : new Thickness(0, 0, 14, 0);
    }

    private static void ReflowPair(Grid grid, bool stacked, double gap)
    {
        // Adds the two auto rows on the first call only; later calls reuse them. The grid must
        // already have at least two columns.
        if (grid.RowDefinitions.Count == 0)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        }
        grid.ColumnDefinitions[1].Width = stacked ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
        int index = 0;
        // Non-Panel children are skipped and do not advance the index, so only panels are placed.
        foreach (var child in grid.Children)
        {
            if (child is not Panel panel) continue;
            Grid.SetRow(panel, stacked ? index : 0);
            Grid.SetColumn(panel, stacked ? 0 : index);
            // Side by side, each panel gets the gap on its inner edge, so gap 24 leaves 48 between
            // them. Stacked, only the first panel gets a 20 bottom margin.
            panel.Margin = stacked
                ? new Thickness(0, 0, 0, index == 0 ? 20 : 0)
                : index == 0 ? new Thickness(0, 0, gap, 0) : new Thickness(gap, 0, 0, 0);
            index++;
        }
    }

    private void PositionInWorkArea()
    {
        var area = SystemParameters.WorkArea;
        // Math.Max keeps the clamp range valid when the window is larger than the work area. For a
        // 0–1280 area and a 1400 width, max is Max(0, −120) = 0, so Left becomes 0.
        Left = Math.Clamp(Left, area.Left, Math.Max(area.Left, area.Right - Width));
        Top = Math.Clamp(Top, area.Top, Math.Max(area.Top, area.Bottom - Height));
    }

    private void ApplyNativeTitlebar()
    {
        nint handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        // Attribute ids: 20 enables the dark title bar, 35 sets the caption color and 36 the
        // caption text color.
        const int DarkMode = 20, CaptionColor = 35, TextColor = 36;
        int enableDark = 1;
        // The caption is RGB(43,40,36) and the text RGB(242,240,236) once the bytes are read in
        // BGR order.
        int caption = 0x24282b, text = 0xecf0f2;   // COLORREF is BGR
        // If attribute 20 is rejected, the same request is retried with 19.
        if (DwmSetWindowAttribute(handle, DarkMode, ref enableDark, sizeof(int)) != 0)
            DwmSetWindowAttribute(handle, DarkMode - 1, ref enableDark, sizeof(int));
        // Results are ignored; a rejected color leaves the system default in place.
        DwmSetWindowAttribute(handle, CaptionColor, ref caption, sizeof(int));
        DwmSetWindowAttribute(handle, TextColor, ref text, sizeof(int));
    }

    private void ConfirmDeactivation(object sender, RoutedEventArgs e)
    {
        // No is the default button, and right-to-left windows get right-aligned RTL reading.
        var result = MessageBox.Show(this,
            Localization.Current["Deactivate ZenviVel on this PC? Internet access is required. This releases the seat for another computer."],
            "ZenviVel",
            MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No,
            FlowDirection == FlowDirection.RightToLeft ? MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading : MessageBoxOptions.None);
        if (result == MessageBoxResult.Yes) _model.DeactivateLicenseCommand.Execute(null);
    }

    private void ConfirmDriverRemoval(object sender, RoutedEventArgs e)
    {
        var result = MessageBox.Show(this,
            Localization.Current["Remove the shared VB-Audio Virtual Cable driver? Other apps using this cable will be affected. A restart may be required."],
            "ZenviVel",
            MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No,
            FlowDirection == FlowDirection.RightToLeft ? MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading : MessageBoxOptions.None);
        if (result == MessageBoxResult.Yes) _model.UninstallDriverCommand.Execute(null);
    }

    private void HandleKey(object sender, KeyEventArgs e)
    {
        // Handled stops further routing of the Escape key once it has navigated back.
        if (e.Key == Key.Escape && _page != "controls") { Navigate("controls"); e.Handled = true; }
    }
}
