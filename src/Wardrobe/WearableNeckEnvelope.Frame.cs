using System.Globalization;
using UnityEngine;

namespace Torrinex
{
	public sealed partial class WearableNeckEnvelope
	{
		/// <summary>A point of the fitting space back in the envelope's frame.</summary>
		Vector3 A(Vector3 point) => fitToFrame.MultiplyPoint3x4(point);

		/// <summary>The turn of the wearing region's fitting space within the frame (identity without a region).</summary>
		public Quaternion FittingRotation => fitToFrame.rotation;

		/// <summary>
		/// Identity of everything a binding fitted to this envelope depends on: the measured neck geometry,
		/// the fitting space, and the wrap, support and drape of the wearable.
		/// </summary>
		public string BindingSignature(float wrapRadius, float supportRadius, bool drape)
		{
			if (profileGeometry == null) profileGeometry = IdentityHash();
			var rotation = FittingRotation;
			var origin = fitToFrame.GetColumn(3);
			return string.Join(":", profileGeometry,
				wrapRadius.ToString("R", CultureInfo.InvariantCulture), supportRadius.ToString("R", CultureInfo.InvariantCulture),
				drape ? "1" : "0",
				rotation.x.ToString("R", CultureInfo.InvariantCulture), rotation.y.ToString("R", CultureInfo.InvariantCulture),
				rotation.z.ToString("R", CultureInfo.InvariantCulture), rotation.w.ToString("R", CultureInfo.InvariantCulture),
				origin.x.ToString("R", CultureInfo.InvariantCulture), origin.y.ToString("R", CultureInfo.InvariantCulture),
				origin.z.ToString("R", CultureInfo.InvariantCulture));
		}
	}
}
