/*
 * Builds one information page, chosen by the kind string given at construction. Build switches on
 * that string: the privacy and licence kinds use localised text and a fixed credit list, and any
 * other kind is looked up as a site page and drawn from its blocks and links. If the lookup finds
 * nothing, the page shows a not-found message instead. Every variant is wrapped by Kit.Page with
 * the same margins, and every link row opens its address through Shell.OpenUrl.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using QuameRex.App.Ui;
using QuameRex.Core;

namespace QuameRex.App.Screens;

/// <summary>A simple text page: privacy, licenses, or a site page such as contact.</summary>
public sealed class StaticScreen : Screen
{
    /// <summary>
    /// Set once in the constructor; Build reads it on every call.
    /// </summary>
    private readonly string kind;
    public StaticScreen(Shell shell, string kind) : base(shell) { this.kind = kind; }

    public override UIElement Build()
    {
        var body = new StackPanel { Spacing = 10 };
        switch (kind)
        {
            case "app-privacy":
                body.Children.Add(Kit.PageHero("QuameRex", T("app.privacyTitle")));
                // Paragraph keys are numbered 1 to 6 inclusive, so i = 1 reads "app.privacy1"; a
                // seventh paragraph needs a higher bound.
                for (var i = 1; i <= 6; i++) body.Children.Add(Kit.Text(T($"app.privacy{i}"), Ty.BodyL));
                body.Children.Add(Kit.LinkRow(T("ui.privacy") + " — recitations.example",
                    () => Shell.OpenUrl(Content.Url(L, "/privacy"))));
                break;
            case "licenses":
                body.Children.Add(Kit.PageHero("QuameRex", T("app.licenses")));
                body.Children.Add(Kit.Text(T("app.licensesText"), Ty.BodyM));
                // Each entry pairs a label with an absolute address that is opened as it stands,
                // without passing through Content.Url.
                var rows = new[]
                {
                    ("KFGQPC Uthmanic Script Hafs — King Fahd Glorious Quran Printing Complex",
                        "https://qurancomplex.gov.sa"),
                    ("Amiri — SIL Open Font License 1.1", "https://github.com/aliftype/amiri"),
                    ("Manrope — SIL Open Font License 1.1", "https://github.com/googlefonts/manrope"),
                    ("Material Icons — Apache License 2.0", "https://github.com/google/material-design-icons"),
                    ("Quran Tajweed renderer (MMoneer) — Apache License 2.0", "https://www.apache.org/licenses/LICENSE-2.0"),
                    ("Windows App SDK, WinUI 3, .NET — MIT License", "https://github.com/microsoft/WindowsAppSDK"),
                    ("Quran.com API (Tajweed, Mushaf layout)", "https://quran.com"),
                    ("MP3Quran (recitations, radio)", "https://mp3quran.net"),
                    ("Islamic Network CDN (verse audio)", "https://alquran.cloud"),
                };
                // The foreach variable is new on each pass, so each row's lambda opens its own
                // address.
                foreach (var (label, url) in rows)
                    body.Children.Add(Kit.LinkRow(label, () => Shell.OpenUrl(url)));
                break;
            default:
                var page = Content.StaticPage(L, kind);
                // Null means no page exists for this kind in language L.
                if (page is null)
                {
                    body.Children.Add(Kit.Text(T("errors.notFoundText"), Ty.BodyM, color: Theme.P.Muted));
                    // Leaving the switch here still lets the message be wrapped and returned.
                    break;
                }
                body.Children.Add(Kit.PageHero("RECITATIONS.EXAMPLE", page.Title));
                // Blocks of kind "h2" become titles; every other kind is shown as body text.
                foreach (var block in page.Blocks)
                    body.Children.Add(Kit.Text(block.Text, block.Kind == "h2" ? Ty.TitleL : Ty.BodyL));
                // Null Links counts as no links. A leading '/' marks a site path that Content.Url
                // resolves for language L, such as "/about"; any other address opens unchanged.
                foreach (var link in page.Links ?? new List<Link>())
                    body.Children.Add(Kit.LinkRow(link.Text, () => Shell.OpenUrl(
                        link.Url.StartsWith('/') ? Content.Url(L, link.Url) : link.Url)));
                // Only the contact page gets the mail button, after its links.
                if (kind == "contact")
                    body.Children.Add(Kit.DarkButton("contact@recitations.example",
                        () => Shell.OpenUrl("mailto:contact@recitations.example"), Ic.Send, true));
                break;
        }
        return Kit.Page(body, new Thickness(18, 4, 18, 40));
    }
}
