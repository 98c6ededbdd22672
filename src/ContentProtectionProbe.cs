/*
 * A self-test that runs after the first scene loads, and only when the launch flag is present. It
 * writes a PNG and the bundled module text into a fresh temp folder, builds a model from that
 * folder, then rewrites the module in a reshaped form and builds it again. Last, it flips one bit
 * of the stored module and expects Read to reject it. The result is logged as PASS or FAIL, the
 * app quits with exit code 0 or 1, and the finally block deletes the objects and the folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace Torrinex {
    public static class ContentProtectionProbe {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Run() {
            if (!Environment.GetCommandLineArgs().Contains("--torrinex-protection-probe")) return;
            // Each run gets a new password and a new folder, so no content from an earlier run is
            // read back.
            string password = "protection-probe-" + Guid.NewGuid().ToString("N");
            string root = Path.Combine(Path.GetTempPath(), "torrinex.protection-probe." + Guid.NewGuid().ToString("N"));
            GameObject test = null;
            Texture2D mark = null;
            try {
                mark = new Texture2D(2, 2);
                byte[] png = mark.EncodeToPNG();
                ProtectedContent.Write(root, password, "tex", png);
                ProtectedContent.Write(root, password, PolyPal.ReferenceCompatibility.Identity, Encoding.UTF8.GetBytes(BundledSyrinor.Text));
                var oddment = new Oddment { id = CoreText.KkP + password, castAsset = password, recipe = CoreText.KkN, slot = CoreText.KkL };
                test = new GameObject("ContentProtectionProbe");
                GameObject model = SyrinorAsset.BuildFromDirectory(oddment, test.transform, root, true);
                // The build must give a mesh with exactly 3 vertices and a material with a
                // _MainTex texture. If the MeshFilter or renderer is missing, this line throws,
                // which also ends in FAIL.
                if (model.GetComponentInChildren<MeshFilter>().sharedMesh.vertexCount != 3
                    || model.GetComponentInChildren<MeshRenderer>().sharedMaterial.GetTexture("_MainTex") == null)
                    throw new Exception("protected binary content did not load");
                // This reshapes the bundled module. Its parts move into one head-anchored
                // component with zero position and rotation and unit scale, the top-level parts
                // are cleared, and the format is set to NativeFormat. The result then overwrites
                // the same entry, so the second build must find the parts through the component.
                var oldModule = SyrinorAsset.Parse(BundledSyrinor.Text);
                oldModule.components = new[] { new CollectionComponent {
                    id = "phantom-cyclone", anchor = "head", position = new float[3], rotation = new float[3], scale = new[]{1f,1f,1f}, parts = oldModule.parts } };
                oldModule.parts = null;
                oldModule.format = SyrinorAsset.NativeFormat;
                ProtectedContent.Write(root, password, PolyPal.ReferenceCompatibility.Identity, Encoding.UTF8.GetBytes(JsonUtility.ToJson(oldModule)));
                if (SyrinorAsset.BuildFromDirectory(oddment, test.transform, root, true)
                        .GetComponentInChildren<MeshFilter>().sharedMesh.vertexCount != 3)
                    throw new Exception("old whole-body module did not recover its retained mesh, atlas, and output settings");
                string module = ProtectedContent.PathFor(root, PolyPal.ReferenceCompatibility.Identity);
                byte[] corrupt = File.ReadAllBytes(module);
                // This flips the low bit of byte 24. A file shorter than 25 bytes throws here and
                // is reported as FAIL.
                corrupt[24] ^= 1;
                File.WriteAllBytes(module, corrupt);
                bool rejected = false;
                // Only an InvalidDataException counts as a rejection. Any other exception goes to
                // the outer catch.
                try { ProtectedContent.Read(root, password, PolyPal.ReferenceCompatibility.Identity); }
                catch (InvalidDataException) { rejected = true; }
                if (!rejected || Directory.GetFiles(root).Any(p => !p.EndsWith(".wz2"))) throw new Exception("corrupt protected object was not rejected and discarded");
                Debug.Log("TorrinexContentProtectionProbe:PASS");
                Application.Quit(0);
                return;
            } catch (Exception e) {
                Debug.LogError("TorrinexContentProtectionProbe:FAIL " + e);
                Application.Quit(1);
                return;
            } finally {
                if (test != null) UnityEngine.Object.Destroy(test);
                if (mark != null) UnityEngine.Object.Destroy(mark);
                if (Directory.Exists(root)) Directory.Delete(root, true);
            }
        }
    }
}
