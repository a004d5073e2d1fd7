// Phone stand-in: the phone's screen, as text. Walks the page shown now (title, toolbar, then its
// visual tree) and lists what a person sees and can touch; list items are made from the list's
// ItemTemplate with their binding context, as the platform would, and kept so taps reach them.
using System.Collections;
using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;

namespace PhoneStandIn;

/// <summary>One thing on the screen: its printed line, its name and text for finding it.</summary>
public sealed class ScreenNode
{
    /// <summary>
    /// Reads the page shown now back as text lines that the host prints for show and searches for
    /// tap, type, pick and draw. Unlike a device it draws nothing. After navigation, flyout and
    /// tabbed pages are resolved, a page that is not a ContentPage adds only its title and toolbar
    /// lines.
    /// </summary>
    public object Element { get; init; }
    public string Line { get; init; }
    public string Name { get; init; }
    public string Text { get; init; }
}

sealed class Screen
{
    // Item views made for each list, per item, so the same views are shown and tapped.
    readonly ConditionalWeakTable<object, Dictionary<object, View>> _itemViews = new();

    public static Page CurrentPage(Application app)
    {
        var root = app?.Windows.FirstOrDefault()?.Page ?? app?.MainPage;
        if (root == null) return null;
        var page = root.Navigation.ModalStack.LastOrDefault() ?? (root is Shell shell ? shell.CurrentPage : root);
        while (true)
        {
            if (page is NavigationPage nav && nav.CurrentPage != null) page = nav.CurrentPage;
            else if (page is FlyoutPage flyout && flyout.Detail != null) page = flyout.Detail;
            else if (page is TabbedPage tabs && tabs.CurrentPage != null) page = tabs.CurrentPage;
            else return page;
        }
    }

    public List<ScreenNode> Walk(Page page)
    {
        var nodes = new List<ScreenNode>();
        if (page == null) return nodes;
        nodes.Add(new ScreenNode { Element = page, Line = $"screen: {(string.IsNullOrEmpty(page.Title) ? "" : page.Title + " ")}({page.GetType().Name})" });
        var toolbar = page.ToolbarItems.ToList();
        if (toolbar.Count > 0)
        {
            nodes.Add(new ScreenNode { Line = "toolbar: " + string.Join(" ", toolbar.Select(t => $"[{ToolbarText(t)}{(t.IsEnabled ? "" : " disabled")}]")) });
            foreach (var t in toolbar) nodes.Add(new ScreenNode { Element = t, Name = NameOf(t), Text = ToolbarText(t) });
        }
        if (page is ContentPage content) Visit(content.Content, "  ", nodes);
        return nodes;
    }

    static string ToolbarText(ToolbarItem t) => t.Text ?? (t.IconImageSource is FileImageSource f ? "icon " + f.File : "icon");

    void Visit(Element element, string indent, List<ScreenNode> nodes)
    {
        if (element == null) return;
        if (element is VisualElement { IsVisible: false }) return;
        var name = NameOf(element);
        string Named(string kind) => name == null ? kind : $"{kind} {name}";
        void Add(string line, string text = null) =>
            nodes.Add(new ScreenNode { Element = element, Line = indent + line, Name = name, Text = text });
        var tap = Tappable(element) ? " (tap)" : "";
        var off = element is VisualElement { IsEnabled: false } ? " [disabled]" : "";

        switch (element)
        {
            case Label label:
                var text = LabelText(label);
                if (!string.IsNullOrWhiteSpace(text) || tap != "") Add($"{Named("label")}: {Flat(text)}{tap}", text);
                return;
            case Button button:
                Add($"{Named("button")}: {Flat(button.Text)}{off}", button.Text);
                return;
            case ImageButton imageButton:
                var source = SourceText(imageButton.Source);
                Add($"{Named("imagebutton")}: {source}{off}", source);
                return;
            case Entry entry:
                Add($"{Named("entry")}: {Flat(entry.Text)}{(string.IsNullOrEmpty(entry.Placeholder) ? "" : $" (placeholder: {entry.Placeholder})")}{off}", entry.Text);
                return;
            case Editor editor:
                Add($"{Named("editor")}: {Flat(editor.Text)}{(string.IsNullOrEmpty(editor.Placeholder) ? "" : $" (placeholder: {editor.Placeholder})")}{off}", editor.Text);
                return;
            case SearchBar search:
                Add($"{Named("search")}: {Flat(search.Text)}{off}", search.Text);
                return;
            case Picker picker:
                var selected = picker.SelectedIndex >= 0 && picker.SelectedIndex < picker.Items.Count ? picker.Items[picker.SelectedIndex] : "(none)";
                Add($"{Named("picker")}{(string.IsNullOrEmpty(picker.Title) ? "" : $" \"{picker.Title}\"")}: {selected} | items: {string.Join(", ", picker.Items)}{off}");
                return;
            case Switch toggle:
                Add($"{Named("switch")}: {(toggle.IsToggled ? "on" : "off")}{off}");
                return;
            case CheckBox check:
                Add($"{Named("checkbox")}: {(check.IsChecked ? "checked" : "unchecked")}{off}");
                return;
            case RadioButton radio:
                Add($"{Named("radio")}: {radio.Content} {(radio.IsChecked ? "(selected)" : "")}{off}", radio.Content?.ToString());
                return;
            case Image image:
                var file = SourceText(image.Source);
                Add($"{Named("image")}: {file}{tap}", file);
                return;
            case ActivityIndicator busy:
                if (busy.IsRunning) Add($"{Named("busy")}");
                return;
            case ItemsView items:
                VisitItems(items, items.ItemsSource, items.ItemTemplate, indent, nodes, Named(items is CarouselView ? "carousel" : "list"),
                    items is CarouselView carousel ? carousel.Position : -1, items.EmptyView);
                return;
            case ListView list:
                VisitItems(list, list.ItemsSource, list.ItemTemplate, indent, nodes, Named("list"), -1, null);
                return;
        }

        if (element.GetType().GetMethod("DrawStroke") != null)
        {
            var lines = element.GetType().GetProperty("Lines")?.GetValue(element) as ICollection;
            Add($"{Named("drawing")}: {lines?.Count ?? 0} strokes");
            return;
        }
        if (tap != "") Add($"{Named("tappable")}{tap}");
        else if (name != null && element is not Layout && element is not ContentView && element is not ScrollView && element is not Border)
            Add($"{Named("view")} ({element.GetType().Name})");

        foreach (var child in ((IVisualTreeElement)element).GetVisualChildren())
            if (child is Element e) Visit(e, indent, nodes);
    }

    void VisitItems(Element list, IEnumerable source, DataTemplate template, string indent, List<ScreenNode> nodes, string header, int current, object empty)
    {
        var items = source?.Cast<object>().ToList() ?? new List<object>();
        nodes.Add(new ScreenNode { Element = list, Line = $"{indent}{header}: {items.Count} items", Name = NameOf(list) });
        if (items.Count == 0 && empty != null)
        {
            if (empty is Element view) Visit(view, indent + "  ", nodes);
            else nodes.Add(new ScreenNode { Line = $"{indent}  {Flat(empty.ToString())}", Text = empty.ToString() });
        }
        var views = _itemViews.GetOrCreateValue(list);
        var made = new Dictionary<object, View>(ReferenceEqualityComparer.Instance);
        // A real CollectionView or ListView on Android makes views only for the items scrolled
        // into sight and reuses them. Here every item gets its own view and is listed, however
        // long the list is.
        for (int i = 0; i < items.Count; i++)
        {
            var item = items[i];
            if (!views.TryGetValue(item, out var view)) view = MakeItemView(list, template, item);
            made[item] = view;
            nodes.Add(new ScreenNode { Element = view, Line = $"{indent}  item {i + 1}:{(i == current ? " (shown)" : "")}" });
            if (view != null) Visit(view, indent + "    ", nodes);
            else nodes.Add(new ScreenNode { Line = $"{indent}    {Flat(item?.ToString())}", Text = item?.ToString() });
        }
        views.Clear();
        foreach (var pair in made) views[pair.Key] = pair.Value;
    }

    static View MakeItemView(Element list, DataTemplate template, object item)
    {
        if (template is DataTemplateSelector selector) template = selector.SelectTemplate(item, list);
        if (template == null) return null;
        var content = template.CreateContent();
        var view = content as View ?? (content as ViewCell)?.View;
        if (content is TextCell cell)
            view = new VerticalStackLayout { Children = { new Label { Text = cell.Text }, new Label { Text = cell.Detail } } };
        if (view == null) return null;
        if (content is Cell c) { c.BindingContext = item; c.Parent = list; }
        view.BindingContext = item;
        if (view.Parent == null) view.Parent = list;
        return view;
    }

    public static string NameOf(Element element)
    {
        if (!string.IsNullOrEmpty(element.StyleId)) return element.StyleId;
        // x:Name: look the element up in the name scopes above it.
        for (var e = element; e != null; e = e.Parent)
        {
            if (NameScope.GetNameScope(e) is NameScope scope && NameScopeNames(scope) is { } names)
                foreach (var pair in names)
                    if (ReferenceEquals(pair.Value, element)) return pair.Key;
        }
        return null;
    }

    static readonly FieldInfo NamesField = typeof(NameScope).GetFields(BindingFlags.Instance | BindingFlags.NonPublic)
        .FirstOrDefault(f => typeof(IDictionary<string, object>).IsAssignableFrom(f.FieldType));

    static IDictionary<string, object> NameScopeNames(NameScope scope) => NamesField?.GetValue(scope) as IDictionary<string, object>;

    public static bool Tappable(Element element) =>
        element is View view && view.GestureRecognizers.OfType<TapGestureRecognizer>().Any();

    public static string LabelText(Label label) =>
        label.FormattedText != null ? string.Concat(label.FormattedText.Spans.Select(s => s.Text)) : label.Text;

    static string SourceText(ImageSource source) => source switch
    {
        FileImageSource f => f.File,
        UriImageSource u => u.Uri?.ToString(),
        null => "(none)",
        _ => source.GetType().Name.Replace("ImageSource", "") + " image",
    };

    static string Flat(string text) => (text ?? "").Replace("\r", "").Replace("\n", " / ").Trim();
}
