using System;
using UnityEngine;

namespace Torrinex
{
	/// <summary>Hides a scene card once its special is no longer active in server time.</summary>
	public sealed class ShopSpecialTag : MonoBehaviour
	{
		public ShopSpecial special;
		public Func<DateTimeOffset> Now;
		/// <summary>
		/// The card is only ever hidden here, never shown again, and only when both special and Now
		/// are set.
		/// </summary>
		void Update() { if(special != null && Now != null && !special.Active(Now())) gameObject.SetActive(false); }
	}
}
