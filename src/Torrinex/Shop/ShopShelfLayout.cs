using System.Collections.Generic;
using UnityEngine;

namespace Torrinex
{
	/// <summary>Catalog item bound to one 4x2 page.</summary>
	public sealed class ShopShelfTile
	{
		public Oddment item;
		public int page;
		public Rect bounds;
	}
	/// <summary>Pure shelf geometry: reusable widgets cannot collide, overlap, or reach a neighbour.</summary>
	public static class ShopShelfLayout
	{
		public const float ArtHeight = 104f;
		/// <summary>Nonoverlapping tiles with art and detail held together in one card.</summary>
		public static List<ShopShelfTile> Build(IEnumerable<Oddment> source)
		{
			var result = new List<ShopShelfTile>();
			foreach(var item in source)
			{
				// Each page holds 8 slots in 4 columns and 2 rows. For example, index 13 gives
				// page 1 and slot 5, which is column 1, row 1 at (316, 204).
				int index = result.Count, slot = index % 8;
				result.Add(new ShopShelfTile
				{
					item = item,
					page = index / 8,
					bounds = new Rect(slot % 4 * 316f, slot / 4 * 204f, 300f, 188f)
				});
			}
			return result;
		}
	}
}
