/*
 * Checks the tooltip on each option button. Title, body and title colour come from the pickup in
 * the current language, and they follow a language change. Text from handlers on
 * ChoiceExtensionApi.CandidateText is appended on a new line. A fragment that is too long,
 * unbalanced or uses a tag outside the allowed set is left out and logged. The theory lists which
 * rich-text fragments TooltipFragment.IsBalanced accepts and which it refuses.
 */
using System;
using System.Linq;
using RoR2;
using RoR2.UI;
using UnityEngine;
using Xunit;

namespace ThreeChoiceChests.Tests
{
    // Job 8: candidate tooltips.
    public class TooltipTests
    {
        private static TooltipProvider FirstTooltip(PickupPickerPanel panel)
        {
            // Uses the tooltip of button 0, counting active buttons only.
            return panel.GetComponentsInChildren<MPButton>(false)[0].GetComponent<TooltipProvider>();
        }

        [Fact]
        public void Each_option_shows_its_name_colour_and_short_text_in_the_current_language()
        {
            Play.Start();
            CharacterMaster owner = Play.Player();
            Play.Buy(owner, Play.Chest1, Play.Item("Syringe"));
            // Two chests queue two choices, and each drop override shows up as option 0, as the
            // title checks show.
            Play.Buy(owner, Play.Chest1, Play.Item("ScrapWhite"));
            PickupPickerPanel panel = Play.WaitForPanel();
            Frames.Step();
            TooltipProvider tooltip = FirstTooltip(panel);
            Assert.Equal("Soldier's Syringe", tooltip.overrideTitleText);
            Assert.Equal("Increase attack speed.", tooltip.overrideBodyText);
            // The title uses the dark tier-1 colour, the tier Syringe belongs to.
            Assert.Equal((Color)ColorCatalog.GetColor(ColorCatalog.ColorIndex.Tier1ItemDark), tooltip.titleColor);
            Assert.True(tooltip.enabled);

            Language.SetCurrentLanguage("zh-CN");
            Frames.Step();
            Assert.Equal("士兵的注射器", tooltip.overrideTitleText);
            // The language change takes effect on the next frame without rebuilding the panel.
            Assert.StartsWith("<style=cIsDamage>攻击速度</style>", tooltip.overrideBodyText);

            panel.GetComponentsInChildren<MPButton>(false)[0].Press();
            panel = Play.WaitForPanel();
            Frames.Step();
            Assert.Equal("物品废料（白色）", FirstTooltip(panel).overrideTitleText);
            // Under zh-CN the scrap title is translated while the expected body text stays in
            // English.
            Assert.Equal("Used by printers.", FirstTooltip(panel).overrideBodyText);
        }

        [Fact]
        public void Extension_text_is_appended_and_a_fragment_out_of_bounds_is_left_out_and_logged_once()
        {
            // Each handler receives a CandidateTooltipContext. This one prints the candidate
            // index, so option 0 expects "bonus 0" and option 2 expects "bonus 2".
            Func<CandidateTooltipContext, string> bonus = context => "<color=#FF8800>bonus " + context.Candidate.Index + "</color>";
            // 1025 characters is out of bounds, so this fragment is left out.
            Func<CandidateTooltipContext, string> tooLong = context => new string('x', 1025);
            Func<CandidateTooltipContext, string> unbalanced = context => "<b>open";
            Func<CandidateTooltipContext, string> unknown = context => "<blink>x</blink>";
            // CandidateText is a static event, so handlers are added before the plugin loads and
            // removed in finally so they do not reach later tests.
            ChoiceExtensionApi.CandidateText += tooLong;
            ChoiceExtensionApi.CandidateText += bonus;
            ChoiceExtensionApi.CandidateText += unbalanced;
            ChoiceExtensionApi.CandidateText += unknown;
            try
            {
                Play.Start();
                Play.Buy(Play.Player(), Play.Chest1, Play.Item("Syringe"));
                PickupPickerPanel panel = Play.WaitForPanel();
                Frames.Step(5);
                // Only the bonus fragment survives, so the body is the base text, a newline, then
                // the bonus text.
                Assert.Equal("Increase attack speed.\n<color=#FF8800>bonus 0</color>", FirstTooltip(panel).overrideBodyText);
                Assert.EndsWith("\n<color=#FF8800>bonus 2</color>", panel.GetComponentsInChildren<MPButton>(false)[2].GetComponent<TooltipProvider>().overrideBodyText);
                // Three handlers fail across three buttons, yet there are 3 log lines, not 9, so
                // each failing handler is logged once.
                Assert.Equal(3, Play.Logged("[Choice Extension] CandidateText:"));
            }
            finally
            {
                ChoiceExtensionApi.CandidateText -= tooLong;
                ChoiceExtensionApi.CandidateText -= bonus;
                ChoiceExtensionApi.CandidateText -= unbalanced;
                ChoiceExtensionApi.CandidateText -= unknown;
            }
        }

        [Theory]
        [InlineData("plain text > with a stray bracket", true)]
        [InlineData("<b><i>nested</i></b><br/>line", true)]
        [InlineData("<color=#FF8800CC>x</color><mark=\"red\">y</mark><size=1.5>z</size><size=120%>w</size>", true)]
        [InlineData("<style=cIsDamage>x</style>", true)]
        [InlineData("<b><i>crossed</b></i>", false)]
        [InlineData("</b>", false)]
        [InlineData("<b>open", false)]
        [InlineData("<b", false)]
        [InlineData("<color=#FF88>x</color>", false)]
        [InlineData("<color=pink>x</color>", false)]
        [InlineData("<size=big>x</size>", false)]
        [InlineData("<style>x</style>", false)]
        [InlineData("<b=1>x</b>", false)]
        [InlineData("<color=red>x</color=red>", false)]
        [InlineData("<link=x>y</link>", false)]
        public void Fragments_pass_only_with_allowed_well_formed_and_balanced_rich_text(string fragment, bool allowed)
        {
            // A lone ">" in plain text passes, and nested tags pass only if closed in reverse
            // order. A closer with no opener, an unclosed tag or "<b" without ">" fails. Colour
            // accepts "#FF8800CC" but not four hex digits or a name. Size takes a number or a
            // percent, style needs a value, b takes none, closing tags carry no value, and link is
            // refused.
            Assert.Equal(allowed, TooltipFragment.IsBalanced(fragment));
        }
    }
}
