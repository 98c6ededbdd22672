using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Torrinex
{
    // The parts of CourtCraft its other files read and none declares: the world, the material
    // palette (built from the world's stone, ground and water), and the builder primitives.
    public sealed partial class CourtCraft
    {
        public Courtyard world;

        // Names the casting hall gives its lights, for the hall's own scripts to find them.
        public const string FireBoardGlow = "Fire board glow";
        public const string HallHeatLight = "Hall heat light";
        // The lanterns' lights (the court secrets ring them).
        public const string LampName = "GroveLanternCandle";
        const float HallDaisTop = 0.62f;

        Material courtLine; Material hallGlow;

        // How vines grow over a wall: stems per metre, how far a run droops, and the seed.
        public struct VineStyle
        {
            public float density, droop;
            public int seed;
        }

        // Materials the arena builders fill in as they first need them.
        Material leafLight, leafDark, leafGold, timber, finishedTimber, jointIron, roof;
        Material mossStone, mossBand, forestFloor, forestIndigo, crownStone, crownRecess;
        Material forestWindLight, forestWindDark, forestWindGold;
        Material groveLight, groveShade, groveGold, groveRock, groveBark, groveEarth, practiceEarth;
        Material monolithMass, monolithStone, monolithFloor, monolithDark, monolithWard, monolithRock;
        Material kingdomFloor, kingdomStone, kingdomBand, kingdomBorder, skyRoof, skyBanner;

        // ---- the palette ----
        Material bronze, inlay, pennant, cutStone, warmGlow, blueGlow, veil, recess, wardEdge, emberSurface;
        Material wellCrystal, wellRecess, wellMote, wellStone, wellMist, wellLight, wellBronze, wellAura;
        readonly Material[] goalEnamel = new Material[2];

        public Material Bronze => bronze ??= Copy(world.stone, "Bronze", new Color(0.55f, 0.38f, 0.18f), 0);
        public Material Inlay => inlay ??= Copy(world.stoneLight, "Inlay", new Color(0.86f, 0.72f, 0.42f), 0);
        public Material Pennant => pennant ??= Copy(world.stone, "Pennant", new Color(0.24f, 0.26f, 0.52f), 0);
        public Material CutStone => cutStone ??= Copy(world.stoneLight, "Cut stone", new Color(0.78f, 0.74f, 0.66f), 1);
        public Material Recess => recess ??= Copy(world.stone, "Recess", new Color(0.18f, 0.17f, 0.16f), 0);
        public Material WardEdge => wardEdge ??= Glow("Ward edge", new Color(0.55f, 0.8f, 1f), 1.5f);
        public Material WarmGlow => warmGlow ??= Glow("Warm glow", new Color(1f, 0.62f, 0.25f), 2f);
        public Material BlueGlow => blueGlow ??= Glow("Blue glow", new Color(0.35f, 0.6f, 1f), 2f);
        public Material EmberSurface => emberSurface ??= new Material(world.emberMaterial) { name = "Ember surface" };
        public Material Veil => veil ??= Translucent("Veil", new Color(0.8f, 0.9f, 1f, 0.12f));

        public Material WellStone => wellStone ??= Copy(world.stoneLight, "Well stone", new Color(0.7f, 0.68f, 0.62f), 1);
        public Material WellRecess => wellRecess ??= Copy(world.stone, "Well recess", new Color(0.12f, 0.16f, 0.2f), 0);
        public Material WellBronze => wellBronze ??= Copy(world.stone, "Well bronze", new Color(0.6f, 0.42f, 0.2f), 0);
        public Material WellLight => wellLight ??= Glow("Well light", new Color(0.45f, 0.85f, 1f), 2.5f);
        public Material WellCrystal => wellCrystal ??= Glow("Well crystal", new Color(0.6f, 0.9f, 1f), 1.5f);
        public Material WellMote => wellMote ??= Glow("Well mote", new Color(0.7f, 0.95f, 1f), 3f);
        public Material WellMist => wellMist ??= Translucent("Well mist", new Color(0.6f, 0.85f, 1f, 0.18f));
        public Material WellAura => wellAura ??= Translucent("Well aura", new Color(0.45f, 0.8f, 1f, 0.25f));

        // Each team's goal is enamelled in its colour.
        public Material GoalEnamel(int team)
        {
            team = Mathf.Clamp(team, 0, 1);
            return goalEnamel[team] ??= Copy(world.stoneLight, "Goal enamel " + team, Teams.TeamColor(team), 0);
        }

        // A copy of `source` in `color`; `pattern` chooses the stone's irregular pattern (-1 keeps it).
        Material Copy(Material source, string name, Color color, int pattern = -1)
        {
            var material = new Material(source) { name = name };
            material.color = color;
            material.SetColor("_BaseColor", color);
            if (pattern >= 0) material.SetFloat("_Irregular", pattern);
            owned.Add(material);
            return material;
        }

        Material Glow(string name, Color color, float strength)
        {
            var material = Copy(world.stoneLight, name, color, 0);
            material.EnableKeyword("_EMISSION");
            material.SetColor("_EmissionColor", color * strength);
            return material;
        }

        Material Translucent(string name, Color color)
        {
            var material = Copy(world.water, name, color, 0);
            material.SetFloat("_Surface", 1f);
            material.renderQueue = (int)RenderQueue.Transparent;
            return material;
        }

        // A piece's name in the scene.
        static string Piece(string name) => name;

        // A box under `parent`, with a collider unless told otherwise.
        GameObject Block(Transform parent, string name, Vector3 position, Vector3 size, Material material, bool collider = true) =>
            ShapeKit.Box(name, parent, position, size, material, collider);

        // A hanging banner on a short pole; its cloth sways.
        PennantSway Banner(Transform parent, Vector3 at, Material cloth, float length, Material trim = null)
        {
            Transform hang = ShapeKit.Socket("Banner", parent, at);
            Block(hang, "Banner pole", Vector3.zero, new Vector3(1.3f, 0.08f, 0.08f), trim ?? Bronze, false);
            Transform flag = ShapeKit.Socket("Banner cloth", hang, Vector3.zero);
            Block(flag, "Banner field", new Vector3(0f, -length / 2f, 0f), new Vector3(1.1f, length, 0.03f), cloth, false)
                .GetComponent<Renderer>().shadowCastingMode = ShadowCastingMode.Off;
            var sway = flag.gameObject.AddComponent<PennantSway>();
            sway.length = length;
            sway.phase = at.x * 0.7f + at.z * 0.3f;
            return sway;
        }

        // A lantern: a bronze cage around a glowing core, and a small light.
        GameObject Lantern(Transform parent, Vector3 at, Material glow = null)
        {
            Transform root = ShapeKit.Socket("Lantern", parent, at);
            Block(root, "Lantern cap", new Vector3(0f, 0.22f, 0f), new Vector3(0.32f, 0.06f, 0.32f), Bronze, false);
            Block(root, "Lantern core", Vector3.zero, new Vector3(0.2f, 0.34f, 0.2f), glow ?? WarmGlow, false);
            Block(root, "Lantern base", new Vector3(0f, -0.2f, 0f), new Vector3(0.28f, 0.05f, 0.28f), Bronze, false);
            var light = new GameObject(LampName).AddComponent<Light>();
            light.transform.SetParent(root, false);
            light.type = LightType.Point;
            light.color = new Color(1f, 0.7f, 0.4f);
            light.range = 6f;
            light.intensity = 0.8f;
            light.shadows = LightShadows.None;
            return root.gameObject;
        }

        // The plain court's dressing: pilasters along its walls, a trim band, banners and
        // lanterns. The walls and floor themselves are the trial chamber's.
        public void BuildArena(Transform room, float height)
        {
            Transform root = ShapeKit.Socket("Court dressing", room, Vector3.zero);
            const float halfWidth = 30.5f, near = -34f, far = 42f;
            float band = Mathf.Min(height - 0.6f, 5f);
            foreach (float side in new[] { -1f, 1f })
            {
                for (float z = near + 6f; z <= far - 6f; z += 12f)
                {
                    Block(root, "Pilaster", new Vector3(side * (halfWidth - 0.55f), height / 2f, z), new Vector3(0.5f, height, 1.2f), CutStone, false);
                    Lantern(root, new Vector3(side * (halfWidth - 0.9f), 3.2f, z + 6f));
                }
                Block(root, "Trim band", new Vector3(side * (halfWidth - 0.4f), band, 4f), new Vector3(0.12f, 0.3f, far - near), Bronze, false);
            }
            foreach (float z in new[] { near + 0.45f, far - 0.45f })
            {
                Block(root, "Trim band", new Vector3(0f, band, z), new Vector3(halfWidth * 2f, 0.3f, 0.12f), Bronze, false);
                for (float x = -18f; x <= 18f; x += 12f)
                    Banner(root, new Vector3(x, band - 0.3f, z + (z < 0 ? 0.2f : -0.2f)), Pennant, 2.4f);
            }
            Block(root, "Court line", new Vector3(0f, 0.02f, 4f), new Vector3(halfWidth * 2f - 2f, 0.01f, 0.12f), CourtLine ?? Inlay, false);
        }
    }

    /// A pennant or banner swinging gently in the wind (stronger in the forest's weather) and
    /// when knocked.
    public sealed class PennantSway : MonoBehaviour
    {
        public float phase, length = 1f, lean;
        public ForestWeather weather;
        Quaternion rest;
        bool set;
        float kick, kickVelocity;

        public void Kick(float amount) { kickVelocity += amount * 20f; }
        float scheduledKick, scheduledAt = -1f;
        public void ScheduleKick(float amount, float delay) { scheduledKick = amount; scheduledAt = Time.time + delay; }

        void Update()
        {
            if (!set) { rest = transform.localRotation; set = true; }
            if (scheduledAt >= 0f && Time.time >= scheduledAt) { Kick(scheduledKick); scheduledAt = -1f; }
            float dt = Mathf.Min(Time.deltaTime, 0.05f);
            kickVelocity += (-kick * 18f - kickVelocity * 2.5f) * dt;
            kick += kickVelocity * dt;
            float wind = weather != null ? weather.At(transform.position) : 0.3f;
            float swing = Mathf.Sin(Time.time * 1.6f / Mathf.Sqrt(Mathf.Max(0.2f, length)) + phase) * (3f + 6f * wind);
            transform.localRotation = rest * Quaternion.Euler(lean + swing * 0.5f + kick, 0f, swing * 0.3f);
        }
    }
}
