/*
 * Holds shared court colours, the sun rotation and the floor shadow level, and sets scene-wide
 * shader values. Plan publishes the court origin, ForestField half extents, a bowl flag and the
 * bounce colour as globals. Wall and Floor adjust single materials through WorldHelpers property
 * names.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
namespace Torrinex {
public static class CourtLook {
    public const float FloorShadow = .58f;
    // Muted durable court tones.
    public static readonly Color Sand = new Color(.94f,.86f,.7f), Teal = new Color(.13f,.43f,.41f),
        Course = new Color(.7f,.62f,.47f), Ember = new Color(.93f,.46f,.14f),
        Timber = new Color(.5f,.37f,.26f), LeafDark = new Color(.27f,.45f,.3f),
        LeafLight = new Color(.47f,.6f,.31f), LeafGold = new Color(.63f,.66f,.32f);
    public static readonly Color Shade = new Color(.9f,.92f,1.1f);
    public static readonly Color Bounce = new Color(.085f,.15f,.13f);
    public static readonly Quaternion Sun = Quaternion.Euler(29f,-44f,0f);
    static readonly int Plan1 = Shader.PropertyToID("_TorrinexScene");
    static readonly int Plan2 = Shader.PropertyToID("_TorrinexScene2");
    /// <summary>
    /// _TorrinexScene packs origin X, origin Z plus 4, and the field half width and length.
    /// _TorrinexScene2 packs 16, 5.5, origin Y, and 1 or 0 for bowl.
    /// </summary>
    public static void Plan(Vector3 origin,bool bowl){Shader.SetGlobalVector(Plan1,new Vector4(origin.x,origin.z+4f,ForestField.HalfWidth,ForestField.HalfLength));Shader.SetGlobalVector(Plan2,new Vector4(16f,5.5f,origin.y,bowl?1f:0f));Shader.SetGlobalColor(BounceId,Bounce);}
    static readonly int BounceId = Shader.PropertyToID(WorldHelpers.Names.BounceColorId);
    /// <summary>
    /// Fill light is multiplied rather than set. Calling Wall twice on one material compounds it,
    /// giving 1.5 then 2.25 times the first value; Floor works the same way.
    /// </summary>
    public static void Wall(Material m, float moss) { m.SetFloat(WorldHelpers.Names.FillLightId, m.GetFloat(WorldHelpers.Names.FillLightId)*1.5f); m.SetFloat(WorldHelpers.Names.UnposedTintId,.2f); m.SetFloat(WorldHelpers.Names.ShadowStrengthId,.85f); m.SetFloat(WorldHelpers.Names.MossId,moss); m.SetFloat(WorldHelpers.Names.TilingDetailId,1f); }
    public static void Floor(Material m) { m.SetFloat(WorldHelpers.Names.FillLightId, m.GetFloat(WorldHelpers.Names.FillLightId)*1.6f);
        m.SetFloat(WorldHelpers.Names.UnposedTintId,.05f); m.SetFloat(WorldHelpers.Names.ShadowStrengthId,.8f); m.SetFloat(WorldHelpers.Names.ShadowId,FloorShadow); }
}
}
