/*
 * Builds a time-limited discount from a server offer and formats it for display. FromOffer checks
 * the offer's two price pairs and parses its start and end times, returning null if any check
 * fails; Price, Percent, Savings and Badge then read the prices it copied. SelectOffers keeps one
 * offer per id. NextBoundary finds the next start or end time after now, so a caller knows when
 * the active set can change. CatalogMatches checks stored properties against the catalog's regular
 * prices.
 */
using System;
using System.Globalization;
using System.Linq;
using caa;

namespace Torrinex
{
	[Serializable] public sealed class ShopSpecialProperties
	{
		public string kind, itemId, referenceObservedAt;
		public OddmentPrices regularPrices;
	}
	/// <summary>Time-windowed discount whose prices come from a server offer.</summary>
	public sealed class ShopSpecial
	{
		public OddmentPrices Current { get; private set; }
		public OddmentPrices Regular { get; private set; }
		public DateTimeOffset StartsAt { get; private set; }
		public DateTimeOffset EndsAt { get; private set; }
		public bool Active(DateTimeOffset now) => now >= StartsAt && now < EndsAt;
		/// <summary>
		/// A currency whose regular price is 0 must stay at 0. Otherwise the discounted price must
		/// lie between 1 and the regular price, so regular 100 with current 0 fails.
		/// </summary>
		static bool Normal(int regular, int current) => regular == 0 ? current == 0 : current > 0 && current <= regular;
		/// <summary>
		/// At least one currency must actually drop, so regular 100/50 with current 100/50 is
		/// rejected even though each pair is Normal.
		/// </summary>
		public static bool ValidPrices(OddmentPrices regular, OddmentPrices current) => regular != null && current != null && regular.earned >= 0 && regular.paid >= 0
			&& Normal(regular.earned, current.earned) && Normal(regular.paid, current.paid) && (current.earned < regular.earned || current.paid < regular.paid);
		/// <summary>
		/// Needs the matching kind and item, stored regular prices equal to the catalog's, and a
		/// parseable reference time strictly before the start.
		/// </summary>
		public static bool CatalogMatches(ShopSpecialProperties p, string itemId, OddmentPrices catalog, OddmentPrices current, DateTimeOffset start) => p?.kind == eei.bks() && p.itemId == itemId &&
			catalog != null && p.regularPrices?.earned == catalog.earned && p.regularPrices.paid == catalog.paid && DateTimeOffset.TryParse(p.referenceObservedAt, out var observed)
			&& observed < start && ValidPrices(catalog, current);
		public static ShopSpecial FromOffer(OnlineOddmentOffer offer)
		{
			DateTimeOffset s, e;
			// Free claims, invalid prices, unparseable times and empty or inverted windows (start
			// >= end) all give null. The prices are copied into new objects.
			return offer == null || offer.freeClaim || !ValidPrices(offer.regularPrices, offer.prices) || !DateTimeOffset.TryParse(offer.startsAt, out s) || !DateTimeOffset.TryParse(offer.endsAt, out e) || s >= e ? null : new ShopSpecial
			{
				Current = new OddmentPrices { earned = offer.prices.earned, paid = offer.prices.paid },
				Regular = new OddmentPrices { earned = offer.regularPrices.earned, paid = offer.regularPrices.paid }, StartsAt = s, EndsAt = e
			};
		}
		public int Price(bool sparks) => sparks ? Current.paid : Current.earned;
		public int RegularPrice(bool sparks) => sparks ? Regular.paid : Regular.earned;
		/// <summary>
		/// A regular price of 0 gives 0 rather than dividing by zero. For example, regular 200 and
		/// current 150 gives 25.
		/// </summary>
		public decimal Percent(bool sparks) => RegularPrice(sparks) <= 0 ? 0m : 100m * (RegularPrice(sparks) - Price(sparks)) / RegularPrice(sparks);
		/// <summary>
		/// If the rounded percentage is 0.0 but the price still drops, for example from 10000 to
		/// 9999, the absolute difference is shown with a currency suffix instead.
		/// </summary>
		public string Savings(bool sparks) => Math.Round(Percent(sparks), 1) == 0m && RegularPrice(sparks) > Price(sparks) ? eei.zk() + (RegularPrice(sparks) - Price(sparks)).ToString(eei.Bf()) + eei.Bq() + (sparks ? eei.bkt() : eei.bkT()) : eei.zk() + Math.Round(Percent(sparks), 1).ToString(eei.zK(), CultureInfo.InvariantCulture) + eei.BV();
		/// <summary>
		/// Uses the smaller discount of the two currencies, floored. A currency with a regular
		/// price of 0 counts as 100 so it never wins. For example, 25% and 12.5% give 12.
		/// </summary>
		public string Badge { get { var percent = (int)Math.Floor(Math.Min(Regular.earned > 0 ? Percent(false) : 100m, Regular.paid > 0 ? Percent(true) : 100m)); return percent <= 0 ? eei.bkU() : percent.ToString() + eei.bku(); } }
		public static bool OfferActive(OnlineOddmentOffer offer, DateTimeOffset now) => offer != null && DateTimeOffset.TryParse(offer.startsAt, out var s)
			&& DateTimeOffset.TryParse(offer.endsAt, out var e) && s < e && now >= s && now < e;
		/// <summary>
		/// Within each id, an active offer is preferred, then one FromOffer accepts. Remaining ties
		/// keep source order because LINQ ordering is stable.
		/// </summary>
		public static OnlineOddmentOffer[] SelectOffers(System.Collections.Generic.IEnumerable<OnlineOddmentOffer> source, DateTimeOffset now)
			=> source.GroupBy(o => o.id).Select(g => g.OrderByDescending(o => OfferActive(o, now)).ThenByDescending(o => FromOffer(o) != null).First()).ToArray();
		/// <summary>
		/// Unparseable times become 0 and are dropped with every other time not after now. Returns
		/// 0 when nothing is left.
		/// </summary>
		public static long NextBoundary(System.Collections.Generic.IEnumerable<OnlineOddmentOffer> source, DateTimeOffset now)
			=> source.SelectMany(o => new[] { o.startsAt, o.endsAt }).Select(s => DateTimeOffset.TryParse(s, out var t) ? t.ToUnixTimeMilliseconds() : 0).Where(t => t > now.ToUnixTimeMilliseconds()).DefaultIfEmpty(0).Min();
	}
}
