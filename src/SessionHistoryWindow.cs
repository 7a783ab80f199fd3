/*
 * Builds a session-history dialog entirely in code, filling its list from SessionHistory.List
 * under the given root. Open stores the chosen entry's directory in SelectedSessionDirectory and
 * closes with a true DialogResult. Delete asks for confirmation, with an extra warning when the
 * entry is the active session. It then calls SessionHistory.TryDelete and, on success, records the
 * directory in DeletedSessionDirectories, which the owner can read once the dialog has closed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using D4BuildGenerator.Export;

namespace D4BuildGenerator;

public sealed class SessionHistoryWindow : Window
{
    private readonly string _root;
    /// <summary>
    /// Used only to compare against the entry being deleted, for the warning text.
    /// </summary>
    private readonly string _activeSessionDirectory;
    private readonly ListView _sessions = new();
    /// <summary>
    /// Holds directories exactly as the entries report them, compared case-insensitively; it grows
    /// only after a successful delete.
    /// </summary>
    public HashSet<string> DeletedSessionDirectories { get; } =
        new(StringComparer.OrdinalIgnoreCase);

    public SessionHistoryWindow(string root, string activeSessionDirectory)
    {
        _root = root;
        _activeSessionDirectory = activeSessionDirectory;
        Title = "Session history";
        Width = 860;
        Height = 500;
        MinWidth = 680;
        MinHeight = 340;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // FindResource throws if "Bg", "Text" or "QuietButton" is missing from the application
        // resources.
        Background = (Brush)Application.Current.FindResource("Bg");
        Foreground = (Brush)Application.Current.FindResource("Text");

        // Three rows: the header sizes to its text, the list takes the remaining height, and the
        // buttons size to content.
        var content = new Grid { Margin = new Thickness(20) };
        content.RowDefinitions.Add(new() { Height = GridLength.Auto });
        content.RowDefinitions.Add(new() { Height = new GridLength(1, GridUnitType.Star) });
        content.RowDefinitions.Add(new() { Height = GridLength.Auto });
        Content = content;
        content.Children.Add(new TextBlock
        {
            Text = "Saved sessions\nOpen a session to continue it, or delete its " +
                   "matching .d4build export and debug folder.",
            FontSize = 14,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 14),
        });

        // Each column binds a property name on the listed entries; a misspelt name leaves the
        // column blank without an error.
        var grid = new GridView();
        grid.Columns.Add(new GridViewColumn
        {
            Header = "Build", DisplayMemberBinding = new Binding("DisplayTitle"), Width = 250,
        });
        grid.Columns.Add(new GridViewColumn
        {
            Header = "Captured", DisplayMemberBinding = new Binding("Captured"), Width = 145,
        });
        grid.Columns.Add(new GridViewColumn
        {
            Header = "Items", DisplayMemberBinding = new Binding("ItemCount"), Width = 60,
        });
        grid.Columns.Add(new GridViewColumn
        {
            Header = "Export", DisplayMemberBinding = new Binding("Export"), Width = 100,
        });
        grid.Columns.Add(new GridViewColumn
        {
            Header = "Session ID", DisplayMemberBinding = new Binding("Id"), Width = 220,
        });
        _sessions.View = grid;
        _sessions.SelectionMode = SelectionMode.Single;
        _sessions.Margin = new Thickness(0, 0, 0, 14);
        Grid.SetRow(_sessions, 1);
        content.Children.Add(_sessions);

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        buttons.Children.Add(Button("Refresh", (_, _) => Refresh()));
        buttons.Children.Add(Button("Open session", OnOpen));
        buttons.Children.Add(Button("Delete session", OnDelete));
        buttons.Children.Add(Button("Close", (_, _) => Close()));
        Grid.SetRow(buttons, 2);
        content.Children.Add(buttons);
        // Runs after all controls exist, so the first row is already selected when the window
        // appears.
        Refresh();
    }

    /// <summary>
    /// Set only by OnOpen; it stays null when the dialog closes any other way.
    /// </summary>
    public string? SelectedSessionDirectory { get; private set; }

    private static Button Button(string content, RoutedEventHandler handler)
    {
        var button = new Button
        {
            Content = content,
            Margin = new Thickness(0, 0, 8, 0),
            Padding = new Thickness(10, 6, 10, 6),
            Style = (Style)Application.Current.FindResource("QuietButton"),
            IsDefault = content == "Open session",
        };
        button.Click += handler;
        return button;
    }

    private void Refresh()
    {
        // Replacing ItemsSource reloads from disk and resets the selection to the top row,
        // including after a delete.
        _sessions.ItemsSource = SessionHistory.List(_root);
        if (_sessions.Items.Count > 0)
            _sessions.SelectedIndex = 0;
    }

    private void OnOpen(object sender, RoutedEventArgs e)
    {
        if (_sessions.SelectedItem is not SessionHistoryEntry entry)
            return;
        SelectedSessionDirectory = entry.SessionDirectory;
        // Setting DialogResult closes the window, which is valid only when it was shown with
        // ShowDialog.
        DialogResult = true;
    }

    private void OnDelete(object sender, RoutedEventArgs e)
    {
        if (_sessions.SelectedItem is not SessionHistoryEntry entry)
            return;
        // Full paths are compared case-insensitively, so relative or differently cased forms of
        // the active directory still match.
        var active = string.Equals(
            Path.GetFullPath(entry.SessionDirectory),
            Path.GetFullPath(_activeSessionDirectory),
            StringComparison.OrdinalIgnoreCase);
        var warning = active
            ? "\n\nThis is the session currently open in the client; a new empty " +
              "session will replace it."
            : "";
        if (MessageBox.Show(
                $"Delete '{entry.DisplayTitle}'? This removes its .d4build export and " +
                     $"diagnostic session folder permanently.{warning}",
                "Delete session",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        // On failure, neither the list nor DeletedSessionDirectories changes.
        if (!SessionHistory.TryDelete(entry, _root, out var error))
        {
            MessageBox.Show($"Could not delete this session: {error}",
                "Delete session", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        DeletedSessionDirectories.Add(entry.SessionDirectory);
        Refresh();
    }
}
