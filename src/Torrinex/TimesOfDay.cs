using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Torrinex
{
    /// The world's times of day: morning, dusk and night beside noon.
    ///
    /// Each is a DayLook, and switching times is one method applied to it. Apply
    /// does not know dawn from dusk: it sets the sun, the ambient, the sky and the
    /// grade to whatever it is handed, and Look is where a time of day becomes
    /// those numbers.
    public static class TimesOfDay
    {
        public const string Key = "Syrinor.TimeOfDay";

        // The grade last applied and the exposure its look asked for, kept so the
        // accessibility slider can refresh the exposure later.
        static VolumeProfile exposureProfile;
        static float authoredExposure;

        public static TimeOfDay Selected
        {
            // Any stored value outside 0 to 3 is pulled back into range, so a stale or edited pref
            // still yields one of the four hours. With nothing stored, the hour is Noon.
            get => (TimeOfDay)Mathf.Clamp(PlayerPrefs.GetInt(Key, (int)TimeOfDay.Noon), 0, 3);
            set => PlayerPrefs.SetInt(Key, (int)value);
        }

        /// Steps the selected hour forward or back, round the four.
        public static void Cycle(int direction) =>
            Selected = (TimeOfDay)((((int)Selected + direction) % 4 + 4) % 4);

        /// Shows an hour on the scene as it stands: its sun, sky and global grade.
        public static void Apply(TimeOfDay t)
        {
            // Without a global volume that has a profile, the grade stays null and Apply leaves
            // colour grading alone.
            VolumeProfile grade = null;
            // FindObjectsSortMode.None gives no fixed order, so with several global volumes any
            // one of them may be the one graded.
            foreach (var volume in Object.FindObjectsByType<Volume>(FindObjectsSortMode.None))
                if (volume.isGlobal && volume.sharedProfile != null) { grade = volume.sharedProfile; break; }
            Apply(Look(t), RenderSettings.sun, RenderSettings.skybox, grade);
        }

        /// The hour's name.
        public static string Name(TimeOfDay t)
        {
            switch (t)
            {
                case TimeOfDay.Morning: return "Dawn";
                case TimeOfDay.Dusk: return "Dusk";
                case TimeOfDay.Night: return "Night";
                default: return "Noon";
            }
        }

        /// What the hour is, shown beside the name.
        public static string Describe(TimeOfDay t)
        {
            switch (t)
            {
                case TimeOfDay.Morning: return "A worn sphere led past the glow at fixed thresholds, on a lit valley. The light warms in place.";
                case TimeOfDay.Dusk: return "The settled finish. Time adds fire without speed, smoke, or chain timing.";
                case TimeOfDay.Night: return "One sealed clock on free thumbsticks, with winter partners and a faint prior valley.";
                default: return "One cyan ring through the template empire, then the torn seasons.";
            }
        }

        /// The hour's look. Monoliths ride on whichever hour is being shown.
        public static DayLook Look(TimeOfDay t)
        {
            var look = Authored(t);
            // Authored builds a fresh look on every call, so this adjustment never carries over
            // into the next call for the same hour.
            if (MonolithLook.Enabled) MonolithLook.Adjust(look);
            return look;
        }

        /// <summary>
        /// Any field a look leaves unset keeps DayLook's default. Dawn and Noon set no lantern
        /// intensity, range, night or daylight.
        /// </summary>
        static DayLook Authored(TimeOfDay t)
        {
            switch (t)
            {
                case TimeOfDay.Morning: return new DayLook
                {
                    time = t, name = "Dawn", sun = Quaternion.Euler(38f, 128f, 0f),
                    sunColor = new Color(1.00f, 0.97f, 0.90f), sunIntensity = 1.40f, shadowStrength = .84f,
                    ambientSky = new Color(.58f, .70f, .90f), ambientEquator = new Color(.60f, .64f, .70f), ambientGround = new Color(.42f, .42f, .40f),
                    fog = new Color(.78f, .86f, .92f), fogStart = 90f, fogEnd = 300f,
                    horizon = new Color(.88f, .92f, .94f), zenith = new Color(.36f, .60f, .88f),
                    cloudCrown = new Color(1f, 1f, .98f), cloudBody = new Color(.94f, .95f, .97f), cloudShade = new Color(.76f, .81f, .92f),
                    ridge = new Color(.52f, .66f, .72f),
                    exposure = .18f, contrast = 6f, saturation = 0f, temperature = -4f, tint = 0f, lanterns = false, bounce = new Color(.07f, .12f, .12f)
                };
                case TimeOfDay.Dusk: return new DayLook
                {
                    time = t, name = "Dusk", sun = Quaternion.Euler(6f, -70f, 0f),
                    sunColor = new Color(1.00f, .58f, .38f), sunIntensity = .72f, shadowStrength = .95f,
                    ambientSky = new Color(.34f, .30f, .62f), ambientEquator = new Color(.40f, .30f, .48f), ambientGround = new Color(.20f, .17f, .24f),
                    fog = new Color(.42f, .34f, .54f), fogStart = 45f, fogEnd = 170f,
                    horizon = new Color(.94f, .56f, .42f), zenith = new Color(.14f, .11f, .34f),
                    cloudCrown = new Color(1f, .74f, .58f), cloudBody = new Color(.56f, .44f, .62f), cloudShade = new Color(.30f, .25f, .46f),
                    ridge = new Color(.22f, .17f, .30f),
                    exposure = 0f, contrast = 12f, saturation = 4f, temperature = 2f, tint = 8f,
                    lanterns = true, lanternIntensity = 40f, lanternRange = 26f,
                    bounce = new Color(.10f, .06f, .10f), daylight = .70f
                };
                case TimeOfDay.Night: return new DayLook
                {
                    time = t, name = "Night", sun = Quaternion.Euler(48f, -150f, 0f),
                    sunColor = new Color(.52f, .60f, .92f), sunIntensity = .50f, shadowStrength = .65f,
                    ambientSky = new Color(.22f, .27f, .39f), ambientEquator = new Color(.15f, .18f, .27f), ambientGround = new Color(.08f, .10f, .16f),
                    fog = new Color(.05f, .06f, .14f), fogStart = 35f, fogEnd = 140f,
                    horizon = new Color(.16f, .18f, .36f), zenith = new Color(.03f, .03f, .10f),
                    cloudCrown = new Color(.46f, .50f, .70f), cloudBody = new Color(.20f, .22f, .38f), cloudShade = new Color(.10f, .11f, .24f),
                    ridge = new Color(.06f, .06f, .14f),
                    exposure = -.10f, contrast = 10f, saturation = -2f, temperature = -14f, tint = 4f,
                    lanterns = true, lanternIntensity = 90f, lanternRange = 36f,
                    bounce = new Color(.05f, .05f, .09f), night = 1f, daylight = .12f,
                    sunGlow = new Color(.70f, .76f, 1f)
                };
                default: return new DayLook
                {
                    time = t, name = "Noon", sun = Quaternion.Euler(29f, -44f, 0f),
                    sunColor = new Color(1.00f, .90f, .74f), sunIntensity = 1.52f, shadowStrength = .9f,
                    ambientSky = new Color(.50f, .60f, .84f), ambientEquator = new Color(.52f, .54f, .60f), ambientGround = new Color(.40f, .38f, .33f),
                    fog = new Color(.66f, .78f, .82f), fogStart = 75f, fogEnd = 240f,
                    horizon = new Color(.80f, .87f, .86f), zenith = new Color(.23f, .47f, .76f),
                    cloudCrown = new Color(1f, .97f, .88f), cloudBody = new Color(.93f, .91f, .92f), cloudShade = new Color(.72f, .76f, .9f),
                    ridge = new Color(.42f, .58f, .62f),
                    exposure = .22f, contrast = 9f, saturation = 3f, temperature = 6f, tint = 2f, lanterns = false,
                    bounce = new Color(.085f, .15f, .13f)
                };
            }
        }

        /// Reapplies the look's exposure plus the accessibility offset, so moving the slider shows at once.
        public static void RefreshExposure()
        {
            // The offset is added to the stored authored exposure rather than to the current
            // value, so moving the slider never compounds. With a look at .22, an offset of .1
            // gives .32, and moving it to .2 gives .42, not .52.
            if (exposureProfile != null && exposureProfile.TryGet(out ColorAdjustments c))
                c.postExposure.Override(authoredExposure + DisplayPreferences.Current.exposure);
        }

        /// Gives one look to the global light, the ambient, the fog, the sky and the shared grade by writing to what is already there rather than replacing it.
        public static void Apply(DayLook look, Light sun, Material sky, VolumeProfile grade)
        {
            // Fog and ambient are written on every call, even when sun, sky and grade are all
            // null.
            RenderSettings.fogColor = look.fog;
            RenderSettings.fogStartDistance = look.fogStart;
            RenderSettings.fogEndDistance = look.fogEnd;
            RenderSettings.ambientSkyColor = look.ambientSky;
            RenderSettings.ambientEquatorColor = look.ambientEquator;
            RenderSettings.ambientGroundColor = look.ambientGround;
            if (sun != null)
            {
                sun.color = look.sunColor;
                sun.intensity = look.sunIntensity;
                sun.shadowStrength = look.shadowStrength;
                sun.transform.rotation = look.sun;
            }
            if (sky != null)
            {
                sky.SetColor("", look.horizon);
                sky.SetColor("", look.zenith);
                sky.SetColor("", look.cloudCrown);
                sky.SetColor("", look.cloudBody);
                sky.SetColor("", look.cloudShade);
                sky.SetColor("", look.ridge);
                // The sun's forward vector negated points from the scene toward the sun. The cast
                // leaves w at zero.
                sky.SetVector("", (Vector4)(-(look.sun * Vector3.forward)));
                sky.SetFloat("", look.night);
                sky.SetColor("", look.sunGlow);
                sky.SetFloat("", MonolithLook.Enabled ? 1f : 0f);
            }
            Shader.SetGlobalFloat("", look.night);
            Shader.SetGlobalColor("", look.bounce);
            Shader.SetGlobalFloat("", look.daylight);
            MonolithLook.ApplyFog(look);
            // The grade is the shared profile, so every volume using it sees these overrides.
            if (grade != null)
            {
                // The profile and the unadjusted exposure are recorded before the lookups, so
                // RefreshExposure works from the look rather than from whatever the slider last
                // set.
                exposureProfile = grade;
                authoredExposure = look.exposure;
                if (grade.TryGet(out ColorAdjustments c))
                {
                    c.postExposure.Override(look.exposure + DisplayPreferences.Current.exposure);
                    c.contrast.Override(look.contrast);
                    c.saturation.Override(look.saturation);
                }
                if (grade.TryGet(out WhiteBalance wb))
                {
                    wb.temperature.Override(look.temperature);
                    wb.tint.Override(look.tint);
                }
            }
        }

        /// Turns the lantern lights under root on or off for the look and sets their intensity and range, scaled by the size of the lamp each belongs to, keeping their flicker in step.
        public static void Lanterns(DayLook look, Transform root, float scale = 1f)
        {
            if (root == null) return;
            const string Lamps = "";
            foreach (var lamp in root.GetComponentsInChildren<Light>(true))
            {
                // Only lights with the lamp name are touched. Other lights under root keep their
                // settings.
                if (lamp.name != Lamps) continue;
                var lampScale = lamp.GetComponent<LanternScale>();
                // A non-unit scale is stored on the light itself, so later calls with the default
                // scale of 1 still use the lamp's size.
                if (scale != 1f)
                {
                    if (lampScale == null) lampScale = lamp.gameObject.AddComponent<LanternScale>();
                    lampScale.scale = scale;
                }
                float s = lampScale != null ? lampScale.scale : 1f;
                lamp.enabled = look.lanterns;
                // Intensity grows with the lamp's size, but range grows only with its square root.
                // At night a scale of 4 gives intensity 360 and range 72 times LanternReach.
                lamp.intensity = look.lanternIntensity * s;
                // When a look gives no range, the light keeps its last one.
                if (look.lanternRange > 0f) lamp.range = look.lanternRange * Mathf.Sqrt(s) * DisplayPreferences.LanternReach;
                var flicker = lamp.GetComponent<LanternFlicker>();
                if (flicker == null) flicker = lamp.gameObject.AddComponent<LanternFlicker>();
                // The flicker's rest is set after the new intensity, so it flickers around this
                // look's level rather than the previous one.
                flicker.rest = lamp.intensity;
                flicker.enabled = look.lanterns;
            }
        }
    }

    /// The size of the lamp a lantern light belongs to, so its flame scales with the lamp. Read when the night is set.
    public sealed class LanternScale : MonoBehaviour
    {
        public float scale = 1f;
    }

    /// The edge a prompt takes: it acts on the press, once, rather than every frame a bool reads true, and not again within the cooldown.
    public struct TogglePressGate
    {
        public const float Cooldown = .25f;
        bool held;
        float readyAt;

        public bool Sample(bool down, bool pressed, float now)
        {
            // An edge is a press in a sample where the previous sample was not held down.
            bool edge = pressed && !held;
            held = down;
            // A press during the cooldown is dropped, not saved for later. After a press at 1.0,
            // the next one counts only from 1.25.
            if (!edge || now < readyAt) return false;
            readyAt = now + Cooldown;
            return true;
        }
    }
}
