using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace BraleTro
{
    /// <summary>
    /// Reads a trade signal such as "XAUUSD BUY 2350 SL 2340 TP1 2360 TP2 2370": BUY or SELL, the
    /// symbol (an upper-case word such as XAUUSD, EUR/USD or US30 next to the side), the entry price,
    /// the stop loss and one or more take profits.
    /// </summary>
    public class SignalProcessor
    {
        private const string Price = @"(?<price>\d+(?:\.\d+)?)";
        private const string Symbol = @"(?-i:(?!(?:BUY|SELL|LIMIT|STOP|NOW|ENTRY|PRICE)\b)(?<symbol>[A-Z][A-Z0-9]{2,9}(?:/[A-Z]{3})?))";

        private static readonly Regex Header = new(
            $@"\b(?:(?<side>BUY|SELL)(?:\s+(?:LIMIT|STOP|NOW))*\s+{Symbol}|{Symbol}\s+(?<side>BUY|SELL))\b",
            RegexOptions.IgnoreCase);

        // The entry is the price right after the header ("BUY XAUUSD @ 2350"), else a labelled one.
        private static readonly Regex EntryAfterHeader = new($@"\G(?:\s+(?:LIMIT|STOP|NOW))*\s*[:@-]?\s*{Price}", RegexOptions.IgnoreCase);
        private static readonly Regex EntryLabel = new($@"(?:\bENTRY(?:\s*PRICE)?|\bPRICE|@|\bAT\b)\s*[:=@-]?\s*{Price}", RegexOptions.IgnoreCase);
        private static readonly Regex StopLoss = new($@"\b(?:SL|STOP\s*LOSS)\s*[:=@-]?\s*{Price}", RegexOptions.IgnoreCase);
        private static readonly Regex TakeProfit = new(
            $@"\b(?:TP|TAKE\s*PROFIT)\s*\d*\s*[:=@-]\s*{Price}|\b(?:TP|TAKE\s*PROFIT)\d*\s+{Price}",
            RegexOptions.IgnoreCase);

        /// <summary>
        /// Returns the signal as one JSON object, or null when the message is not a whole signal.
        /// </summary>
        public string UpdateMessageInJson(string message)
        {
            var header = Header.Match(message);
            var stopLoss = StopLoss.Match(message);
            var takeProfits = TakeProfit.Matches(message).Select(ParsePrice).ToList();
            if (!header.Success || !stopLoss.Success || takeProfits.Count == 0)
            {
                return null;
            }

            var entry = EntryAfterHeader.Match(message, header.Index + header.Length);
            if (!entry.Success)
            {
                entry = EntryLabel.Match(message);
            }
            if (!entry.Success)
            {
                return null;
            }

            return JsonConvert.SerializeObject(new
            {
                Signal = header.Groups["side"].Value.ToUpperInvariant(),
                Symbol = header.Groups["symbol"].Value,
                Entry = ParsePrice(entry),
                StopLoss = ParsePrice(stopLoss),
                TakeProfits = takeProfits
            });
        }

        private static decimal ParsePrice(Match match) =>
            decimal.Parse(match.Groups["price"].Value, CultureInfo.InvariantCulture);
    }
}
