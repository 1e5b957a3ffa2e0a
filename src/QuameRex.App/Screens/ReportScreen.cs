/*
 * Builds a correction form with name, email, page URL and message fields. Each field's change
 * callback writes into a field of the instance, so the values survive later rebuilds. The first
 * Build prefills the URL from what the player holds. Send joins all the values into a prefilled
 * mailto link and passes it to Shell.OpenUrl.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using QuameRex.App.Ui;
using QuameRex.Core;
using static QuameRex.Core.Media;

namespace QuameRex.App.Screens;

/// <summary>Report correction — composes a prefilled email (subject/body query params).</summary>
public sealed class ReportScreen : Screen
{
    /// <summary>
    /// Guards the URL prefill so it runs once and later rebuilds keep the user's edits.
    /// </summary>
    private bool started;
    private string name = "", email = "", url = "", message = "";

    public ReportScreen(Shell shell) : base(shell) { }

    public override UIElement Build()
    {
        if (!started)
        {
            started = true;
            // A Recitation gives its surah page and an Ayah gives surah plus verse. Anything else,
            // including null when nothing is loaded, leaves the URL empty.
            url = Player.State.Media switch
            {
                Recitation r => Content.SurahUrl(L, r.Number),
                Media.Ayah a => Content.SurahUrl(L, a.Surah, a.Verse),
                _ => "",
            };
        }

        Button? send = null;
        var body = new StackPanel
        {
            Spacing = 10,
            Children =
            {
                Kit.PageHero("RECITATIONS.EXAMPLE", T("ui.report"), T("ui.mailNote")),
                Kit.Field(name, T("ui.name"), v => name = v),
                Kit.Field(email, "Email", v => email = v),
                Kit.Field(url, "URL", v => url = v),
                Kit.Field(message, T("ui.report"), v => { message = v; if (send is not null) send.IsEnabled = v.Trim().Length > 0; }, multiline: true, height: 180),
            },
        };
        // Initial state comes from the stored message, so a rebuild keeps it. A message of "  "
        // trims to length 0, which leaves the button disabled.
        send = Kit.DarkButton(T("ui.sendCorrection"), Send, Ic.Send, message.Trim().Length > 0);
        body.Children.Add(send);
        body.Children.Add(Kit.Muted(T("ui.mailNote")));
        return Kit.Page(body, new Thickness(18, 4, 18, 40));
    }

    private void Send()
    {
        var text = $"Name: {name}\nEmail: {email}\nURL: {url}\nApp: {HomeScreen.Version} · Windows {Environment.OSVersion.Version}\n\n{message}";
        // Percent-encoding keeps newlines and any '&' in the text from breaking the query.
        Shell.OpenUrl("mailto:contact@recitations.example?subject=" + Uri.EscapeDataString("QuameRex correction") +
                      "&body=" + Uri.EscapeDataString(text));
    }
}
