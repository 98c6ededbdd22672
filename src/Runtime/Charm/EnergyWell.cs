/*
 * Builds and animates an Energy Well. EnergyWellAppearance builds the fixed stone plinth, recess,
 * bronze rim, rune ring and, for big wells, crystal shards from ShapeKit meshes. It returns the
 * glyph renderer and the orb socket. EnergyWellAtmosphere adds two particle emitters, two glow
 * cards and a point light under the same root. A caller drives it through Present for live time or
 * PresentReplay for scrubbed time, and both end in Atmosphere. Atmosphere pulses light and tint
 * with a phase taken from the well's position, so wells at different spots do not pulse in step.
 */
using System.Collections.Generic;
using UnityEngine;
namespace Torrinex {
internal static class EnergyWellAppearance {
    public const int Channels = 12;
    /// <summary>
    /// Big wells use scale 1.3 and small ones 0.74. That one factor sizes every radius of the
    /// plinth, recess, rim and runes, while heights stay fixed.
    /// </summary>
    public static (Renderer basin, Transform socket) Build(Transform at, bool big, CourtCraft craft) { float scale = big ? 1.3f : 0.74f;
        ShapeKit.Loft("EnergyWellPlinth", at, Vector3.zero, new[]{Vector3.up*.008f, Vector3.up*.055f, Vector3.up*.12f, Vector3.up*.12f, Vector3.up*.045f}, new[]{scale*.96f,scale,scale*.94f,scale*.73f,scale*.62f}, craft.WellStone, 32);
        ShapeKit.Frustum("EnergyWellRecess", at, Vector3.up*.046f, scale*.62f, scale*.62f, .007f, craft.WellRecess, 48);
        ShapeKit.Torus("EnergyWellRim", at, Vector3.up*.121f, scale*.94f, big?.018f:.012f, craft.WellBronze, 64, 6).transform.localRotation = Quaternion.Euler(90f,0f,0f);
        Runes("EnergyWellGrooves", at, scale, .121f, craft.WellRecess, 1.15f);
        // Glyphs sit 0.002 above the grooves so the two meshes do not share a plane. Glyph spin 1
        // against the grooves' 1.15 makes each groove a slightly longer, wider slot around its
        // glyph. Only the glyph renderer is returned.
        var glyphs = Runes("EnergyWellGlyphs", at, scale, .123f, craft.WellLight, 1f).GetComponent<Renderer>(); glyphs.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; glyphs.receiveShadows = false;
        var socket = ShapeKit.Socket("EnergyWellOrb", at, Vector3.up * EnergyWell.OrbHeight(big));
        if (big) { Shard(socket, Vector3.zero, 1f, craft.WellCrystal, Quaternion.Euler(0,15,-6)); Shard(socket, new Vector3(-.22f,-.11f,.045f), .46f, craft.WellCrystal, Quaternion.Euler(-7,30,22)); Shard(socket, new Vector3(.2f,-.15f,-.035f), .38f, craft.WellCrystal, Quaternion.Euler(9,-10,-25)); }
        ShapeKit.Layer(at.gameObject, 2); return (glyphs, socket); }
    /// <summary>
    /// Each shard is a six-sided loft whose radius runs 0, .19, .16, 0 from y -.38 to .4, giving a
    /// point at both ends. The scale argument then shrinks the whole shard uniformly, e.g. .46 for
    /// the first side crystal.
    /// </summary>
    static void Shard(Transform parent, Vector3 local, float scale, Material material, Quaternion rotation) { var shard = ShapeKit.Loft("EnergyWellShard", parent, local,
        new[]{Vector3.up*-.38f, Vector3.up*-.14f, Vector3.up*.18f, Vector3.up*.4f}, new[]{0f,.19f,.16f,0f}, material, 6);
        shard.transform.localScale = Vector3.one*scale; shard.transform.localRotation = rotation; }
    /// <summary>
    /// Builds one mesh of Channels quads spaced evenly around a circle at the given height. Each
    /// quad spans angles a to a+.24*spin radians across the band .81*scale ± .014*spin*scale. For
    /// scale 1.3 and spin 1 that is radii 1.035 to 1.071 and 0.24 rad of arc.
    /// </summary>
    static GameObject Runes(string name, Transform parent, float scale, float height, Material material, float spin) {
        var vertices = new List<Vector3>(); var triangles = new List<int>();
        for (int i = 0; i < Channels; i++) { float a = i*Mathf.PI*2f/Channels, b = a+.24f*spin, inner = scale*(.81f-.014f*spin), outer = scale*(.81f+.014f*spin);
            // Each quad adds four vertices in the order inner a, inner b, outer a, outer b. row is
            // the index of the first of them.
            int row = vertices.Count; vertices.Add(new Vector3(Mathf.Cos(a)*inner,height,Mathf.Sin(a)*inner)); vertices.Add(new Vector3(Mathf.Cos(b)*inner,height,Mathf.Sin(b)*inner));
            vertices.Add(new Vector3(Mathf.Cos(a)*outer,height,Mathf.Sin(a)*outer)); vertices.Add(new Vector3(Mathf.Cos(b)*outer,height,Mathf.Sin(b)*outer));
            // The two triangles split the quad along its inner-b to outer-a diagonal.
            triangles.AddRange(new[]{row,row+1,row+2,row+2,row+1,row+3}); }
        return ShapeKit.MeshObject(name, parent, Vector3.zero, vertices, triangles, material); }
}
/// Animated life of an Energy Well: outward pixel motes, low mist, and cyclic basin/aura light.
public sealed class EnergyWellAtmosphere {
    public ParticleSystem Motes { get; } public ParticleSystem Mist { get; }
    public Renderer Basin { get; } public Renderer Aura { get; } public Light Glow { get; }
    readonly MaterialPropertyBlock color = new MaterialPropertyBlock();
    readonly float phase, intensity, basinAlpha, auraAlpha;
    /// <summary>
    /// particles holds Motes then Mist, and its index staggers pre-simulation times. ready records
    /// the availability last applied, and initialized records whether any Present call has run.
    /// </summary>
    readonly ParticleSystem[] particles; bool ready, initialized;
    /// <summary>
    /// NaN means no replay sample exists yet, which forces a full re-simulation on the first
    /// PresentReplay.
    /// </summary>
    float replayTime = float.NaN;
    public EnergyWellAtmosphere(Transform root, bool big, CourtCraft craft) {
        // Phase comes from the root's local X and Z, wrapped into [0,3). For example, x=2 and z=5
        // give .34+1.45=1.79. It offsets the pulse, the random seeds and pre-simulation time.
        phase = Mathf.Repeat(root.localPosition.x*.17f + root.localPosition.z*.29f, 3f);
        // Small wells place the aura and light at a fixed .46 rather than OrbHeight(false).
        float scale = big?.74f:.34f; basinAlpha = big?.42f:.3f; auraAlpha = big?.26f:.1f; float orbHeight = big?EnergyWell.OrbHeight(true):.46f;
        Basin = Card("EnergyWellBasinGlow", root, Vector3.up*.058f, scale, scale, craft.WellMote, true);
        Aura = Card("EnergyWellCharmAura", root, Vector3.up*orbHeight, big?.98f:.38f, big?1.35f:.5f, craft.WellAura, false);
        Glow = new GameObject("EnergyWellResonance").AddComponent<Light>(); Glow.transform.SetParent(root,false); Glow.transform.localPosition = Vector3.up*orbHeight; Glow.type = LightType.Point; Glow.range = big ? 6f : 2f;
        // The light starts disabled; Atmosphere switches it on together with the cards.
        Glow.color = new Color(.4f,.86f,.9f); intensity = big ? 2.6f : .45f; Glow.shadows = LightShadows.None; Glow.enabled = false;
        Motes = Emitter("EnergyWellMotes", root, craft.WellMote, big?32:16, 101);
        var main = Motes.main; main.startLifetime = new ParticleSystem.MinMaxCurve(1.45f,1.8f); main.startSpeed = .09f;
        main.startSize = new ParticleSystem.MinMaxCurve(big?.065f:.05f, big?.14f:.1f); main.startColor = new Color(.65f,1.65f,1.8f,.95f);
        var shape = Motes.shape; shape.shapeType = ParticleSystemShapeType.Circle; shape.radius = big?.5f:.28f; shape.radiusThickness = 1f;
        Rate(Motes, big?12:6);
        // Emitters are turned -90 degrees about X, so their local Z points along the root's up
        // axis. Drift on Z is therefore a rise of .55 to .9 per second, with no sideways drift.
        var drift = Motes.velocityOverLifetime; drift.enabled = true; drift.space = ParticleSystemSimulationSpace.Local; drift.y = drift.x = new ParticleSystem.MinMaxCurve(0f,0f); drift.z = new ParticleSystem.MinMaxCurve(.55f,.9f);
        var size = Motes.sizeOverLifetime; size.enabled = true; size.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0,.3f), new Keyframe(.2f,1f), new Keyframe(1f,.1f)));
        // maxParticleSize is a fraction of the viewport, so it caps how large a mote can appear
        // when seen close up.
        Fade(Motes, new Color(.55f,.9f,1f), .15f); Motes.GetComponent<ParticleSystemRenderer>().maxParticleSize = .02f;
        // The mist is raised to .24, overriding the .17 height Emitter sets.
        Mist = Emitter("EnergyWellMist", root, craft.WellMist, big?8:4, 919); Mist.transform.localPosition = Vector3.up*.24f;
        main = Mist.main; main.startLifetime = new ParticleSystem.MinMaxCurve(1.65f,1.9f); main.startSpeed = .065f; main.startSize3D = true;
        main.startSizeX = new ParticleSystem.MinMaxCurve(big?1.1f:.45f,big?1.7f:.7f); main.startSizeY = new ParticleSystem.MinMaxCurve(big?.36f:.22f,big?.6f:.38f); main.startSizeZ = new ParticleSystem.MinMaxCurve(1f,1f);
        main.startRotation = new ParticleSystem.MinMaxCurve(-.25f,.25f); main.startColor = new Color(.35f,1.05f,1.2f,big?.23f:.13f);
        shape = Mist.shape; shape.shapeType = ParticleSystemShapeType.Circle; shape.radius = big?.35f:.18f; shape.radiusThickness = 1f; Rate(Mist,big?3f:1.5f);
        drift = Mist.velocityOverLifetime; drift.enabled = true; drift.space = ParticleSystemSimulationSpace.Local; drift.z = .12f;
        var rotation = Mist.rotationOverLifetime; rotation.enabled = true; rotation.z = .15f;
        size = Mist.sizeOverLifetime; size.enabled = true; size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f,.65f,1f,1.3f));
        Fade(Mist,new Color(.55f,.85f,1f),.3f); Mist.GetComponent<ParticleSystemRenderer>().maxParticleSize = .18f;
        particles = new[] { Motes, Mist };
    }
    Renderer Card(string name, Transform root, Vector3 position, float x, float y, Material material, bool floor) {
        var vertices = floor ? new List<Vector3>{new Vector3(-x,0f,-y),new Vector3(-x,0f,y),new Vector3(x,0f,-y),new Vector3(x,0f,y)}
            : new List<Vector3>{new Vector3(-x,-y,0f),new Vector3(-x,y,0f),new Vector3(x,-y,0f),new Vector3(x,y,0f)};
        var card = ShapeKit.MeshObject(name, root, position, vertices, new List<int>{0,1,2,2,1,3}, material); card.layer = 2;
        var mesh = card.GetComponent<MeshFilter>().sharedMesh; mesh.uv = new[]{Vector2.zero,Vector2.up,Vector2.right,Vector2.one}; mesh.colors = new[]{Color.white,Color.white,Color.white,Color.white};
        // The upright aura card gets cubic bounds 2.2 times its larger half-extent, where the flat
        // quad alone would have no depth.
        if (!floor) mesh.bounds = new Bounds(Vector3.zero, Vector3.one * Mathf.Max(x,y) * 2.2f);
        // The card stays hidden until Atmosphere enables it.
        var renderer = card.GetComponent<Renderer>(); renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; renderer.receiveShadows=false; renderer.enabled=false; return renderer;
    }
    ParticleSystem Emitter(string name, Transform root, Material material, int capacity, int seed) {
        var go = new GameObject(name); go.transform.SetParent(root,false); go.layer=2;
        go.transform.localPosition = Vector3.up*.17f; go.transform.localRotation = Quaternion.Euler(-90f,0f,0f);
        // Clearing at once, with playOnAwake off below, keeps the system empty until Present or
        // PresentReplay starts it. The fixed seed makes a restarted simulation repeat exactly.
        var result = go.AddComponent<ParticleSystem>(); result.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear); result.useAutoRandomSeed=false;
        // For example, phase 1.79 gives the motes seed 101+1790=1891.
        result.randomSeed = (uint)(seed + Mathf.RoundToInt(phase*1000f));
        var main = result.main; main.playOnAwake=false; main.loop=true; main.duration=3f; main.maxParticles=capacity;
        main.simulationSpace=ParticleSystemSimulationSpace.Local; main.cullingMode=ParticleSystemCullingMode.Pause;
        var renderer = go.GetComponent<ParticleSystemRenderer>(); renderer.renderMode=ParticleSystemRenderMode.Billboard; renderer.sharedMaterial=material;
        renderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off; renderer.receiveShadows=false;
        return result;
    }
    /// <summary>
    /// burstCount 0 leaves only steady emission at the given rate.
    /// </summary>
    static void Rate(ParticleSystem particles, float rate) { var emission = particles.emission; emission.rateOverTime = rate; emission.burstCount = 0; }
    /// <summary>
    /// Colour blends from white to middle. Alpha rises from 0 to 1 by peak, eases to .65 at 65 per
    /// cent of lifetime and ends at 0. The peaks used here, .15 and .3, fall before the .65 key.
    /// </summary>
    static void Fade(ParticleSystem particles, Color middle, float peak) {
        var fade = particles.colorOverLifetime; fade.enabled = true;
        var gradient = new Gradient(); gradient.SetKeys(new[]{new GradientColorKey(Color.white,0f), new GradientColorKey(middle,1f)},
            new[]{new GradientAlphaKey(0f,0f), new GradientAlphaKey(1f,peak), new GradientAlphaKey(.65f,.65f), new GradientAlphaKey(0f,1f)});
        fade.color = gradient; }
    /// Shows the bright atmosphere while the Well is available and clears it otherwise.
    public void Present(bool available, float seconds) {
        // The block acts only on the first call or on a change in availability. Repeated calls
        // with the same value leave running systems alone.
        if (!initialized || available != ready) {
            // Restarting and pre-simulating 2+phase+i*1.3 seconds makes a newly available well
            // appear already populated. For example, phase .5 gives motes 2.5 s and mist 3.8 s.
            for (int i = 0; i < particles.Length; i++) { if (available) { particles[i].Simulate(2f+phase+i*1.3f,false,true,false); particles[i].Play(false); } else particles[i].Stop(false,ParticleSystemStopBehavior.StopEmittingAndClear); }
            ready = available; initialized = true;
        }
        Atmosphere(available, seconds);
    }
    /// Replay scrubbing samples the atmosphere at the given time rather than live time, so motes,
    /// mist, glow, and aura match the exact sampled moment.
    public void PresentReplay(bool available, float seconds) {
        float time = Mathf.Max(0f, seconds);
        if (available) {
            // Re-simulates only when the well just became available, when there is no earlier
            // sample, or when the time has changed. An unchanged time keeps the paused frame.
            if (!ready || float.IsNaN(replayTime) || time != replayTime) {
                for (int i = 0; i < particles.Length; i++) {
                    // A time later than the last sample steps forward by the difference without
                    // restarting, e.g. 4.0 to 4.5 simulates .5 s. A first sample or an earlier
                    // time restarts and simulates 2+time+phase+i*1.3 from empty. The pause
                    // afterwards holds the sampled frame.
                    bool play = ready && !float.IsNaN(replayTime) && time > replayTime;
                    particles[i].Simulate(play ? time-replayTime : 2f+time+phase+i*1.3f, false, !play, false);
                    particles[i].Pause(false);
                }
            }
        } else if ((!initialized || ready)) foreach (var particle in particles) particle.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
        // State is stored on every call, including unavailable ones, so the next forward step is
        // measured from this clamped time.
        ready=available; initialized=true; replayTime=time; Atmosphere(available,time);
    }
    /// <summary>
    /// Basin, aura and light switch on and off together. The pulse period is 2π/1.55, about 4.05 s,
    /// and value swings from .88 to 1.12, so a big well's light runs from 2.29 to 2.91. The single
    /// property block is set and applied to the basin, then set again for the aura.
    /// </summary>
    void Atmosphere(bool available, float seconds) { Basin.enabled=Aura.enabled=Glow.enabled=available; if(!available)return;
        float pulse=Mathf.Sin(seconds*1.55f+phase*2.1f), value=1f+.12f*pulse; Glow.intensity=intensity*value;
        color.SetColor("_BaseColor",new Color(.2f,.95f,1.1f,basinAlpha*value)); Basin.SetPropertyBlock(color);
        color.SetColor("_BaseColor",new Color(.2f,.95f,1.15f,auraAlpha*value)); Aura.SetPropertyBlock(color);
        // The aura's scale breathes between .955 and 1.045 with the same pulse.
        Aura.transform.localScale=Vector3.one*(1f+.045f*pulse); }
}
}
