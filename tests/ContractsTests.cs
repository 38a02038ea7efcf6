/*
 * Checks the run-receipt contract. One sample receipt must parse, validate, write back byte for
 * byte and hash to the SHA-256 of its own text, while single edits to it are refused with the bad
 * field named. The JSON parser must refuse input that can be read two ways, canonical output must
 * have one spelling per document, and a ledger must answer each run once.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using NorvaLor.Contracts;
using Xunit;

namespace NorvaLor.Tests
{
    public class ContractsTests
    {
        /// <summary>
        /// Keys are in ordinal order at every level with no spaces, so this text is already
        /// canonical; the tests below build bad receipts by Replace on substrings that occur only
        /// once here.
        /// </summary>
        const string Receipt = "{\"bailed\":false,\"bankedScore\":1200,\"bestCombo\":300,\"buildId\":\"dev+1\",\"challengeId\":\"challenge.main-street.feed\","
            + "\"checkpoints\":[{\"atMs\":4000,\"id\":\"zone.a\"}],\"clock\":\"ticks\",\"courseId\":\"course.main-street\",\"elapsedMs\":61000,\"finished\":true,"
            + "\"flags\":{\"autopilot\":false,\"batch\":false,\"editor\":false,\"replay\":false,\"testSwitch\":false,\"tuned\":false},"
            + "\"functionalLayoutHash\":\"00112233445566ff\",\"functionalLayoutVersion\":1,\"receiptVersion\":1,\"rulesHash\":\"0123456789abcdef\","
            + "\"rulesVersion\":1,\"runId\":\"0123456789abcdef0123456789abcdef\"}";

        [Fact]
        public void ReceiptRoundTripsByteForByteAndMalformedIsRefused()
        {
            var r = RunReceipt.Parse(Receipt);
            Assert.Empty(r.Validate());
            Assert.Equal(Receipt, r.Canonical());
            Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(Receipt))), r.ContentHash());

            Assert.Equal("clock", Assert.Throws<ContractException>(() => RunReceipt.Parse(Receipt.Replace("ticks", "Ticks"))).Field);
            // 61001 is one past elapsedMs 61000, so this checkpoint falls after the run ends.
            Assert.Equal("checkpoints[0].atMs", Assert.Throws<ContractException>(() => RunReceipt.Parse(Receipt.Replace("4000", "61001"))).Field);
            Assert.Equal("extra", Assert.Throws<ContractException>(() => RunReceipt.Parse(Receipt.Replace("{\"bailed\"", "{\"extra\":1,\"bailed\""))).Field);
            var named = new Problems();
            Check.Text(named, "displayName", "Main Street \U0001F3C2", 1, 64);
            Assert.Empty(named);
        }

        /// <summary>
        /// The inputs are a trailing comma, a repeated key, a leading zero, negative zero, a
        /// fraction, a lone surrogate escape and a second top-level value; each can be read more
        /// than one way.
        /// </summary>
        [Theory]
        [InlineData("{\"a\":1,}")]
        [InlineData("{\"a\":1,\"a\":2}")]
        [InlineData("[01]")]
        [InlineData("-0")]
        [InlineData("1.5")]
        [InlineData("\"\\ud800\"")]
        [InlineData("1 2")]
        public void ParserRefusesWhatHasTwoReadings(string text)
        {
            Assert.Throws<JsonParseException>(() => JsonParser.Parse(text));
        }

        [Fact]
        public void OneDocumentHasOneCanonicalSpelling()
        {
            var v = JsonParser.Parse(" { \"b\" : \"\\/\\u0041\\u001F\\n\", \"B\":[ 1 , -20 ,true,null,{}] } ");
            Assert.Equal("{\"B\":[1,-20,true,null,{}],\"b\":\"/A\\u001f\\n\"}", JsonWriter.Canonical(v));
            Assert.True(v.CanonicallyEquals(JsonParser.Parse(v.ToString())));
        }

        [Fact]
        public void LedgerAnswersOneRunOnce()
        {
            var ledger = new ReceiptLedger();
            var first = ledger.Submit(JsonParser.Parse(Receipt));
            Assert.Equal(ReceiptStatus.Accepted, first.Status);
            // The receipt id is the first 32 hex digits of the content hash.
            Assert.Equal(RunReceipt.Parse(Receipt).ContentHash().Substring(0, 32), first.ReceiptId);
            var again = ledger.Submit(JsonParser.Parse(Receipt));
            Assert.Equal((ReceiptStatus.Duplicate, first.ReceiptId, 1), (again.Status, again.ReceiptId, again.BoardRevision));
            Assert.Equal(ReceiptReasons.RunIdReused, ledger.Submit(JsonParser.Parse(Receipt.Replace("1200", "9000"))).Reason);
            // The flagged copy also gets a new runId, so RunIdReused cannot be its answer; its
            // rejection leaves BoardRevision at 1.
            var flagged = ledger.Submit(JsonParser.Parse(Receipt.Replace("\"autopilot\":false", "\"autopilot\":true").Replace("0123456789abcdef0123", "ffffffffffffffff0123")));
            Assert.Equal((ReceiptStatus.Rejected, 1), (flagged.Status, ledger.BoardRevision));
        }
    }
}
