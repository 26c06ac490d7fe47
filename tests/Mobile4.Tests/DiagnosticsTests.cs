/*
 * Checks the diagnostic helpers: UI event logging by mapped id, a fixed-size ring buffer,
 * splitting a log text into ordered dictionary pairs, and making file names from text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DebugInfoBackend;
using Mobile4.Utils;
using Xunit;

namespace Mobile4.Tests
{
    public class DiagnosticsTests
    {
        [Fact]
        public void KnownEventIsLoggedUnderItsIdAndUnknownAsFF()
        {
            var logger = UILogger.Instance;
            logger.LogUIEvent(DateTime.Now, logger.GetMappingTable().getByUIEvent("BaseActivity.OnResume"));
            // A mapped event ends the buffer text with its id; an unknown name is logged as 0xFF.
            Assert.EndsWith("|0x00;", logger.GetEventBuffer().ToString());

            logger.LogUIEvent(DateTime.Now, logger.GetMappingTable().getByUIEvent("No.Such.Event"));
            Assert.EndsWith("|0xFF;", logger.GetEventBuffer().ToString());
        }

        [Fact]
        public void RingBufferKeepsTheNewestEntriesWhenFull()
        {
            var buffer = new RingBuffer();
            buffer.InitBuffer(3);
            foreach (var entry in new[] { "a", "b", "c", "d", "e" })
            {
                // With room for three entries, the five pushes overwrite a and b.
                buffer.PushDataOverwrite(entry);
            }

            Assert.True(buffer.isFull());
            Assert.Equal("c;d;e;", buffer.ToString());
            // PushData refuses a full buffer, unlike PushDataOverwrite; PullData then takes the
            // oldest entry.
            Assert.Throws<InvalidOperationException>(() => buffer.PushData("f"));
            Assert.Equal("c", buffer.PullData());
        }

        [Fact]
        public void LogIsSplitIntoOrderedKeyValuePairs()
        {
            // 300 characters: the first pair gets 122 for the key and 125 for the value, and the
            // last 53 become a key with an empty value.
            string log = new string('k', 122) + new string('v', 125) + new string('x', 53);

            Dictionary<string, string> pairs = log.StoreInDict();

            Assert.Equal(2, pairs.Count);
            // Keys carry a two-digit index and '#', so ordering by key and dropping those three
            // characters restores the text.
            Assert.Equal(new string('v', 125), pairs["00#" + new string('k', 122)]);
            Assert.Equal("", pairs["01#" + new string('x', 53)]);
            Assert.Equal(log, string.Concat(pairs.OrderBy(p => p.Key).Select(p => p.Key.Substring(3) + p.Value)));
            // 4941 is one more than twenty full pairs of 247 characters.
            Assert.Throws<ArgumentException>(() => new string('a', 4941).StoreInDict());
        }

        [Fact]
        public void FileNameKeepsLettersAndSpacesAndReplacesForbiddenCharacters()
        {
            Assert.Equal("Report 2024_ draft_v2_", "Report 2024: draft/v2?".ToFileName());
            Assert.Equal("Cafe", "Café".ToFileName());
            // Umlauts and ß are spelled out, while other accents are dropped.
            Assert.Equal("Mueller Strasse", "Müller Straße".ToFileName());
        }
    }
}
