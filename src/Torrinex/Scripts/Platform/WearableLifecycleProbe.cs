/*
 * Drives repeated create, toggle, restyle and destroy cycles of wizard appearances through their
 * wear-slot rigs, and fails the run when an error or Magica-related log has been collected or a
 * state check does not hold. Start installs a log hook and native leak detection, then steps the
 * flattened Run coroutine one item per frame, checking the shared error list before each step.
 * Run, Ready and Drain share the set of seen cloth processes and two counters, and each phase
 * appends a row to trace.csv in the output folder. The run ends by writing result.json and passing
 * an exit code to Completed, or to Application.Quit when nothing is subscribed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using MagicaCloth2;
using UnityEngine;
using UnityEngine.Rendering;
using Unity.Collections;

namespace Torrinex
{
  /// <summary>
  /// Temporal harness for wearable resource generations. It uses the shipped
  /// <see cref="WizardAppearance"/>/<see cref="WearableRig"/> path rather than
  /// calling Magica directly, so the evidence reflects production setup,
  /// asynchronous construction, process shutdown, and owner destruction.
  /// </summary>
  public sealed class WearableLifecycleProbe : MonoBehaviour
  {
    /// <summary>
    /// Non-public isBuilding flag of ClothProcess, read by reflection; Run requires it to be
    /// non-null before any Building call uses it.
    /// </summary>
    private static readonly FieldInfo BuildingField =
      typeof(ClothProcess).GetField("isBuilding", BindingFlags.Instance | BindingFlags.NonPublic);
    /// <summary>
    /// Receives the exit code (0 on success, 1 on failure) in place of quitting the application.
    /// </summary>
    public Action<int> Completed;
    private readonly List<string> errors = new List<string>();
    private readonly List<GameObject> owned = new List<GameObject>();
    /// <summary>
    /// Every cloth process Record has seen, kept after its component is destroyed so Drain can
    /// still check that none is building.
    /// </summary>
    private readonly HashSet<ClothProcess> processes = new HashSet<ClothProcess>();
    private int cycleCount;
    private string output;
    private Material material;
    private OddmentCatalog catalog;
    private NativeLeakDetectionMode previousLeakDetection;
    /// <summary>
    /// Sum of rigs that were still building when their owner was destroyed; Run requires it to end
    /// above zero.
    /// </summary>
    private int inFlightDestructions;
    /// <summary>
    /// Incremented once per wizard per Ready call, so the same wizard is counted again in each
    /// phase.
    /// </summary>
    private int completedWizards;

    /// <summary>
    /// Written to result.json by JsonUtility, which serializes these public fields.
    /// </summary>
    [Serializable]
    private sealed class Results
    {
      public string platform;
      public string version;
      public string phase;
      public int cycles;
      public int completedWizards;
      public int inFlightDestructions;
      public int teams;
      public int spaces;
      public int cloths;
      public bool passed;
    }

    private static void Require(bool condition, string message)
    {
      if (!condition) throw new Exception(message);
    }

    private static WearableRig[] Rigs(WizardAppearance wizard)
    {
      return wizard.GetComponentsInChildren<WearableRig>(true);
    }

    /// <summary>
    /// A null cloth counts as not building.
    /// </summary>
    private static bool Building(MagicaCloth cloth)
    {
      return cloth != null && Building(cloth.Process);
    }

    private static bool Building(ClothProcess process)
    {
      return process != null && (bool)BuildingField.GetValue(process);
    }

    private static int Teams
    {
      // Zero when the manager has no team system yet.
      get { return MagicaManager.Team == null ? 0 : MagicaManager.Team.TrueTeamCount; }
    }

    private static int Spaces
    {
      // Includes inactive objects, so deactivated wizards still count against the empty-state
      // checks.
      get { return FindObjectsByType<WearableSimulationSpace>(FindObjectsInactive.Include, FindObjectsSortMode.None).Length; }
    }

    private static int Cloths
    {
      get { return FindObjectsByType<MagicaCloth>(FindObjectsInactive.Include, FindObjectsSortMode.None).Length; }
    }

    private void Record(int cycle, string phase)
    {
      // Registers each current cloth's process first, so the building count also covers processes
      // whose cloth has since been destroyed.
      foreach (MagicaCloth cloth in FindObjectsByType<MagicaCloth>(FindObjectsInactive.Include,
                 FindObjectsSortMode.None)) processes.Add(cloth.Process);
      int building = processes.Count(Building);
      // Column order matches the header Start writes.
      File.AppendAllText(output + "/trace.csv", string.Format(
        "{0},{1},{2},{3},{4},{5},{6},{7},{8}\n",
        cycle, phase, Time.frameCount, Teams, Spaces, Cloths,
        building, inFlightDestructions, completedWizards));
    }

    private void SaveResult(bool passed, string phase)
    {
      File.WriteAllText(output + "/result.json", JsonUtility.ToJson(new Results
      {
        platform = Application.platform.ToString(),
        version = Application.unityVersion,
        phase = phase,
        cycles = cycleCount,
        completedWizards = completedWizards,
        inFlightDestructions = inFlightDestructions,
        teams = Teams,
        spaces = Spaces,
        cloths = Cloths,
        passed = passed
      }, true));
    }

    private void Finish(int code)
    {
      if (Completed != null) Completed(code);
      else Application.Quit(code);
    }

    /// <summary>
    /// Steps nested coroutines depth-first on one stack: when Run yields Ready(...), Ready is
    /// pushed and stepped in place; its null frame waits pass out to the caller, and when it ends
    /// it is popped and Run resumes.
    /// </summary>
    private static IEnumerator Flatten(IEnumerator root)
    {
      Stack<IEnumerator> stack = new Stack<IEnumerator>();
      stack.Push(root);
      while (stack.Count > 0)
      {
        IEnumerator current = stack.Peek();
        if (!current.MoveNext()) { stack.Pop(); continue; }
        // Only IEnumerator values are descended into; any other yielded value, including null, is
        // passed through unchanged.
        IEnumerator nested = current.Current as IEnumerator;
        if (nested != null) stack.Push(nested);
        else yield return current.Current;
      }
    }

    private void Logged(string message, string stack, LogType type)
    {
      // Keeps errors, exceptions and asserts, plus messages of any other type that mention
      // NullReference or MagicaCloth.
      if (type != LogType.Error && type != LogType.Exception && type != LogType.Assert &&
          !message.Contains("NullReference") && !message.Contains("MagicaCloth"))
        return;
      // Locked because the threaded log callback may run off the main thread.
      lock (errors) errors.Add(message + "\n" + stack);
    }

    private IEnumerator Start()
    {
      output = Environment.GetEnvironmentVariable("TORRINEX_WEARABLE_LIFECYCLE_OUTPUT") ??
        "<persistent-cache>/wearable-lifecycle";
      Directory.CreateDirectory(output);
      File.WriteAllText(output + "/trace.csv", "cycle,phase,frame,teams,spaces,cloths,building,inFlightDestructions,completedWizards\n");
      previousLeakDetection = NativeLeakDetection.Mode;
      // Stack traces make native leak reports traceable; OnDestroy restores the previous mode.
      NativeLeakDetection.Mode = NativeLeakDetectionMode.EnabledWithStackTrace;
      Application.logMessageReceivedThreaded += Logged;
      IEnumerator workload = Flatten(Run());

      while (true)
      {
        object current;
        try
        {
          // Any message collected since the previous step fails the run before the workload
          // advances again.
          lock (errors) Require(errors.Count == 0, "pre-run Magica error: " + errors.FirstOrDefault());
          // The step runs inside try so a Require thrown in Run, Ready or Drain is caught; C#
          // forbids yield return inside a try with a catch, so the value is stored and yielded
          // below.
          if (!workload.MoveNext()) break;
          current = workload.Current;
        }
        catch (Exception exception)
        {
          // Dumps every collected message before the failure row and result are written.
          lock (errors) File.WriteAllLines(output + "/thrown-magica-messages.txt", errors);
          Record(-1, "failed");
          Debug.LogError("WEARABLE_LIFECYCLE_FAIL " + exception);
          SaveResult(false, "failed");
          Finish(1);
          yield break;
        }
        yield return current;
      }
      Debug.Log(string.Format(
        "WEARABLE_LIFECYCLE_OK completedWizards={0} inFlightDestructions={1} teams={2} spaces={3} cloths={4}",
        completedWizards, inFlightDestructions, Teams, Spaces, Cloths));
      SaveResult(true, "complete");
      Finish(0);
    }

    /// <summary>
    /// Builds one disabled WizardAppearance at x = index * 2 (index 3 gives x = 6), using the
    /// shared material for both presets, then applies the look for that index.
    /// </summary>
    private WizardAppearance Create(int index)
    {
      GameObject root = new GameObject("wearable-lifecycle-" + index);
      owned.Add(root);
      root.transform.position = new Vector3(index * 2f, 0f, 0f);
      WizardAppearance wizard = root.AddComponent<WizardAppearance>();
      wizard.enabled = false;
      wizard.clothPresets = new[] { material };
      wizard.trimPresets = new[] { material };
      wizard.Build();
      Look(wizard, index);
      return wizard;
    }

    private void Look(WizardAppearance wizard, int index)
    {
      // Example: index 5 gives 5 % 4 = 1, "robe.red", and, being odd, "scarf.the_camel".
      string outfit = new[] { "robe.high_messenger", "robe.red",
        "robe.the_banker", "robe.triumpher_gray" }[index % 4];
      string scarf = index % 2 == 0 ? "scarf.crimson" : "scarf.the_camel";
      // Passes only catalog items whose id matches the outfit or the scarf; if none match, the set
      // is empty.
      wizard.Wardrobe.SetLook(catalog.items.Where(item => item.id == outfit || item.id == scarf), false);
    }

    /// <summary>
    /// Polls every frame, for up to 30 real seconds, until every rig of every surviving wizard is
    /// Ready, failing at once on a wizard with no rigs or a Failed rig; then checks each rig runs
    /// with finite bone positions and no colliders, counts the wizard and records the phase.
    /// </summary>
    private IEnumerator Ready(IEnumerable<WizardAppearance> subjects, int cycle, string phase)
    {
      // Null entries from destroyed owners are dropped; the array is fixed at call time.
      WizardAppearance[] live = subjects.Where(wizard => wizard != null).ToArray();
      float deadline = Time.realtimeSinceStartup + 30f;
      while (true)
      {
        bool all = true;
        foreach (WizardAppearance wizard in live)
        {
          WearableRig[] rigs = Rigs(wizard);
          Require(rigs.Length > 0, "wardrobe-lifecycle wizard has no wear-slot rigs: " + wizard.name);
          Require(rigs.All(rig => !rig.Failed), "wear-slot rig failed before its real Magica proof: " + wizard.name);
          all &= rigs.All(rig => rig.Ready);
        }
        if (all) break;
        // The deadline is only checked after a pass where some rig was not ready.
        Require(Time.realtimeSinceStartup < deadline, "timed out waiting for wear-slot readiness: " + phase);
        yield return null;
      }
      foreach (WizardAppearance wizard in live)
      {
        foreach (WearableRig rig in Rigs(wizard))
        {
          rig.SetVisibilityCulling(false);
          Require(rig.Cloth != null && rig.Cloth.Process.IsRunning(), "rig final state is non-running");
          Require(rig.Bones.All(bone => bone != null && float.IsFinite(bone.position.x) && float.IsFinite(bone.position.y) && float.IsFinite(bone.position.z)),
            "running rig has a destroyed borrowed bone");
        }
        // A runtime wear-slot rig must not carry colliders from generated equipment.
        Require(wizard.GetComponentsInChildren<Collider>().Length == 0,
          "wear-slot cloth rig collider census is non-zero");
        completedWizards++;
      }
      Record(cycle, phase);
    }

    /// <summary>
    /// Waits frame by frame, for up to 20 real seconds, until there are no teams, spaces or cloths
    /// and no seen process is building, then waits four more frames and requires the same state,
    /// catching anything that reappears.
    /// </summary>
    private IEnumerator Drain(int cycle)
    {
      float deadline = Time.realtimeSinceStartup + 20f;
      while (true)
      {
        // Yields before checking because Destroy only takes effect at the end of the frame.
        yield return null;
        Require(Time.realtimeSinceStartup < deadline,
          string.Format("asynchronous wearable shutdown timed out: teams={0} spaces={1} cloths={2}", Teams, Spaces, Cloths));
        if (Teams == 0 && Spaces == 0 && Cloths == 0 && !processes.Any(Building)) break;
      }
      for (int i = 0; i < 4; i++) yield return null;
      Require(Teams == 0 && Spaces == 0 && Cloths == 0 && !processes.Any(Building),
        "wearable process survived repeated later frames");
      Record(cycle, "drained");
    }

    private IEnumerator Run()
    {
      Require(BuildingField != null, "MagicaCloth ClothProcess internal building flag was not found");
      // Default of 24; an override must parse and lie in 4..128, and a failed TryParse leaves 0,
      // which the range check rejects.
      cycleCount = 24;
      string requestedCycles = Environment.GetEnvironmentVariable("TORRINEX_WEARABLE_LIFECYCLE_CYCLES");
      if (!string.IsNullOrEmpty(requestedCycles))
        Require(int.TryParse(requestedCycles, out cycleCount) && cycleCount >= 4 && cycleCount <= 128,
          "TORRINEX_WEARABLE_LIFECYCLE_CYCLES must be an integer 4..128");
      Application.runInBackground = true;
      Environment.SetEnvironmentVariable("MAGICACLOTH2_EXCEPTION_DEBUG", "true");
      Time.captureDeltaTime = 0f;
      QualitySettings.vSyncCount = 0;
      Application.targetFrameRate = 120;

      material = new Material(Resources.Load<Shader>("Torrinex/Lit"));
      material.SetColor("_Color", WizardPalette.Indigo);
      catalog = JsonUtility.FromJson<OddmentCatalog>(Resources.Load<TextAsset>("oddments").text);
      // Counts taken later are only meaningful if no Magica state exists before the first cycle.
      Require(Teams == 0 && Spaces == 0 && Cloths == 0,
        "lifecycle array must start with no Magica state");

      for (int cycle = 0; cycle < cycleCount; cycle++)
      {
        Record(cycle, "before-create");
        // Six wizards per cycle with indices cycle..cycle+5, so looks rotate between cycles; cycle
        // 2 uses indices 2 to 7.
        WizardAppearance[] batch = Enumerable.Range(0, 6).Select(
          index => Create(index + cycle)).ToArray();
        // Wizards 0, 2 and 4 spend one frame inactive before all are activated.
        for (int index = 0; index < batch.Length; index += 2)
          batch[index].gameObject.SetActive(false);
        yield return null;
        foreach (WizardAppearance wizard in batch) wizard.gameObject.SetActive(true);
        yield return Ready(batch, cycle, "created-inactive");
        foreach (WizardAppearance wizard in batch) wizard.gameObject.SetActive(false);
        for (int frame = 0; frame < 3; frame++) yield return null;
        foreach (WizardAppearance wizard in batch) wizard.gameObject.SetActive(true);
        yield return Ready(batch, cycle, "reenabled");
        Record(cycle, "inactive-held");

        // Shifting each index by one more moves every wizard to a different outfit; in cycle 0
        // wizard 0 moves from look 0 to look 1.
        for (int index = 0; index < batch.Length; index++)
          Look(batch[index], index + cycle + 1);
        float deadline = Time.realtimeSinceStartup + 2f;
        // Stops once any rig is building, once every rig is Ready, or after 2 real seconds, so the
        // destruction below can catch a build in progress.
        while (!batch.Any(wizard => Rigs(wizard).Any(rig => Building(rig.Cloth))) &&
          batch.Any(wizard => Rigs(wizard).Any(rig => !rig.Ready)) &&
          Time.realtimeSinceStartup < deadline)
          yield return null;
        Record(cycle, "reconfigured");

        // Destroy every other owner while construction may still be running.
        for (int index = 1; index < batch.Length; index += 2)
        {
          // Building rigs are counted before Destroy, over wizards 1, 3 and 5.
          inFlightDestructions += Rigs(batch[index]).Count(rig => Building(rig.Cloth));
          Destroy(batch[index].gameObject);
          // Nulled so the later filters and Ready skip the destroyed owners.
          batch[index] = null;
        }
        // Survivors are restyled while inactive, then reactivated after one frame.
        foreach (WizardAppearance wizard in batch.Where(w => w != null))
        {
          wizard.gameObject.SetActive(false);
          Look(wizard, cycle + 2);
        }
        yield return null;
        foreach (WizardAppearance wizard in batch.Where(w => w != null)) wizard.gameObject.SetActive(true);
        yield return Ready(batch, cycle, "surviving-during-destruction");
        // All survivors are destroyed before Drain checks that every Magica state is gone.
        foreach (WizardAppearance wizard in batch.Where(w => w != null)) Destroy(wizard.gameObject);
        yield return Drain(cycle);
      }

      Require(inFlightDestructions > 0, "lifecycle never destroyed an active build");
      Destroy(material);
      yield return null;
      Record(cycleCount, "complete");
    }

    /// <summary>
    /// Unhooks logging, restores leak detection and destroys any wizard roots and the material
    /// still alive.
    /// </summary>
    private void OnDestroy()
    {
      Application.logMessageReceivedThreaded -= Logged;
      NativeLeakDetection.Mode = previousLeakDetection;
      foreach (GameObject root in owned) if (root != null) Destroy(root);
      if (material != null) Destroy(material);
    }
  }
}
