/*
 * Checks RulesPagination.WrapAndPaginate, whose arguments are the text, lines per page, characters
 * per line and whether to balance pages. The tests cover cutting overlong words, spreading lines
 * over even pages, and where blank lines are kept.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace ValhallaMenuCompanion.Tests
{
public class RulesPaginationTests
{
    [Fact]
    public void AWordLongerThanALineIsCut()
    {
        string word = new string('x', 120);
        var pages = RulesPagination.WrapAndPaginate("Read this: " + word + " end", 15, 52, false);
        // The 120-character word is cut at 52 into pieces of 52, 52 and 16, and the last piece
        // keeps room for " end". The four lines fit on one page.
        Assert.Equal(new[] { "Read this:", new string('x', 52), new string('x', 52), new string('x', 16) + " end" },
            pages.Single().Split('\n'));
    }

    [Fact]
    public void BalancedSpreadsLinesOverFewerEvenPages()
    {
        // The worked numbers of BeginRulesViewer at scale 1.5: 21 lines balanced, 15 plain.
        string text = string.Join("\n", Enumerable.Range(1, 40).Select(i => "Rule " + i));
        List<string> balanced = RulesPagination.WrapAndPaginate(text, 21, 78, true);
        List<string> plain = RulesPagination.WrapAndPaginate(text, 15, 78, false);
        // Balanced, 40 lines need two pages of up to 21, so each page gets 20. Plain pages fill
        // 15, 15 and then the remaining 10.
        Assert.Equal(new[] { 20, 20 }, balanced.Select(p => p.Split('\n').Length));
        Assert.Equal(new[] { 15, 15, 10 }, plain.Select(p => p.Split('\n').Length));
        Assert.Empty(RulesPagination.WrapAndPaginate(" \r\n ", 15, 78, false));
    }

    [Fact]
    public void BlankLinesAreKeptInsideButNotAroundOrAtAPageStart()
    {
        // Lines break at \r\n, \r and \n alike. Leading and trailing blank lines are dropped, and
        // with three lines a page the blank lines inside are kept.
        var pages = RulesPagination.WrapAndPaginate("\r\n\r\nOne\r\n\r\nTwo\rThree\n\nFour\n\n", 3, 52, false);
        Assert.Equal(new[] { "One\n\nTwo", "Three\n\nFour" }, pages);
    }
}
}
