/*
 * Tests Localization and BadWord, which both keep static word tables. Parallel runs are turned off
 * for the whole assembly because these and other test classes share static state. Localization is
 * cleared before each test. BadWord cannot be cleared, so its words build up across tests.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using XUBadWord;
using Xunit;
using ZenriNor;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class LocalizationTests
    {
        public LocalizationTests()
        {
            // xUnit makes a new instance per test, so this runs before each one.
            Localization.Clear();
        }

        [Fact]
        public void TranslateTakesTheLongestWordAndClearEmptiesTheTable()
        {
            Localization.AddWord("hello", "你好");
            Localization.AddWord("hello world", "你好世界");

            // "hello world" wins over its prefix "hello", and the lone "hello" still matches.
            Assert.Equal("say 你好世界, 你好!", Localization.Translate("say hello world, hello!"));

            Localization.Clear();
            Assert.Equal("hello", Localization.Translate("hello"));
        }

        [Fact]
        public void TranslateBacksOffToTheLongestAddedWord()
        {
            // "ab" and "bc" link a-b-c, though "abc" was never added.
            Localization.AddWord("ab", "X");
            Localization.AddWord("bc", "Y");

            // "abc" becomes "ab" → X plus "c", "aabd" becomes "a" + X + "d", and "bbc" becomes "b"
            // + Y.
            Assert.Equal("Xc", Localization.Translate("abc"));
            Assert.Equal("aXd", Localization.Translate("aabd"));
            Assert.Equal("bY", Localization.Translate("bbc"));
        }

        [Fact]
        public void TranslateMatchesEscapedWordsAndKeepsQuotes()
        {
            Localization.AddWord("a\\tb", "T");

            // The escaped word "a\\tb" matches a real tab, while quotes and CRLF pass through
            // unchanged.
            Assert.Equal("T", Localization.Translate("a\tb"));
            Assert.Equal("say \"a\"\r\n", Localization.Translate("say \"a\"\r\n"));
        }

        [Fact]
        public void ToBinaryReadsBackIntoTheTableAndToJsonListsWords()
        {
            Localization.AddWord("hi", "嗨");

            var table = (Dictionary<char, Hashtable>)new BinaryFormatter().Deserialize(new MemoryStream(Localization.ToBinary()));

            Assert.Equal("嗨", table['i']["hi"]);
            // The 'i' entry reached from 'h' is expected to be the very Hashtable held under 'i'.
            Assert.Same(table['i'], table['h']['i']);
            Assert.Contains("\"hi\":\"嗨\"", Localization.ToJson());
        }

        class OldLabel { }

        [ReplaceComponent(typeof(OldLabel))]
        class NewLabel { }

        [Fact]
        public void ReplaceComponentAttributeNamesTheReplacedType()
        {
            Assert.Equal(typeof(OldLabel), typeof(NewLabel).GetCustomAttribute<ReplaceComponentAttribute>().ReplaceType);
        }
    }

    // BadWord keeps one static list with no way to clear it, so each test adds words of its own.
    public class BadWordTests
    {
        [Fact]
        public void ReplaceMasksEachCharacterOfAListedWord()
        {
            BadWord.AddWord("darn");
            BadWord.AddWord("darned");

            // Each character becomes '*', so "darned" gives six stars and "darn" gives four.
            Assert.Equal("you ****** ****!", BadWord.Replace("you darned darn!"));
        }

        [Fact]
        public void ReplaceBacksOffToAListedWordAndKeepsTheRest()
        {
            // "fo" and "oxy" link f-o-x-y, though "fox" was never added.
            BadWord.AddWord("fo");
            BadWord.AddWord("oxy");
            BadWord.AddWord("q");

            // "fo" uses up the o, so "oxy" cannot match in "foxyzq" and only q is masked. In
            // "ooxy" the first o is kept.
            Assert.Equal("**x", BadWord.Replace("fox"));
            Assert.Equal("**xyz*", BadWord.Replace("foxyzq"));
            Assert.Equal("o***", BadWord.Replace("ooxy"));
        }

        [Fact]
        public void HasTellsWhetherAListedWordIsInTheText()
        {
            BadWord.AddWord("heck");
            BadWord.AddWord("ugh");

            Assert.True(BadWord.Has("what the heck"));
            // "hugh" holds "ugh". In the last check no listed word appears as one unbroken run.
            Assert.True(BadWord.Has("hugh"));
            Assert.False(BadWord.Has("hec k, uh"));
        }

        [Fact]
        public void ToBinaryReadsBackAndToJsonListsWords()
        {
            BadWord.AddWord("meh");

            var table = (Dictionary<char, Hashtable>)new BinaryFormatter().Deserialize(new MemoryStream(BadWord.ToBinary()));

            // BadWord stores "0" as the value of each word.
            Assert.Equal("0", table['h']["meh"]);
            Assert.Contains("\"meh\":\"0\"", BadWord.ToJson());
        }
    }
}
