using UnityEngine;

namespace Torrinex
{
    public enum TimeOfDay { Dawn, Day, Dusk, Night, Morning = Dawn, Noon = Day, GoldenHour = Dusk }

    // Lighting look for one time of day.
    public sealed class DayLook
    {
        public TimeOfDay time;
        public string name;

        // Sun: world rotation plus colour and strength.
        public Quaternion sun;
        public Color sunColor;
        public float sunIntensity;
        public float shadowStrength;

        // Ambient colour from above, the horizon and below.
        public Color ambientSky;
        public Color ambientEquator;
        public Color ambientGround;

        // Distance haze.
        public Color fog;
        public float fogStart;
        public float fogEnd;

        // The skydome.  Horizon is the band the ridge meets, zenith the top.
        public Color horizon;
        public Color zenith;

        // Cloud deck: crown is the sunlit top, body the bulk, shade the underside.
        public Color cloudCrown;
        public Color cloudBody;
        public Color cloudShade;

        // The far ridge silhouette tint.
        public Color ridge;

        // Colour grading.
        public float exposure;
        public float contrast;
        public float saturation;
        public float temperature;
        public float tint;

        // Practical lights.
        public bool lanterns;
        public float lanternIntensity;
        public float lanternRange;

        // Counter-fill opposite the sun.
        public Color bounce;

        public float daylight = 1.0f;
        public float night;

        public Color sunGlow = new Color(1.0f, 0.93f, 0.78f);
    }
}
