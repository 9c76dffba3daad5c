/*
 * Checks that SignalProcessor.UpdateMessageInJson turns two differently laid-out signals into JSON
 * with the expected side, symbol, entry, stop loss and take profits, and returns null for plain
 * chat text.
 */
using Newtonsoft.Json.Linq;
using Xunit;

namespace BraleTro.Tests
{
    public class SignalProcessorTests
    {
        /// <summary>
        /// In the second case, the text after "SELL EUR/USD" is "Entry", not a price, so
        /// EntryAfterHeader fails and EntryLabel reads 1.0850 instead.
        /// </summary>
        [Theory]
        [InlineData("XAUUSD BUY 2350 SL 2340 TP1 2360 TP2 2370", "BUY", "XAUUSD", 2350, 2340, new[] { 2360.0, 2370.0 })]
        [InlineData("SELL EUR/USD\nEntry: 1.0850\nStop Loss: 1.0900\nTake Profit: 1.0800", "SELL", "EUR/USD", 1.085, 1.09, new[] { 1.08 })]
        public void A_signal_becomes_one_json_object(string text, string side, string symbol, double entry, double stopLoss, double[] takeProfits)
        {
            var signal = JObject.Parse(new SignalProcessor().UpdateMessageInJson(text));
            Assert.Equal(side, (string)signal["Signal"]!);
            Assert.Equal(symbol, (string)signal["Symbol"]!);
            Assert.Equal(entry, (double)signal["Entry"]!);
            Assert.Equal(stopLoss, (double)signal["StopLoss"]!);
            Assert.Equal(takeProfits, signal["TakeProfits"]!.ToObject<double[]>());
        }

        [Fact]
        public void Plain_text_gives_null()
        {
            Assert.Null(new SignalProcessor().UpdateMessageInJson("Good morning traders, markets open soon"));
        }
    }
}
