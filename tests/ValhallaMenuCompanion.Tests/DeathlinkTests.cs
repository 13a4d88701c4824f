/*
 * Runs a game with the Deathlink plug-in installed and checks how the companion restyles
 * Deathlink's death-choice window. The checks read both the show listing and the live objects.
 * Switching the setting off must give Deathlink its own layout back. A second test checks the text
 * helpers on their own. The window's objects are reached through public static fields of a nested
 * type found by reflection, so the first test depends on that type and those field names as they
 * stand.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace ValhallaMenuCompanion.Tests
{
public class DeathlinkTests
{
    /// <summary>
    /// The + joins a nested type to its outer type in a reflection name, and the part after the
    /// comma names the assembly. If the type is not found, Type.GetType gives null, and every call
    /// to Static then fails with a NullReferenceException.
    /// </summary>
    private static readonly Type Ui = Type.GetType("Deathlink.Death.DeathChoices+DeathChoiceUI, Deathlink");

    /// <summary>
    /// GetField with only a name finds public fields, and the null target reads a static one. A
    /// missing field gives null here too, and a wrong T fails the cast.
    /// </summary>
    private static T Static<T>(string field) => (T)Ui.GetField(field).GetValue(null);

    [Fact]
    public void WindowGetsTheSeneaLLookAndGivesItBackWhenTurnedOff()
    {
        using var run = new GameRun().Start();
        run.Do("deathlink");
        var panel = Static<GameObject>("DeathChoicePanel").transform;
        Transform content = Static<GameObject>("ChoicesContent").transform;
        Assert.NotNull(panel.Find("VMC_DL_TitleBar"));
        // Every row under the choices list must carry the added hit button. A row without one
        // fails on the null the null-conditional gives. With no rows at all this check passes
        // without testing anything.
        Assert.All(content.Cast<Transform>(), row => Assert.NotNull(row.Find("VMC_DL_RowHit")?.GetComponent<Button>()));
        string shown = run.Do("show");
        Assert.Contains("image RuleL: SeneaL HGradient", shown);
        // Vanilla changes only the death penalty: the blank sections are hidden.
        Assert.Equal(1, CountOf(shown, "image Plate: SeneaL Card"));

        // A click on the row (not its toggle) picks it and gilds its name.
        Text vanilla = content.Find("Choice Vanilla/ChoiceName").GetComponent<Text>();
        // Vanilla is the pick when the window opens, so the colour read here is the gilded one
        // that the later asserts compare against.
        Color gilt = vanilla.color;
        content.Find("Choice Hardcore/VMC_DL_RowHit").GetComponent<Button>().Press();
        // One frame runs between the press and the listing, so a change applied in a frame update
        // is in place when it is read.
        run.Do("frames 1");
        shown = run.Do("show");
        Assert.Contains("toggle [x]: Hardcore", shown);
        Assert.Equal(gilt, content.Find("Choice Hardcore/ChoiceName").GetComponent<Text>().color);
        Assert.NotEqual(gilt, vanilla.color);
        // With Hardcore picked, the plate count goes from 1 to 5, because its sections are no
        // longer blank.
        Assert.Equal(5, CountOf(shown, "image Plate: SeneaL Card"));
        Assert.Contains("+25% damage taken", shown);

        run.Do("set DeathlinkWindow.Enabled false");
        shown = run.Do("show");
        Assert.Null(panel.Find("VMC_DL_TitleBar"));
        // Only the listing from DeathlinkCanvas onward is searched, so SeneaL text listed before
        // it does not count. If DeathlinkCanvas is missing, IndexOf gives -1 and Substring throws,
        // so the canvas must be listed.
        Assert.DoesNotContain("SeneaL", shown.Substring(shown.IndexOf("DeathlinkCanvas")));
        Assert.DoesNotContain("VMC_DL_RowHit", shown);
        // Deathlink's own texts are back where it put them.
        Assert.Same(panel, Static<Component>("DeathPenaltyDescription").transform.parent);
        // Carriage returns are removed so the two lines match with either line ending.
        Assert.Contains("text: Combat Modifiers\n  text: +25% damage taken", shown.Replace("\r", ""));
        Assert.Contains("button: Select", shown);
        // The rows and their check boxes too: size, place, look and transition.
        Transform hardcore = content.Find("Choice Hardcore");
        Toggle toggle = hardcore.GetComponentInChildren<Toggle>();
        Assert.Equal(new Vector2(200f, 36f), ((RectTransform)hardcore).sizeDelta);
        Assert.Equal(36f, hardcore.GetComponent<LayoutElement>().preferredHeight);
        // The toggle sits 80 to the left of the row's anchor, and the name takes 150 of the row's
        // 200 width.
        Assert.Equal(new Vector2(-80f, 0f), ((RectTransform)toggle.transform).anchoredPosition);
        Assert.Equal(Selectable.Transition.ColorTint, toggle.transition);
        Assert.Null(((Image)toggle.targetGraphic).sprite);
        Assert.Equal(new Color(0.3f, 0.9f, 0.3f), toggle.graphic.color);
        Assert.Equal(new Vector2(18f, 18f), toggle.graphic.rectTransform.sizeDelta);
        Assert.Equal(new Vector2(150f, 36f), ((RectTransform)hardcore.Find("ChoiceName")).sizeDelta);
    }

    /// <summary>
    /// Counts lines that contain part, not occurrences: two on one line count once.
    /// </summary>
    private static int CountOf(string text, string part) => text.Split('\n').Count(l => l.Contains(part));

    [Fact]
    public void TextRulesStripTagsKeepLiteralBracketsAndClampTheScale()
    {
        // The cases show what counts as a tag here. <color=...>, </color> and <#...> are removed,
        // while a bracket around nothing, around text opening with a digit, or across a line break
        // stays.
        Assert.Equal("+25% damage", DeathlinkText.StripRichText("<color=#FF6666>+25%</color> damage"));
        Assert.Equal("gold", DeathlinkText.StripRichText("<#FFCC33>gold"));
        // A '<' that does not open a tag stays as written.
        foreach (string literal in new[] { "a < b", "<>", "I <3 you", "<3>", "</>", "</3>", "<b\n>x" })
            Assert.Equal(literal, DeathlinkText.StripRichText(literal));
        Assert.Equal("", DeathlinkText.StripRichText(null));

        // A text is blank when nothing but whitespace is left once tags are stripped. <3> is kept
        // as text, so it is not blank.
        Assert.True(DeathlinkText.IsBlank(null));
        Assert.True(DeathlinkText.IsBlank(" \n"));
        Assert.True(DeathlinkText.IsBlank("<color=red> </color>"));
        Assert.False(DeathlinkText.IsBlank("<3>"));

        // The scale is held between 0.8 and 2.2. NaN or an infinity gives 1.4 instead of being
        // clamped to an end. The asserts compare floats exactly.
        Assert.Equal(2.2f, DeathlinkText.ClampScale(3f));
        Assert.Equal(0.8f, DeathlinkText.ClampScale(0.5f));
        Assert.Equal(1.7f, DeathlinkText.ClampScale(1.7f));
        Assert.Equal(1.4f, DeathlinkText.ClampScale(float.NaN));
        Assert.Equal(1.4f, DeathlinkText.ClampScale(float.PositiveInfinity));
    }
}
}
