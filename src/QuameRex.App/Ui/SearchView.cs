/*
 * Builds a full-screen search panel: a close button and search field above a scrolling results
 * list that Update rebuilds for each query. Hits come from SearchIndex.Find for the model's locale
 * and are grouped under headers. Tapping a hit, or submitting the field to take the first hit,
 * passes its route to onOpen.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using QuameRex.Core;
using System;
using System.Linq;

namespace QuameRex.App.Ui
{
    public sealed class SearchView
    {
        Shell s;
        Action<string> onOpen;
        Action onClose;
        TextBox? box;
        readonly StackPanel results;

        public SearchView(Shell shell, Action<string> onOpen, Action onClose)
        {
            s = shell; this.onOpen = onOpen; this.onClose = onClose;
            results = new StackPanel { Spacing = 0 };
        }
        Strings S => s.Model.Strings;

        public UIElement Build()
        {
            // The submit action reads box when it runs, after the assignment below, and does
            // nothing when the query has no hits.
            var (field, input) = Kit.SearchField("", Update, S["ui.searchPlaceholder"],
                () => { var first = SearchIndex.Find(box!.Text, s.Model.Locale).FirstOrDefault(); if (first != null) onOpen(first.Route); });
            box = input;
            var bar = Kit.Row(4, Kit.IconButton(Ic.ArrowBack, S["a11y.close"], onClose, Theme.P.Text, 24, box: 44), Kit.W(field));
            bar.Margin = new Thickness(8);
            var scroll = new ScrollViewer { Content = Kit.Margin(results, 12, 0, 12, 24), HorizontalScrollMode = ScrollMode.Disabled };
            var grid = new Grid { MaxWidth = 760 };
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            grid.Children.Add(bar); Grid.SetRow(scroll, 1); grid.Children.Add(scroll);
            var backdrop = new Grid { Background = Theme.B(Theme.P.Paper), Children = { grid, } };
            // Runs Update once, so the panel opens with the tips instead of an empty list.
            Update("");
            // Focus is requested on Loaded because an element not yet in the visual tree cannot
            // take focus.
            box!.Loaded += (_, _) => box.Focus(FocusState.Programmatic);
            return Motion.Rise(backdrop);
        }
        void Update(string query)
        {
            results.Children.Clear();
            // A blank or whitespace-only query shows example chips, and tapping a chip writes its
            // text into the box.
            if (query.Trim().Length == 0)
            {
                var tips = Kit.Chips(new[] { "2:255", "Al-Kahf", "36", "Alafasy", "الملك" }.Select(t => Kit.Chip(t, false, () => box!.Text = t)), 8, false);
                results.Children.Add(Kit.Margin(Kit.Col(8, Kit.Eyebrow(S["app.searchTips"]), tips), 12, 12, 12, 12));
                return;
            }
            var hits = SearchIndex.Find(query, s.Model.Locale);
            if (hits.Count == 0) { results.Children.Add(Kit.EmptyState(S["ui.noResults"], Ic.SearchOff, null)); return; }
            string? g = null;
            foreach (var h in hits)
            {
                // A header is added whenever Group differs from the previous hit's group, so hits
                // of one group must be adjacent to share a header. Any group not named here gets
                // the learn label.
                if (h.Group != g)
                {
                    g = h.Group;
                    var label = g == "verse" ? S["ui.verse"] : g == "surahs" ? S["ui.surahs"] : g == "reciters" ? S["ui.reciters"] : S["ui.learn"];
                    results.Children.Add(Kit.Margin(Kit.Eyebrow(label, Theme.P.Muted), 12, 14, 12, 4));
                }
                var route = h.Route;
                // Arabic text, when present, uses size 15 for reciters and 20 otherwise. A null
                // Detail or Arabic leaves that slot empty.
                var row = Kit.Row(8, Kit.W(Kit.Col(0, Kit.Text(h.Label, Ty.TitleS, Theme.P.Text, 1), h.Detail is null ? null : Kit.Muted(h.Detail, Ty.BodyS, 1))),
                    h.Arabic is null ? null : Kit.Arabic(h.Arabic, h.Group == "reciters" ? 15 : 20, null));
                results.Children.Add(Kit.Tap(row, () => onOpen(route), h.Label, padding: new(12, 11, 12, 11)));
            }
        }
    }
}
