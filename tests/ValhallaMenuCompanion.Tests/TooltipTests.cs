/*
 * Checks the extra tooltip text read from item_tooltips.txt: all lines keyed to one item are shown
 * together, or one at a time in Random mode. Added cuts the added line out of a tooltip by its
 * TextColor tag, so tests compare only the plugin's part.
 */
using Xunit;

namespace ValhallaMenuCompanion.Tests
{
public class TooltipTests
{
    private const string TwoLines = "SwordIron = Forged in the north.\nSwordIron = Favoured by the jarls.\n";

    [Fact]
    public void SwordIronShowsAllLinesOrOnePerHover()
    {
        using var run = new GameRun().Set("Tooltips", "TextColor", "#112233").Write("item_tooltips.txt", TwoLines).Start();
        string all = run.Do("hover SwordIron");
        Assert.Contains("A sturdy iron blade.", all);
        Assert.Contains("Weight: <color=orange>1.5</color>\n\n<color=#112233>Forged in the north.\nFavoured by the jarls.</color>", all);

        run.Do("set Tooltips.MultipleLines Random");
        string first = Added(run.Do("hover SwordIron"));
        // Within half a second the shown line must stay the same; after a further second it must
        // differ, which with two lines means the other one.
        run.Do("wait 0.5");
        Assert.Equal(first, Added(run.Do("hover SwordIron")));
        run.Do("wait 1");
        string second = Added(run.Do("hover SwordIron"));
        Assert.NotEqual(first, second);
        Assert.Contains(first, TwoLines);
        Assert.Contains(second, TwoLines);
    }

    [Fact]
    public void AppendingTooltipIsLeftAsBuilt()
    {
        ItemDrop.ItemData item;
        string appending;
        using (var run = new GameRun().Write("item_tooltips.txt", TwoLines).Start())
        {
            item = ItemDrop.FindPrefab("SwordIron").m_itemData;
            Assert.Contains("Forged in the north.", ItemDrop.ItemData.GetTooltip(item, 1, false));
            // Both results are taken while the hook is live and compared after the game closes, so
            // the hook must leave the appending case exactly as the game builds it.
            appending = ItemDrop.ItemData.GetTooltip(item, 1, true);
        }
        // Once the game has closed the hook is gone: what the game builds on its own.
        Assert.Equal(ItemDrop.ItemData.GetTooltip(item, 1, true), appending);
    }

    // The one added line in TextColor.
    private static string Added(string tooltip)
    {
        // If the tag is missing, IndexOf gives -1 and start becomes -1 + 15 = 14, so the next
        // assert fails and shows the whole tooltip.
        int start = tooltip.IndexOf("<color=#112233>") + "<color=#112233>".Length;
        Assert.True(start >= "<color=#112233>".Length, tooltip);
        string line = tooltip.Substring(start, tooltip.IndexOf("</color>", start) - start);
        Assert.DoesNotContain("\n", line);
        return line;
    }
}
}
