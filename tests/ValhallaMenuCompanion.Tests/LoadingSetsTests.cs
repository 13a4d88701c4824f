/*
 * Tests the pure helpers of LoadingSets. These are the shuffle deck, which deals each image name
 * once per round and persists through FormatDecks and ParseDecks; the sequential or random next
 * index; the choice between a context's own list and the main one; and the slideshow timing.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace ValhallaMenuCompanion.Tests
{
public class LoadingSetsTests
{
    [Fact]
    public void ShuffleDealsEveryNameOnceAndSurvivesARestart()
    {
        var names = new List<string> { "a.png", "b.png", "c.png", "d.png", "e.png" };
        // A fixed seed keeps the deals the same on every run.
        var random = new System.Random(7);
        var deck = new LoadingSets.ShuffleDeck();
        var dealt = new List<string> { names[deck.Next(names, random)], names[deck.Next(names, random)] };

        // Mid-round the deck goes through the file, as across a game restart.
        var decks = new Dictionary<string, LoadingSets.ShuffleDeck> { { "default", deck } };
        // Saved under default, the deck is found under DEFAULT after the round trip, so deck names
        // are not matched by exact case.
        deck = LoadingSets.ParseDecks(LoadingSets.FormatDecks(decks))["DEFAULT"];
        for (int i = 0; i < 3; i++) dealt.Add(names[deck.Next(names, random)]);
        // Two deals before the round trip and three after it cover all five names exactly once.
        Assert.Equal(names, dealt.OrderBy(n => n));

        // The next round does not open with the name that closed this one.
        Assert.NotEqual(dealt[4], names[deck.Next(names, random)]);

        // A vanished name is not dealt again; a new one joins the round in progress.
        names.Remove(dealt[4]);
        names.Add("f.png");
        var rest = new List<string>();
        // After the swap the list again holds five names. One was dealt at the check above, so the
        // four left come out distinct and include the new name.
        for (int i = 0; i < 4; i++) rest.Add(names[deck.Next(names, random)]);
        Assert.Contains("f.png", rest);
        Assert.DoesNotContain(dealt[4], rest);
        Assert.Equal(4, rest.Distinct().Count());
        // An empty list gives -1 rather than an index.
        Assert.Equal(-1, deck.Next(new List<string>(), random));
    }

    [Fact]
    public void SequentialNextIndexWraps()
    {
        var random = new System.Random(1);
        // Sequential mode steps on from the current index and wraps: -1 gives 0, and 2 of 3 gives
        // 0. A count of zero gives -1.
        Assert.Equal(0, LoadingSets.NextIndex(3, -1, true, random));
        Assert.Equal(2, LoadingSets.NextIndex(3, 1, true, random));
        Assert.Equal(0, LoadingSets.NextIndex(3, 2, true, random));
        Assert.Equal(-1, LoadingSets.NextIndex(0, 2, true, random));
        Assert.InRange(LoadingSets.NextIndex(3, 0, false, random), 0, 2);
    }

    [Fact]
    public void ChooseFallsBackToTheMainListExceptForTeleport()
    {
        var main = new List<string> { "main.png" };
        var own = new List<string> { "join.png" };
        var empty = new List<string>();
        Assert.Same(own, LoadingSets.Choose(LoadingContext.Join, own, main));
        // An empty own list falls back to the main list, except for teleport, which gets null.
        // Null also comes back when both lists are empty.
        Assert.Same(main, LoadingSets.Choose(LoadingContext.Respawn, empty, main));
        Assert.Null(LoadingSets.Choose(LoadingContext.Teleport, empty, main));
        Assert.Null(LoadingSets.Choose(LoadingContext.Join, empty, empty));
        Assert.Equal(LoadingContext.Join, LoadingSets.ContextForSpawn(true));
        Assert.Equal("respawn", LoadingSets.FolderFor(LoadingSets.ContextForSpawn(false)));
    }

    [Fact]
    public void SlideshowWaitsAtLeastThreeSecondsAndNeedsTwoImages()
    {
        // Zero or less turns the slideshow off as 0, and positive values below 3 are raised to 3.
        Assert.Equal(0f, LoadingSets.SlideSeconds(0f));
        Assert.Equal(0f, LoadingSets.SlideSeconds(-5f));
        Assert.Equal(3f, LoadingSets.SlideSeconds(1f));
        Assert.Equal(20f, LoadingSets.SlideSeconds(20f));
        // With 20 seconds and two images, a gap of 19.5 between the third and fourth arguments is
        // not yet due and exactly 20 is. One image or a zero interval is not due even with a gap
        // of 50.
        Assert.False(LoadingSets.SlideDue(20f, 2, 10f, 29.5f));
        Assert.True(LoadingSets.SlideDue(20f, 2, 10f, 30f));
        Assert.False(LoadingSets.SlideDue(20f, 1, 10f, 60f));
        Assert.False(LoadingSets.SlideDue(0f, 5, 10f, 60f));
    }
}
}
