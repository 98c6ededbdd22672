/*
 * Draws twenty numbered ring gates of the sky course for whichever wizard the camera now rendering
 * belongs to. Build creates the gates once and caches every child renderer. Show hides them all
 * when there is no wizard, or lays them out from that wizard's Passed count. BeforeCamera runs
 * before each camera renders, so different views can show different wizards' upcoming gates.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;

namespace Torrinex
{
    public sealed class SkyRingWindow : MonoBehaviour
    {
        public Courtyard world;
        readonly List<Transform> gates = new();
        readonly List<Renderer> lights = new();
        readonly List<TextMesh> labels = new();
        Renderer[] renderers;
        /// <summary>
        /// -1 forces the first Show to lay out, and visible starts true to match renderers that are
        /// on after Build.
        /// </summary>
        int shown = -1;
        bool visible = true;
        /// <summary>
        /// The handlers are paired so a disabled window stops receiving camera callbacks.
        /// </summary>
        void OnEnable() => RenderPipelineManager.beginCameraRendering += BeforeCamera;
        void OnDisable() => RenderPipelineManager.beginCameraRendering -= BeforeCamera;

        public void Build(Courtyard owner)
        {
            world = owner;
            for (int i = 0; i < 20; i++)
            {
                var g = ShapeKit.Socket("SkyGate " + i, transform, Vector3.zero);
                gates.Add(g);
                ShapeKit.Torus("Sky gate ring", g, Vector3.zero, 1.04f, .045f, world.Craft.Bronze, 72, 8);
                lights.Add(ShapeKit.Torus("Sky gate lamp", g, -Vector3.forward * .018f, 1.007f, .012f, world.Craft.WarmGlow, 72, 6).GetComponent<Renderer>());
                for (int p = 0; p < 4; p++)
                {
                    // Places studs at 0, 90, 180 and 270 degrees on the ring radius of 1.04.
                    float a = p * Mathf.PI * .5f;
                    ShapeKit.Box("Sky gate stud", g, new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0) * 1.04f, new Vector3(.1f, .1f, .12f), world.Craft.CutStone, false);
                }
                var c = new GameObject("Sky gate number");
                c.transform.SetParent(g, false);
                c.transform.localPosition = new Vector3(0, -1.17f, -.06f);
                labels.Add(WorldText.Make(c, "0", .018f, new Color(1, .88f, .62f)));
            }
            // Collected after every gate exists; BeforeCamera skips work until this is set.
            renderers = GetComponentsInChildren<Renderer>();
            Show(world.LocalWizard);
        }

        public void Show(WizardMotor wizard)
        {
            bool want = wizard != null;
            if (visible != want)
            {
                foreach (var r in renderers) r.forceRenderingOff = !want;
                visible = want;
            }
            // Layout is skipped when Passed has not changed, but shown is shared by all cameras,
            // so wizards at different counts cause a relayout for each camera.
            if (!want || shown == wizard.SkyFlight.Passed) return;
            shown = wizard.SkyFlight.Passed;
            for (int i = 0; i < gates.Count; i++)
            {
                // Gate i shows course slot Passed + i; with Passed 7 the gates cover slots 7..26,
                // and only gate 0, the next one, gets the blue lamp.
                int slot = shown + i;
                var g = gates[i];
                g.localPosition = SkyRingCourse.Centre(slot);
                g.localRotation = Quaternion.LookRotation(SkyRingCourse.Forward(slot));
                g.localScale = Vector3.one * SkyRingCourse.Radius(slot);
                lights[i].sharedMaterial = i == 0 ? world.Craft.BlueGlow : world.Craft.WarmGlow;
                labels[i].text = (SkyRingCourse.Index(slot) + 1).ToString();
            }
        }

        void BeforeCamera(ScriptableRenderContext context, Camera camera)
        {
            if (world == null || renderers is null) return;
            WizardMotor subject = null;
            foreach (var wizard in world.Wizards)
                if (wizard?.view != null && wizard.view.GetComponent<Camera>() == camera) { subject = wizard; break; }
            // The editor's scene view always follows the local wizard.
            if (camera.cameraType == CameraType.SceneView) subject = world.LocalWizard;
            Show(subject);
        }
    }

}
