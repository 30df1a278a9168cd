/*
 * Checks Logic's text clean-up, line joining and picture scaling against tables of inputs and
 * expected outputs.
 */
using System.Collections.Generic;
using BravoRia;
using Xunit;

namespace BravoRia.Tests
{
    public class LogicTests
    {
        /// <summary>
        /// null gives an empty string; spaces next to Japanese text, brackets or marks go; ′
        /// between digits becomes a comma; - or 一 after katakana becomes ー; "1 ,6000" stays as it
        /// is.
        /// </summary>
        [Theory]
        [InlineData(null, "")]
        [InlineData("日 本 語 の 文 字", "日本語の文字")]
        [InlineData("読みます ?", "読みます?")]
        [InlineData("[ 日本", "[日本")]
        [InlineData("11 で動く", "11で動く")]
        [InlineData("値 (円 ) です", "値(円)です")]
        [InlineData("1′600 円", "1,600円")]
        [InlineData("1 ,6000", "1 ,6000")]
        [InlineData("カ-ドとカ一ド", "カードとカード")]
        [InlineData("OK カ-", "OK カー")]
        public void CleanJaFollowsItsRules(string line, string expected)
        {
            Assert.Equal(expected, Logic.CleanJa(line));
        }

        /// <summary>
        /// Empty lines are dropped in both modes; in one line, Japanese parts join with nothing,
        /// Latin parts with a space, and "inter-" then "face" join into "interface".
        /// </summary>
        [Fact]
        public void JoinKeepsLinesOrMakesOne()
        {
            var lines = new List<string> { "日本語の", "", "文字です", "inter-", "face and", "more" };
            Assert.Equal(string.Join(System.Environment.NewLine, "日本語の", "文字です", "inter-", "face and", "more"),
                         Logic.Join(lines, false));
            Assert.Equal("日本語の文字です interface and more", Logic.Join(lines, true));
        }

        /// <summary>
        /// For example, 800 × 400 under 1000 gives 1000 / 800 = 1.25; 100 × 50 gives 3 under 1000
        /// but 2 under 200; 6000 wide stays at 1.
        /// </summary>
        [Theory]
        [InlineData(400, 300, 10000, 2f)]
        [InlineData(800, 400, 1000, 1.25f)]
        [InlineData(6000, 100, 1000, 1f)]
        [InlineData(100, 50, 1000, 3f)]
        [InlineData(100, 50, 200, 2f)]
        public void ScaleEnlargesWithinTheLimit(int w, int h, int maxDim, float expected)
        {
            Assert.Equal(expected, Logic.Scale(w, h, maxDim));
        }
    }
}
