/*
 * The names the kit styles by: Ty picks a row of Kit's type ramp (styles Kit.Spec does not list
 * take its last arm), and Tone picks a colour family from Tones.
 */
namespace QuameRex.App.Ui;

/// <summary>A style of the type ramp; see Kit.Spec.</summary>
public enum Ty
{
    Display, HeadlineL, HeadlineM, HeadlineS, TitleL, TitleM, TitleS,
    BodyL, BodyM, BodyS, LabelL, LabelM, LabelS,
    Title4, HeadingS, MetaS, EyebrowS, Caption,
}

/// <summary>A colour family; its shades are in Tones.</summary>
public enum Tone { Emerald, Sky, Amber, Violet, Rose, Orange, Slate, Neutral }
