/*
 * Converts chat markup into a WPF FlowDocument and supplies the text labels for picker items and
 * conversation group headers. Render walks the normalized lines once and tests each block kind in
 * a fixed order: fence, table, heading, rule, list, quote and then plain paragraph. Each branch
 * consumes its own lines by advancing a shared index. Paragraph turns inline tokens into runs,
 * links and images. Link, Code and ImageView offer clipboard copying through Copy, and images come
 * only from base64 data URIs decoded by ImageSource.
 */
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;

namespace Bradezo.Windows;

/// <summary>
/// Picks a label by the item's runtime type: offline devices get a suffix, a conversation falls
/// back to DisplayName when its Title is blank, an unknown value uses ToString, and null yields an
/// empty string. The conversion is one-way, because ConvertBack returns Binding.DoNothing.
/// </summary>
public sealed class ChoiceLabelConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) =>
        value switch
        {
            Bradezo.Core.Device device => device.Name + (device.Online ? "" : " · 离线"),
            Bradezo.Core.Conversation conversation => string.IsNullOrWhiteSpace(conversation.Title)
                ? conversation.DisplayName
                : conversation.Title,
            Bradezo.Core.ModelChoice model => model.Name,
            Bradezo.Core.ProjectChoice project => project.Name,
            _ => value?.ToString() ?? ""
        };

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) =>
        Binding.DoNothing;
}
/// <summary>
/// Maps a null, non-string or blank group key to one fixed fallback group label, so ungrouped
/// conversations share a single heading.
/// </summary>
public sealed class ProjectGroupConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) =>
        value is string s && !string.IsNullOrWhiteSpace(s) ? value : "其他会话";
    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => Binding.DoNothing;
}
public static class NativeMarkdown
{
    /// <summary>
    /// Group 1 is the opening run of at least three backticks or tildes, and Render reuses its
    /// character and length to find the closing fence. Group 2 becomes the language label.
    /// </summary>
    static readonly Regex Fence = new(@"^\s{0,3}(`{3,}|~{3,})(.*)$");
    /// <summary>
    /// Group 1 holds one to six hashes that set the heading level, and trailing hashes that stand
    /// after a space are dropped from the text, so "C#" keeps its hash.
    /// </summary>
    static readonly Regex Heading = new(@"^\s{0,3}(#{1,6})\s+(.+?)(?:\s+#+)?\s*$");
    /// <summary>
    /// Group 1 matches only for -, + or * bullets and stays unmatched for numbered items, which is
    /// how Render tells the two list kinds apart.
    /// </summary>
    static readonly Regex ListLine = new(@"^\s*(?:([-+*])|\d+[.)])\s+(.+)$");
    /// <summary>
    /// Matches a table separator row with at least three dashes per cell. A lone "---" line also
    /// matches, so any text line directly above one is treated as the start of a table or ends the
    /// paragraph.
    /// </summary>
    static readonly Regex Divider = new(@"^\s*\|?\s*:?-{3,}:?\s*(?:\|\s*:?-{3,}:?\s*)*\|?\s*$");
    /// <summary>
    /// A horizontal rule: three or more stars, dashes or underscores, spaces allowed between them.
    /// It also ends a paragraph that runs into it.
    /// </summary>
    static readonly Regex Rule = new(@"^(?:\*\s*){3,}$|^(?:-\s*){3,}$|^(?:_\s*){3,}$");
    /// <summary>
    /// The order of the alternatives matters: links and images come first, code spans come before
    /// bold so markup inside backticks stays literal, and ** comes before single-star italic.
    /// </summary>
    static readonly Regex Tokens = new(@"(!?\[[^\]\n]*\]\([^\s)]+\)|`[^`\n]+`|\*\*[^*\n]+\*\*|__[^_\n]+__|\*[^*\n]+\*|~~[^~\n]+~~|https?://[^\s<>]+)");
    /// <summary>
    /// When user is true, light-on-dark colors are chosen for the text, links and header cells.
    /// </summary>
    public static FlowDocument Render(string markdown, bool user = false)
    {
        var document = new FlowDocument
        {
            PagePadding = new Thickness(0),
            FontFamily = new("Segoe UI, Microsoft YaHei UI"),
            FontSize = 14.0,
            LineHeight = 23,
            Background = Brushes.Transparent,
            Foreground = user ? Brushes.White : new SolidColorBrush(Color.FromRgb(40, 40, 40)),
            ColumnWidth = double.PositiveInfinity
        };
        // Turns CRLF and lone CR into LF before splitting; a null input becomes one empty line,
        // which produces an empty document.
        var lines = (markdown ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        // The index is advanced inside each branch, and every branch consumes at least one line,
        // so the loop always ends.
        for (var i = 0; i < lines.Length; )
        {
            var line = lines[i];
            if (string.IsNullOrWhiteSpace(line)) { i++; continue; }
            var fence = Fence.Match(line);
            if (fence.Success)
            {
                var marker = fence.Groups[1].Value;
                var language = fence.Groups[2].Value.Trim();
                var body = new StringBuilder();
                i++;
                while (i < lines.Length && !Regex.IsMatch(lines[i], @"^\s{0,3}" + Regex.Escape(marker[0].ToString()) + "{" + marker.Length + @",}\s*$")) body.Append(body.Length > 0 ? "\n" : "").Append(lines[i++]);
                // Skips the closing fence only when one was found.
                if (i < lines.Length) i++;
                document.Blocks.Add(Code(body.ToString(), language));
            }
            else if (i + 1 < lines.Length && line.Contains('|') && Divider.IsMatch(lines[i + 1]))
            {
                var headers = Cells(line);
                var table = new Table { CellSpacing = 0, Margin = new(0, 8, 0, 12), FontSize = 12.0 };
                foreach (var _ in headers) table.Columns.Add(new TableColumn());
                var group = new TableRowGroup(); table.RowGroups.Add(group); AddRow(group, headers, headers.Length, true, user);
                // Skips the header line and the separator line.
                i += 2;
                while (i < lines.Length && lines[i].Contains('|') && !string.IsNullOrWhiteSpace(lines[i])) AddRow(group, Cells(lines[i++]), headers.Length, false, user);
                document.Blocks.Add(table);
            }
            else if (Heading.Match(line) is { Success: true } h)
            {
                var paragraph = Paragraph(h.Groups[2].Value, user);
                // Level 1 gives 22.5 and level 6 gives 15.
                paragraph.FontSize = 24.0 - h.Groups[1].Length * 1.5; paragraph.FontWeight = FontWeights.SemiBold; paragraph.Margin = new(0, 12, 0, 7);
                document.Blocks.Add(paragraph); i++;
            }
            else if (Rule.IsMatch(line.Trim()))
            {
                document.Blocks.Add(new BlockUIContainer(new System.Windows.Controls.Border { Height = 1, Background = Brushes.LightGray, Margin = new(0, 10, 0, 10) })); i++;
            }
            else if (ListLine.IsMatch(line))
            {
                var bullet = ListLine.Match(line).Groups[1].Success;
                var list = new System.Windows.Documents.List { MarkerStyle = bullet ? TextMarkerStyle.Disc : TextMarkerStyle.Decimal, Margin = new(0, 3, 0, 10), Padding = new(23, 0, 0, 0) };
                // A list that starts with "3." is numbered from 3, while a leading 0 keeps the
                // default start.
                if (!bullet && int.TryParse(Regex.Match(line.TrimStart(), @"^\d+").Value, out var first) && first > 0) list.StartIndex = first;
                // The list continues only while items are of the same kind, so switching from
                // bullets to numbers starts a new list. Indentation is ignored, so there is no
                // nesting.
                while (i < lines.Length && ListLine.Match(lines[i]) is { Success: true } m && m.Groups[1].Success == bullet)
                {
                    list.ListItems.Add(new ListItem(Paragraph(m.Groups[2].Value, user))); i++;
                }
                document.Blocks.Add(list);
            }
            else if (line.TrimStart().StartsWith(">", StringComparison.Ordinal))
            {
                var quote = new Section { BorderBrush = Brushes.Gray, BorderThickness = new(3, 0, 0, 0), Padding = new(12, 2, 0, 2), Margin = new(0, 8, 0, 10) };
                while (i < lines.Length && lines[i].TrimStart().StartsWith(">", StringComparison.Ordinal)) quote.Blocks.Add(Paragraph(lines[i++].TrimStart()[1..].TrimStart(), user));
                document.Blocks.Add(quote);
            }
            else
            {
                var paragraph = new StringBuilder(line); i++;
                while (i < lines.Length && !string.IsNullOrWhiteSpace(lines[i]) && !Fence.IsMatch(lines[i]) && !Heading.IsMatch(lines[i]) && !Rule.IsMatch(lines[i].Trim()) && !ListLine.IsMatch(lines[i]) && !lines[i].TrimStart().StartsWith(">", StringComparison.Ordinal) && !(i + 1 < lines.Length && Divider.IsMatch(lines[i + 1]))) paragraph.Append('\n').Append(lines[i++]);
                document.Blocks.Add(Paragraph(paragraph.ToString(), user));
            }
        }
        return document;
    }
    static Paragraph Paragraph(string text, bool user)
    {
        var paragraph = new Paragraph { Margin = new(0, 0, 0, 9) };
        var position = 0;
        // Text between token matches is added as plain runs.
        foreach (Match match in Tokens.Matches(text))
        {
            if (match.Index > position) paragraph.Inlines.Add(new Run(text[position..match.Index]));
            var value = match.Value;
            if (value.StartsWith('[') || value.StartsWith("![", StringComparison.Ordinal))
            {
                var split = value.IndexOf("](", StringComparison.Ordinal);
                var label = value[(value[0] == '!' ? 2 : 1)..split];
                var href = value[(split + 2)..^1];
                if (value[0] == '!' && ImageSource(href) is { } img) paragraph.Inlines.Add(new InlineUIContainer(ImageView(img, label)));
                else paragraph.Inlines.Add(Link(label, href, user));
            }
            else if (value.StartsWith("http", StringComparison.Ordinal)) paragraph.Inlines.Add(Link(value, value, user));
            else if (value.StartsWith('`')) paragraph.Inlines.Add(new Run(value[1..^1]) { FontFamily = new("Cascadia Mono, Consolas"), Background = user ? Brushes.DimGray : Brushes.WhiteSmoke });
            else if (value.StartsWith("**", StringComparison.Ordinal) || value.StartsWith("__", StringComparison.Ordinal)) paragraph.Inlines.Add(new Bold(new Run(value[2..^2])));
            else if (value.StartsWith("~~", StringComparison.Ordinal)) paragraph.Inlines.Add(new Run(value[2..^2]) { TextDecorations = TextDecorations.Strikethrough });
            else paragraph.Inlines.Add(new Italic(new Run(value[1..^1])));
            position = match.Index + match.Length;
        }
        if (position < text.Length) paragraph.Inlines.Add(new Run(text[position..]));
        return paragraph;
    }
    static Inline Link(string label, string href, bool user)
    {
        // Only http, https and mailto become hyperlinks; any other href is shown as plain "label
        // (href)" text.
        if (!Uri.TryCreate(href, UriKind.Absolute, out var uri) || uri.Scheme is not ("https" or "http" or "mailto")) return new Run(label + " (" + href + ")");
        var link = new Hyperlink(new Run(label)) { NavigateUri = uri, Foreground = user ? Brushes.LightSkyBlue : Brushes.SteelBlue, ToolTip = href };
        // Marks the event handled and opens the URI through the shell; if that fails, the tooltip
        // tells the user to copy the link from the right-click menu.
        link.RequestNavigate += (_, e) => { e.Handled = true; try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = e.Uri.AbsoluteUri, UseShellExecute = true }); } catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException) { link.ToolTip = "无法打开链接，可右键复制。"; } };
        var menu = new ContextMenu(); var copy = new MenuItem { Header = "复制链接" }; copy.Click += (_, _) => Copy(href); menu.Items.Add(copy); link.ContextMenu = menu;
        return link;
    }
    /// <summary>
    /// Trims the outer pipes, splits on pipes not preceded by a backslash, then unescapes them: "|
    /// a | b\|c |" gives ["a", "b|c"].
    /// </summary>
    static string[] Cells(string line) => Regex.Split(line.Trim().Trim('|'), @"(?<!\\)\|").Select(s => s.Trim().Replace("\\|", "|")).ToArray();
    /// <summary>
    /// Always builds exactly the given number of cells, filling missing ones with empty text and
    /// dropping extras.
    /// </summary>
    static void AddRow(TableRowGroup group, string[] cells, int columns, bool header, bool user)
    {
        var row = new TableRow();
        for (var i = 0; i < columns; i++)
        {
            var cell = new TableCell(Paragraph(i < cells.Length ? cells[i] : "", user)) { BorderBrush = Brushes.LightGray, BorderThickness = new(.5), Padding = new(9, 5, 9, 3) };
            // The header shading is added only for the dark-text style.
            if (header) { cell.FontWeight = FontWeights.SemiBold; if (!user) cell.Background = Brushes.WhiteSmoke; }
            row.Cells.Add(cell);
        }
        group.Rows.Add(row);
    }
    /// <summary>
    /// Builds a card with a header holding the language label and a copy button, placed above a
    /// read-only text box.
    /// </summary>
    static Block Code(string code, string language)
    {
        var dock = new DockPanel();
        var header = new DockPanel { Margin = new(10, 5, 8, 3) };
        var copy = new Button { Content = "复制", Padding = new(7, 3, 7, 3), FontSize = 11.0, HorizontalAlignment = HorizontalAlignment.Right };
        // The button is docked right and added before the label, so the label, as the last child,
        // fills the remaining width.
        copy.Click += (_, _) => Copy(code); DockPanel.SetDock(copy, Dock.Right); header.Children.Add(copy);
        header.Children.Add(new System.Windows.Controls.TextBlock { Text = language, Foreground = Brushes.Gray, VerticalAlignment = VerticalAlignment.Center });
        DockPanel.SetDock(header, Dock.Top); dock.Children.Add(header);
        // Wrapping is off so long lines scroll sideways, and vertical scrolling is disabled so the
        // box grows to the full code height inside the document.
        var text = new System.Windows.Controls.TextBox { Text = code, IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.NoWrap, BorderThickness = new(0), Background = Brushes.Transparent, Foreground = Brushes.Black, FontFamily = new("Cascadia Mono, Consolas"), FontSize = 12.0, Padding = new(12, 6, 12, 12), HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled };
        dock.Children.Add(text);
        var card = new System.Windows.Controls.Border { Child = dock, Background = new SolidColorBrush(Color.FromRgb(240, 240, 237)), CornerRadius = new(7), Margin = new(0, 5, 0, 12) };
        return new BlockUIContainer(card);
    }
    /// <summary>
    /// The clipboard can be held by another process; the resulting ExternalException is swallowed,
    /// so copying then does nothing.
    /// </summary>
    internal static void Copy(string text)
    {
        try { System.Windows.Clipboard.SetText(text); }
        catch (System.Runtime.InteropServices.ExternalException) { }
    }
    internal static System.Windows.Media.Imaging.BitmapSource? ImageSource(string source)
    {
        // Only base64 data:image URIs are accepted. Anything else, or a string longer than 28 MiB,
        // returns null.
        if (!source.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase)) return null;
        var comma = source.IndexOf(','); if (comma < 0 || !source[..comma].EndsWith(";base64", StringComparison.OrdinalIgnoreCase) || source.Length > 28 * 1024 * 1024) return null;
        // The OnLoad cache reads the whole stream during EndInit, so disposing the stream
        // afterwards is fine. The width is read from the header first, and only an image wider
        // than 1600 pixels is decoded down to that width, which limits decoded memory; smaller
        // ones keep their size. Freeze makes the bitmap usable from other threads, and decode
        // errors return null.
        try { using var stream = new MemoryStream(Convert.FromBase64String(source[(comma + 1)..]), false); var width = System.Windows.Media.Imaging.BitmapDecoder.Create(stream, System.Windows.Media.Imaging.BitmapCreateOptions.None, System.Windows.Media.Imaging.BitmapCacheOption.None).Frames[0].PixelWidth; stream.Position = 0; var img = new System.Windows.Media.Imaging.BitmapImage(); img.BeginInit(); img.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad; if (width > 1600) img.DecodePixelWidth = 1600; img.StreamSource = stream; img.EndInit(); img.Freeze(); return img; }
        catch (Exception ex) when (ex is FormatException or IOException or NotSupportedException or ArgumentException) { return null; }
    }
    /// <summary>
    /// Shows the image as a thumbnail button of at most 640 by 360; clicking it opens a modal
    /// preview sized to its owner window.
    /// </summary>
    internal static FrameworkElement ImageView(System.Windows.Media.Imaging.BitmapSource image, string title)
    {
        var thumbnail = new System.Windows.Controls.Image { Source = image, Stretch = System.Windows.Media.Stretch.Uniform, MaxHeight = 360, MaxWidth = 640, HorizontalAlignment = HorizontalAlignment.Left, ToolTip = title };
        // Screen readers get the alt text, or a fixed fallback name when it is empty.
        AutomationProperties.SetName(thumbnail, string.IsNullOrEmpty(title) ? "聊天图片" : title);
        var button = new System.Windows.Controls.Button { Content = thumbnail, Background = Brushes.Transparent, BorderThickness = new(0), Padding = new(0), Margin = new(0, 5, 0, 5) };
        button.Click += (_, _) =>
        {
            var owner = System.Windows.Window.GetWindow(button);
            var vm = owner?.DataContext as MainViewModel;
            // The window is declared before it is assigned so the handler below can capture it.
            Window? preview = null;
            preview = new Window { Title = string.IsNullOrEmpty(title) ? "图片预览" : title, Owner = owner, Width = 900, Height = 700, WindowStartupLocation = WindowStartupLocation.CenterOwner, Content = new ScrollViewer { Content = new System.Windows.Controls.Image { Source = image, Stretch = System.Windows.Media.Stretch.Uniform }, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } };
            System.ComponentModel.PropertyChangedEventHandler detached = (sender, args) =>
            {
                // Runs on every property change and closes the preview once the view model locks,
                // loses authentication, or changes the selected device or conversation.
                if (vm is not null && (vm.Locked || !vm.Authenticated || args.PropertyName is nameof(MainViewModel.SelectedDevice) or nameof(MainViewModel.SelectedConversation)))
                {
                    // Invoke marshals to the preview's thread, and clearing the content releases
                    // the image before closing.
                    preview.Dispatcher.Invoke(() => { preview.Content = null; preview.Close(); });
                }
            };
            if (vm is not null) vm.PropertyChanged += detached;
            // ShowDialog blocks until the preview closes. The finally block unsubscribes so that
            // later view-model changes no longer reach this closed window.
            try { preview.ShowDialog(); }
            finally { if (vm is not null) vm.PropertyChanged -= detached; preview.Content = null; }
        };
        return button;
    }
}
