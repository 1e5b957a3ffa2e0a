/*
 * Shows achievement feedback on an overlay grid. An XP gain appears at once as a chip for 1.4
 * seconds. Other celebrations are queued and shown one at a time as a card with confetti for 4.2
 * seconds. Show calls Next only when the showing flag is clear. Each card's timer removes the card
 * and calls Next, which clears the flag once the queue is empty.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using QuameRex.Core;
using System;
using System.Collections.Generic;

namespace QuameRex.App.Ui
{
    // Badge / level / goal celebrations are queued so two never overlap, and are
    // announced the moment they happen (assertive live region).
    public sealed class Celebrations
    {
        Shell s;
        Grid layer;
        public Celebrations(Shell shell, Grid layer) { s = shell; this.layer = layer; }
        Strings S => s.Model.Strings;

        readonly Queue<Celebration> pending = new();
        bool showing;
        int burst;

        public void Show(Celebration c)
        {
            // XP gains bypass the queue, so a chip can appear while a card is up.
            if (c is Celebration.XpGain xp) { Xp(xp.Xp); return; }
            pending.Enqueue(c);
            if (!showing) Next();
        }

        void Xp(int xp)
        {
            var chip = Kit.Capsule(new Border
            {
                Background = Theme.B(Theme.P.Gold400),
                Padding = new Thickness(12, 5, 12, 5),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 20, 170),
                Child = Kit.Text(S.Get("play.xpGain", ("xp", xp)), Ty.BodyS, Kit.GoldInk, 1, null, 3),
            });
            layer.Children.Add(Motion.Rise(chip));
            After(1.4, () => layer.Children.Remove(chip));
        }

        /// <summary>
        /// Uses a one-shot timer from the shell's dispatcher queue, so the action runs on that
        /// queue's thread.
        /// </summary>
        void After(double seconds, Action action)
        {
            var t = s.Queue.CreateTimer();
            t.Interval = TimeSpan.FromSeconds(seconds);
            t.IsRepeating = false;
            t.Tick += (_, _) => action();
            t.Start();
        }

        void Next()
        {
            // The flag is set before anything is shown, so Show calls that arrive meanwhile only
            // enqueue.
            if (!pending.TryDequeue(out var c)) { showing = false; return; }
            showing = true;
            var locale = s.Model.Locale;
            var title = c switch
            {
                Celebration.BadgeUnlocked _ => S["play.badgeUnlocked"],
                Celebration.LevelUp lv => S.Get("play.levelUp", ("level", lv.Level)),
                Celebration.GoalReached _ => S["play.goalReached"],
                Celebration.SurahMemorized sm => S.Get("play.surahMemorized", ("name", Content.SurahName(locale, sm.Surah))),
                _ => "",
            };
            // Badges and goals take their glyph and tone from Ic.Badge, while memorized surahs and
            // any other type use the fallback pair.
            var (glyph, tone) = c switch
            {
                Celebration.BadgeUnlocked b => Ic.Badge(b.Badge),
                Celebration.LevelUp => (Ic.Star, Tone.Amber),
                Celebration.GoalReached => Ic.Badge("goal"),
                _ => (Ic.Trophy, Tone.Amber),
            };
            // Only badges get a detail line, built as "name · desc" from that badge's string keys.
            var detail = c is Celebration.BadgeUnlocked b2 ? S["badges." + b2.Badge + ".name"] + " · " + S["badges." + b2.Badge + ".desc"] : null;

            burst++;
            var confetti = Motion.Confetti(burst, s.ContentWidth, s.ContentHeight);
            layer.Children.Add(confetti);
            var card = new Border
            {
                Background = Theme.B(Theme.P.Card),
                BorderBrush = Theme.B(Theme.P.Gold400),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(26),
                Padding = new Thickness(18, 14, 18, 14),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(16, 70, 16, 0),
                MaxWidth = 560,
                Child = Kit.Row(14, Kit.IconTile(glyph, tone, 54), Kit.W(Kit.Col(0, Kit.Text(title, Ty.TitleM, null, 0), detail is null ? null : Kit.Muted(detail, Ty.BodyS, 0)))),
            };
            // The assertive live setting, named with the title plus any detail, makes screen
            // readers announce the card right away.
            AutomationProperties.SetLiveSetting(card, AutomationLiveSetting.Assertive);
            AutomationProperties.SetName(card, detail is null ? title : title + ". " + detail);
            layer.Children.Add(card);
            Motion.Pop(card, 1.05);
            // Removes the card and its confetti together, then Next shows the following item or
            // ends the chain.
            After(4.2, () => { layer.Children.Remove(card); layer.Children.Remove(confetti); Next(); });
        }
    }
}
