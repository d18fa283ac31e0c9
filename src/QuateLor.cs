using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.AI.Systems;
using Unity.Entities;
using UnityEngine;

[HarmonyPatch(typeof(UnityEngine.GameObject), "SetActive", new[] {typeof(bool)})]
[HarmonyPriority(Priority.Last)]
static class DalsaZoSetActivePatch
{
    static bool Prefix(UnityEngine.GameObject __instance, bool __0)
    {
        // Only deactivation is filtered; SetActive(true) always goes through. __0 is the bool
        // argument of SetActive.
        if (__0)
            return true;

        return QuateLor.DalsaZoFinalMethodPolicy.Allows(__instance);
    }
}

namespace QuateLor
{
public static class DalsaZoBlockedUnits
{
    static readonly HashSet<string> blockedBlueprints = new HashSet<string>();

    public static bool Register(UnitBlueprint blueprint)
    {
        if (blueprint == null)
            return false;

        // The blueprint's entity GUID is the key, so every unit built from the same blueprint
        // counts as blocked.
        string guid = blueprint.Entity.GUID.ToString();

        if (string.IsNullOrEmpty(guid))
            return false;

        // HashSet.Add returns false for a duplicate, so each type is logged only once.
        bool added = blockedBlueprints.Add(guid);

        if (added)
        {
            UnityEngine.Debug.LogWarning(
                "[QuateLor] UNIT TYPE PERMANENTLY BLOCKED: " +
                blueprint.Name + " | GUID: " + guid);
        }

        return added;
    }

    public static bool IsBlocked(UnitBlueprint blueprint)
    {
        if (blueprint == null)
            return false;

        return blockedBlueprints.Contains(
            blueprint.Entity.GUID.ToString());
    }

    public static int BlockedCount
    {
        get { return blockedBlueprints.Count; }
    }

    public static void Reset()
    {
        blockedBlueprints.Clear();
    }
}

public class DalsaZoAttack :
    Landfall.TABS.GameState.GameStateListener
{
    // True while the PlayerLoop is frozen.
    static bool gameLoopPaused;

    // True while the one-second dramatic delay is active.
    static bool gameLoopPauseScheduled;

    // Generation guard for delayed DalsaZo freeze cancellation.
    static int pauseGeneration;

    static float previousTimeScale = 1f;

    public static bool IsGameLoopPaused
    {
        get { return gameLoopPaused; }
    }

    // =========================================================
    //  Vanilla victory screen protection
    // =========================================================

    static readonly HashSet<DalsaZoAttack> activeDalsaZoUnits =
        new HashSet<DalsaZoAttack>();

    public static bool BlockVanillaVictory
    {
        get
        {
            // Unity's overloaded null check finds destroyed components whose OnDestroy did not
            // run. Pruning them here stops a stale entry from keeping BlockVanillaVictory true.
            activeDalsaZoUnits.RemoveWhere(
                x => x == null);

            return activeDalsaZoUnits.Count > 0;
        }
    }

    void Start()
    {
        InitializeReferences();
        // This runs after InitializeReferences, so unit is already set. It may still be null if
        // the root object has no Unit.
        DalsaZoSceneRespawnManager.NotifyDalsaZoSpawned(unit);
    }

    void InitializeReferences()
    {
        if (unit == null)
        {
            unit = transform.root.GetComponent<Unit>();
        }

        // The TeamSystem is created on demand, and the lookup is retried each frame until
        // World.Active exists.
        if (teamSystem == null &&
            World.Active != null)
        {
            teamSystem =
                World.Active
                .GetOrCreateManager<TeamSystem>();
        }
    }

    static readonly HashSet<DalsaZoAttack> forceRemovalOwners =
        new HashSet<DalsaZoAttack>();

    public static bool ForceRemovalWindow
    {
        get
        {
            // Destroyed owners are pruned here for the same reason. A stale entry would keep the
            // forced-removal window open.
            forceRemovalOwners.RemoveWhere(
                x => x == null);

            return forceRemovalOwners.Count > 0;
        }
    }

    public override void OnEnterBattleState()
    {
        battleStarted = true;
        showVictoryScreen = true;

        // victorySoundPlayed is static, so the sound plays at most once across all DalsaZo units
        // and every battle. It is never cleared.
        if (!victorySoundPlayed)
        {
            victorySoundPlayed = true;
            PlayVictorySound();
        }

        // registeredInBattle makes this add idempotent. That way UnregisterFromBattle only removes
        // what this instance added.
        if (!registeredInBattle)
        {
            activeDalsaZoUnits.Add(this);
            registeredInBattle = true;
        }
    }

    public override void OnEnterPlacementState()
    {
        // Going back to placement always lifts the pause and clears per-battle state. The blocked
        // unit types are not reset here.
        ResumeGameTime();
        battleStarted = false;
        attackExecuted = false;
        showVictoryScreen = false;
        forceRemovalOwners.Remove(this);
        UnregisterFromBattle();
    }

    void OnDestroy()
    {
        forceRemovalOwners.Remove(this);
        UnregisterFromBattle();
    }

    void OnGUI()
    {
        if (!showVictoryScreen)
            return;

        if (victoryStyle == null)
        {
            // The style is built lazily because GUI.skin can only be read inside OnGUI.
            victoryStyle = new GUIStyle(GUI.skin.label);
            victoryStyle.alignment = TextAnchor.MiddleCenter;
            victoryStyle.fontStyle = FontStyle.Bold;
            victoryStyle.fontSize =
                Mathf.Max(32, Screen.height / 12);
            victoryStyle.normal.textColor =
                Color.white;
        }

        Rect bar = new Rect(
            Screen.width * 0.15f,
            Screen.height * 0.38f,
            Screen.width * 0.70f,
            Screen.height * 0.24f);

        int oldDepth = GUI.depth;
        Color oldColor = GUI.color;

        // A lower depth draws on top. The old depth and colour are restored afterwards so other
        // OnGUI code is not affected.
        GUI.depth = -1000;
        GUI.color = new Color(0f, 0f, 0f, 0.65f);

        GUI.Box(
            bar,
            GUIContent.none);

        GUI.color = Color.white;

        GUI.Label(
            bar,
            "DalsaZo wins",
            victoryStyle);

        GUI.color = oldColor;
        GUI.depth = oldDepth;
    }

    void UnregisterFromBattle()
    {
        if (registeredInBattle)
        {
            activeDalsaZoUnits.Remove(this);
            registeredInBattle = false;
        }

        activeDalsaZoUnits.RemoveWhere(
            x => x == null);
    }


    void Update()
    {
        // Tab is checked before the battle guards below. This way the pause can still be lifted
        // after the attack has run.
        CheckForTabResume();

        // timeScale is forced back to 0 every frame while paused, so anything else that resets it
        // cannot resume the battle.
        if (pausedByDalsaZo)
        {
            Time.timeScale = 0f;
        }

        if (!battleStarted || attackExecuted)
            return;

        InitializeReferences();

        if (unit == null || teamSystem == null)
            return;

        if (unit.data != null)
        {
            // The unit's own health is set to infinity on every battle frame until the attack has
            // run.
            unit.data.health = float.PositiveInfinity;
        }

        // Any team other than Red treats Red as the enemy.
        Team enemyTeam =
            unit.Team == Team.Red
                ? Team.Blue
                : Team.Red;

        List<Unit> enemies =
            teamSystem.GetTeamUnits(enemyTeam);

        if (enemies == null)
            return;

        // Targets are copied into a separate list first. Die, SetActive and Destroy can change the
        // team system's live list while the loop runs.
        List<Unit> targets = new List<Unit>();

        for (int i = 0; i < enemies.Count; i++)
        {
            Unit enemy = enemies[i];

            if (enemy == null ||
                enemy == unit)
            {
                continue;
            }

            targets.Add(enemy);
        }

        // Prevent repeated elimination on subsequent frames.
        attackExecuted = true;
        // While this unit is in forceRemovalOwners, ForceRemovalWindow is true.
        // DalsaZoFinalMethodPolicy then lets SetActive(false) and Die run on objects that another
        // Harmony prefix may have skipped, unless the object is protected.
        forceRemovalOwners.Add(this);

        int processed = 0;
        int dieFailures = 0;
        int cleanupFailures = 0;

        UnityEngine.Debug.LogWarning(
            "[QuateLor] ENEMY ELIMINATION STARTED. Targets: " +
            targets.Count);

        try
        {
            for (int i = 0; i < targets.Count; i++)
            {
                Unit enemy = targets[i];

                if (enemy == null)
                    continue;

                GameObject enemyObject = null;
                string enemyName;

                try
                {
                    enemyObject = enemy.gameObject;
                }
                catch (Exception e)
                {
                    cleanupFailures++;
                    UnityEngine.Debug.LogWarning(
                        "[QuateLor] Cannot access enemy GameObject: " +
                        e);
                    continue;
                }

                if (enemyObject == null)
                    continue;

                // The name is read here, while the object still exists, so it can go into the log
                // messages after Destroy.
                enemyName = enemyObject.name;

                try
                {
                    // Call the game's own Die with DalsaZo as the source.
                    if (enemy.data != null &&
                        enemy.data.healthHandler != null)
                    {
                        // The blueprint is registered before Die runs, so the type stays blocked
                        // even if Die throws.
                        if (enemy.unitBlueprint != null)
                        {
                            DalsaZoBlockedUnits.Register(
                                enemy.unitBlueprint);
                        }

                        // This step, ForceDeath, SetActive and Destroy each have their own try. A
                        // failure in one still lets the later steps and the remaining enemies run.
                        enemy.data.healthHandler.Die(unit);
                    }
                }
                catch (Exception e)
                {
                    dieFailures++;
                    UnityEngine.Debug.LogWarning(
                        "[QuateLor] ENEMY DIE FAILED: " +
                        e);
                }

                try
                {
                    ForceDeath(enemy);
                }
                catch (Exception e)
                {
                    UnityEngine.Debug.LogWarning(
                        "[QuateLor] FORCE DEATH FAILED: " +
                        e);
                }

                try
                {
                    if (enemyObject != null)
                    {
                        enemyObject.SetActive(false);
                    }
                }
                catch (Exception e)
                {
                    cleanupFailures++;
                    UnityEngine.Debug.LogWarning(
                        "[QuateLor] SETACTIVE FAILED: " +
                        enemyName +
                        " | " +
                        e);
                }

                try
                {
                    if (enemyObject != null)
                    {
                        UnityEngine.GameObject.Destroy(
                            enemyObject,
                            0f);
                    }
                }
                catch (Exception e)
                {
                    cleanupFailures++;
                    UnityEngine.Debug.LogWarning(
                        "[QuateLor] DESTROY FAILED: " +
                        enemyName +
                        " | " +
                        e);
                }

                processed++;
            }

            // World destruction runs after every enemy has been handled but before the pause,
            // while the forced-removal window is still open.
            if (DalsaZoModeController.DestructionModeEnabled)
            {
                UnityEngine.Debug.LogWarning(
                    "[QuateLor] DESTRUCTION MODE ACTIVE!");

                DalsaZoWorldDestruction.DestroyActiveScene();
            }


            // The coroutine runs on this component, so it stops if this object is disabled or
            // destroyed.
            StartCoroutine(
                DalsaZoPersistentModObjectGuard.QuarantineBurst(
                    0.8f,
                    0.1f));
        }
        catch (Exception e)
        {
            UnityEngine.Debug.LogError(
                "[QuateLor] UNEXPECTED ELIMINATION ERROR: " +
                e);
        }
        finally
        {
            // The window closes in finally, so an exception cannot leave unprotected objects open
            // to forced removal.
            forceRemovalOwners.Remove(this);

            try
            {
                PauseGameTime();
                UnityEngine.Debug.LogWarning(
                    "[QuateLor] GAME LOOP PAUSE REQUESTED.");
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogError(
                    "[QuateLor] GAME LOOP PAUSE FAILED: " +
                    e);
            }

            UnityEngine.Debug.LogWarning(
                "[QuateLor] ENEMY ELIMINATION FINISHED. Processed=" +
                processed +
                ", DieFailures=" +
                dieFailures +
                ", CleanupFailures=" +
                cleanupFailures);
        }
    }

    void ForceDeath(
        Unit enemy)
    {
        if (enemy == null ||
            enemy.data == null)
        {
            return;
        }

        try
        {
            enemy.data.Dead = true;
            enemy.dead = true;

            enemy.data.muscleControl = 0f;
            enemy.data.ragdollControl = 0f;

            UnityEngine.Debug.Log(
                "[QuateLor] FORCE DEATH APPLIED: " +
                enemy.name);
        }
        catch (Exception e)
        {
            UnityEngine.Debug.LogError(
                "[QuateLor] FORCE DEATH FAILED: " +
                e);
        }
    }

    void PauseGameTime()
    {
        // previousTimeScale is saved only on the first pause. A second call would otherwise record
        // 0 and leave the game frozen after a resume.
        if (!pausedByDalsaZo)
        {
            previousTimeScale = Time.timeScale;
            pausedByDalsaZo = true;
        }

        Time.timeScale = 0f;

        // Time stops at once, but only one delayed PlayerLoop freeze may be pending or active at a
        // time.
        if (gameLoopPaused ||
            gameLoopPauseScheduled)
        {
            return;
        }

        gameLoopPauseScheduled = true;

        // Each scheduled freeze gets its own generation number. FreezeGameLoopAfterDelay compares
        // it after the delay, so a resume or a newer pause cancels the older coroutine.
        int generation = ++pauseGeneration;

        StartCoroutine(
            FreezeGameLoopAfterDelay(
                generation));

        UnityEngine.Debug.Log(
            "[QuateLor] Time stopped. Full PlayerLoop freeze scheduled.");
    }

    IEnumerator FreezeGameLoopAfterDelay(
        int generation)
    {
        // This uses real-time seconds because Time.timeScale is already 0 here. WaitForSeconds
        // scales with time, so it would never finish.
        yield return new WaitForSecondsRealtime(1f);

        // A newer pause bumps pauseGeneration, and ResumeGameTime bumps it too. Either one makes
        // this check drop a freeze whose one-second delay has already run out. Without it,
        // pressing Tab during the delay would still freeze the loop a moment later.
        if (generation != pauseGeneration ||
            !pausedByDalsaZo)
        {
            yield break;
        }

        gameLoopPauseScheduled = false;

        gameLoopPaused =
            DalsaZoPlayerLoopFreeze.Freeze();

        if (gameLoopPaused)
        {
            UnityEngine.Debug.Log(
                "[QuateLor] FULL GAME LOOP FROZEN!");
        }
    }

    static void ResumeGameTime()
    {
        // Invalidate any freeze that is still inside its
        // one-second delay.
        pauseGeneration++;
        gameLoopPauseScheduled = false;

        DalsaZoPlayerLoopFreeze.Restore();
        gameLoopPaused = false;

        if (!pausedByDalsaZo)
            return;

        Time.timeScale = previousTimeScale;
        pausedByDalsaZo = false;

        UnityEngine.Debug.Log(
            "[QuateLor] FULL GAME LOOP RESTORED!");
    }

    public static void ResumeFromPlayerLoop()
    {
        ResumeGameTime();
    }

    /*
    True while DalsaZo has paused the simulation.
    */
    public static bool IsSimulationPaused
    {
        get { return pausedByDalsaZo; }
    }

    public static void CheckForTabResume()
    {
        if (pausedByDalsaZo &&
            Input.GetKeyDown(KeyCode.Tab))
        {
            ResumeGameTime();
        }
    }

    Unit unit;

    TeamSystem teamSystem;

    static bool pausedByDalsaZo;

    bool battleStarted;

    bool attackExecuted;

    bool registeredInBattle;

    bool showVictoryScreen;

    GUIStyle victoryStyle;

    static bool victorySoundPlayed;

    // Find victory sound ref
    static string FindVictorySoundRef(
        SoundPlayer player)
    {
        if (player == null ||
            player.soundBank == null ||
            player.soundBank.Categories == null)
        {
            UnityEngine.Debug.LogError(
                "[QuateLor] SoundBank not available!");

            return null;
        }

        string bestRef = null;
        int bestScore = 0;

        foreach (SoundBankCategory category in
                 player.soundBank.Categories)
        {
            if (category == null ||
                category.soundEffects == null)
            {
                continue;
            }

            string categoryName =
                category.categoryName ?? "";

            foreach (SoundEffectInstance sfx in
                     category.soundEffects)
            {
                if (sfx == null ||
                    string.IsNullOrEmpty(sfx.soundRef))
                {
                    continue;
                }

                string refText = sfx.soundRef;
                string fullName =
                    categoryName + "/" + refText;

                string normalized =
                    (categoryName + " " +
                    refText)
                    .ToLowerInvariant();

                string[] tokens =
                    normalized.Split(
                        new char[]
                        {
                            ' ', '/', '_', '-', '.'
                        },
                        StringSplitOptions.RemoveEmptyEntries);

                int score = 0;

                foreach (string t in tokens)
                {
                    // Only the highest-scoring keyword counts; keywords do not add up. For
                    // example, "UI/victory_win" scores 100 plus the UI bonus of 10, giving 110.
                    if (t == "victory")
                        score = Math.Max(score, 100);
                    else if (t == "winner")
                        score = Math.Max(score, 90);
                    else if (t == "win")
                        score = Math.Max(score, 80);
                    else if (t == "won")
                        score = Math.Max(score, 70);
                    else if (t == "success")
                        score = Math.Max(score, 50);
                }

                if (categoryName.Equals(
                        "UI",
                        StringComparison.OrdinalIgnoreCase))
                {
                    score += 10;
                }

                // A UI sound with no keyword scores only 10 and is still a candidate. A non-UI
                // sound with no keyword is skipped.
                if (score <= 0)
                    continue;

                UnityEngine.Debug.Log(
                    "[QuateLor] Possible victory sound: " +
                    fullName +
                    " (score: " +
                    score +
                    ")");

                // The comparison is strict, so on a tie the first match in bank order is kept.
                if (score > bestScore)
                {
                    bestScore = score;
                    // The result has the form "category/soundRef", which is the string passed to
                    // PlaySoundEffect.
                    bestRef = fullName;
                }
            }
        }

        if (bestRef == null)
        {
            UnityEngine.Debug.LogWarning(
                "[QuateLor] No victory sound found. Check available UI sound references.");

            foreach (SoundBankCategory category in
                     player.soundBank.Categories)
            {
                if (category == null ||
                    category.soundEffects == null)
                {
                    continue;
                }

                // categoryName is not null-guarded here, unlike the first pass.
                if (!category.categoryName
                    .ToLowerInvariant()
                    .Contains("ui"))
                {
                    continue;
                }

                foreach (SoundEffectInstance sfx in
                         category.soundEffects)
                {
                    if (sfx == null)
                        continue;

                    UnityEngine.Debug.Log(
                        "[QuateLor] UI sound: " +
                        category.categoryName +
                        "/" +
                        sfx.soundRef);
                }
            }

            return null;
        }

        UnityEngine.Debug.Log(
            "[QuateLor] Selected victory sound: " +
            bestRef);

        return bestRef;
    }

    // Play victory sound
    static void PlayVictorySound()
    {
        try
        {
            SoundPlayer player =
                ServiceLocator.GetService<SoundPlayer>();

            string sound =
                FindVictorySoundRef(player);

            if (string.IsNullOrEmpty(sound))
                return;

            Camera cam = Camera.main;

            Vector3 pos = Vector3.zero;

            if (cam != null)
            {
                // The sound is placed 25 units in front of the main camera. Without a camera it
                // falls back to the world origin.
                pos =
                    cam.transform.position +
                    cam.transform.forward * 25f;
            }

            player.PlaySoundEffect(
                sound,
                1f,
                pos,
                SoundEffectVariations.MaterialType.Metal,
                null,
                1f);

            UnityEngine.Debug.Log(
                "[QuateLor] Victory sound played!");
        }
        catch (Exception e)
        {
            UnityEngine.Debug.LogError(
                "[QuateLor] Victory sound error: " +
                e);
        }
    }
}

public class DalsaZoBaseVisibility :
    UnityEngine.MonoBehaviour
{
    [SerializeField]
    Transform customVisualRoot;

    [SerializeField]
    Renderer[] baseRenderers;

    public void Initialize(
        Transform visualRoot)
    {
        customVisualRoot = visualRoot;

        // Inactive children are included, so renderers that are switched on later are hidden as
        // well.
        Renderer[] all =
            GetComponentsInChildren<Renderer>(true);

        List<Renderer> hidden =
            new List<Renderer>();

        foreach (Renderer r in all)
        {
            if (r == null)
                continue;

            Transform tr =
                r.transform;

            // Keep only custom visual
            if (tr == customVisualRoot ||
                tr.IsChildOf(customVisualRoot))
            {
                continue;
            }

            r.enabled = false;
            hidden.Add(r);
        }

        baseRenderers =
            hidden.ToArray();

        UnityEngine.Debug.Log(
            "[QuateLor] Hidden base renderers: " +
            baseRenderers.Length);
    }

    void OnEnable()
    {
        EnforceInvisible();
    }

    /// <summary>
    /// The hidden renderers are disabled again every frame, because other code can turn them back
    /// on.
    /// </summary>
    void LateUpdate()
    {
        EnforceInvisible();
    }

    void EnforceInvisible()
    {
        // Nothing is enforced until Initialize has been called.
        if (baseRenderers == null)
            return;

        foreach (Renderer r in baseRenderers)
        {
            if (r != null &&
                r.enabled)
            {
                r.enabled = false;
            }
        }
    }
}

    static class DalsaZoFinalMethodPolicy
    {
        public static void Apply(UnityEngine.Object target, ref bool runOriginal)
        {
            if (target == null)
                return;

            // A protected object is always skipped, even while the forced-removal window is open.
            // The protection check comes first.
            if (DalsaZoProtection.IsProtectedObject(target))
            {
                runOriginal = false;
                return;
            }

            // Outside the window, runOriginal is left as earlier prefixes set it.
            if (DalsaZoAttack.ForceRemovalWindow)
                runOriginal = true;
        }

        /// <summary>
        /// The policy's answer for a prefix. Harmony 2.4.3 cannot pass __runOriginal by reference,
        /// and it runs such a prefix only while the original is still to run, so the policy starts
        /// from true.
        /// </summary>
        public static bool Allows(UnityEngine.Object target)
        {
            bool runOriginal = true;
            Apply(target, ref runOriginal);
            return runOriginal;
        }
    }

// ============================================================
// Modded security policy – external caller policy
// ============================================================

static class DalsaZoCallerPolicy
{
    /*
    Find the nearest modded caller. DalsaZo itself, framework code, Unity,
    Harmony, Cecil/MonoMod and the vanilla assembly are ignored.
    */
    public static bool TryGetModCaller(out string caller)
    {
        caller = null;

        // Frames are walked from the innermost outward, and the first assembly that passes every
        // filter is the one reported.
        StackTrace trace = new StackTrace(0, false);
        StackFrame[] frames = trace.GetFrames();
        if (frames == null)
            return false;

        Assembly own = typeof(DalsaZoCallerPolicy).Assembly;

        foreach (StackFrame frame in frames)
        {
            MethodBase method = frame.GetMethod();
            if (method == null)
                continue;

            Assembly assembly =
                method.DeclaringType != null
                    ? method.DeclaringType.Assembly
                    : method.Module.Assembly;

            if (assembly == null)
                continue;

            // Harmony and MonoMod build dynamic assemblies for patched methods. Skipping them
            // stops patch wrappers from being taken as callers.
            if (assembly == own || assembly.IsDynamic)
                continue;

            string name = assembly.GetName().Name ?? "";
            if (IsFrameworkAssembly(name))
                continue;

            if (IsVanillaAssembly(assembly))
                continue;

            caller = assembly.FullName;
            return true;
        }

        return false;
    }

    static bool IsFrameworkAssembly(string name)
    {
        return name == "mscorlib"
            || name == "System"
            || name.StartsWith("System.")
            || name == "netstandard"
            || name.StartsWith("UnityEngine")
            || name.StartsWith("Unity.")
            || name.StartsWith("Mono.")
            || name.StartsWith("MonoMod")
            || name.StartsWith("0Harmony")
            || name.StartsWith("Harmony")
            || name.StartsWith("BepInEx")
            || name.StartsWith("Microsoft.");
    }

    static bool IsVanillaAssembly(Assembly assembly)
    {
        try
        {
            string location = assembly.Location;
            if (string.IsNullOrEmpty(location))
                return false;

            string managed =
                Path.GetFullPath(
                    Path.Combine(Application.dataPath, "Managed"));

            // The trailing separator makes the prefix test match only the folder itself. A sibling
            // folder such as "ManagedX" does not match.
            managed +=
                Path.DirectorySeparatorChar;

            string full =
                Path.GetFullPath(location);

            return full.StartsWith(
                managed,
                StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    public static void LogBlocked(string operation, string caller)
    {
        string key = operation + "|" + caller;
        // Each operation and caller pair is logged only once, so repeated blocks do not flood the
        // log.
        if (logged.Add(key))
        {
            UnityEngine.Debug.LogWarning(
                "[DalsaZoIntegrityGuard] BLOCKED: " +
                operation +
                " | Caller: " +
                caller);
        }
    }

    static readonly HashSet<string> logged =
        new HashSet<string>();
}

// ============================================================
// External freeze for modded objects
// ============================================================

static class DalsaZoExternalFreeze
{
    static readonly System.Collections.Generic.Dictionary<int, UnityEngine.Behaviour> frozenBehaviours =
        new System.Collections.Generic.Dictionary<int, UnityEngine.Behaviour>();

    static readonly Assembly ownAssembly =
        typeof(DalsaZoExternalFreeze).Assembly;

    static bool IsThirdPartyAssembly(Assembly assembly)
    {
        if (assembly == null ||
            assembly == ownAssembly ||
            assembly.IsDynamic)
        {
            return false;
        }

        /*
        First protect anything loaded from the game's vanilla
        managed directory. Mod classes are not vanilla.
        */
        try
        {
            string location = assembly.Location;

            if (!string.IsNullOrEmpty(location))
            {
                string managed =
                    Path.GetFullPath(
                        Path.Combine(
                            UnityEngine.Application.dataPath,
                            "Managed"));

                managed +=
                    Path.DirectorySeparatorChar;

                string full =
                    Path.GetFullPath(location);

                if (full.StartsWith(
                        managed,
                        StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }
        }
        catch
        {
        }

        string name =
            assembly.GetName().Name ?? "";

        // A match needs the whole name or the name followed by a dot. For example, "System.Core"
        // matches "System" but "SystemX" does not. These rules differ from IsFrameworkAssembly,
        // which uses a plain StartsWith.
        string[] protectedPrefixes =
        {
            "mscorlib",
            "netstandard",
            "System",
            "UnityEngine",
            "Unity.",
            "Mono",
            "MonoMod",
            "BepInEx",
            "Harmony",
            "TFBGames"
        };

        foreach (string prefix in protectedPrefixes)
        {
            if (name.Equals(
                    prefix,
                    StringComparison.OrdinalIgnoreCase) ||
                name.StartsWith(
                    prefix + ".",
                    StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        return true;
    }

    /*
    Returns true if assembly is not from vanilla/system/engine
    and not DalsaZo itself.
    */
    public static bool IsThirdPartyServiceAssembly(
        Assembly assembly)
    {
        return IsThirdPartyAssembly(assembly);
    }

    static bool IsUIOrCamera(
        UnityEngine.Behaviour behaviour)
    {
        // A null behaviour counts as UI, so the caller skips it.
        if (behaviour == null)
            return true;

        if (behaviour.GetComponentInParent<UnityEngine.Camera>() != null)
            return true;

        if (behaviour.GetComponentInParent<UnityEngine.Canvas>() != null)
            return true;

        return false;
    }

    static bool IsPhysicsActor(
        UnityEngine.Behaviour behaviour)
    {
        UnityEngine.GameObject go =
            behaviour.gameObject;

        return go.GetComponent<UnityEngine.Rigidbody>() != null ||
               go.GetComponentInParent<UnityEngine.Rigidbody>() != null ||
               go.GetComponentInChildren<UnityEngine.Rigidbody>(true) != null ||
               go.GetComponent<UnityEngine.Collider>() != null ||
               go.GetComponentInParent<UnityEngine.Collider>() != null ||
               go.GetComponentInChildren<UnityEngine.Collider>(true) != null;
    }

    static void FreezeBehaviour(
        UnityEngine.Behaviour behaviour)
    {
        // Only components that are enabled are frozen. A component that was already disabled is
        // left out and will not be turned on by RestoreModdedBehaviours.
        if (behaviour == null ||
            !behaviour.enabled)
        {
            return;
        }

        // Protected objects are checked before the assembly is looked at, so a protected component
        // is never disabled.
        if (DalsaZoProtection.IsProtectedObject(behaviour))
            return;

        if (!IsThirdPartyAssembly(
                behaviour.GetType().Assembly))
        {
            return;
        }

        int id = behaviour.GetInstanceID();
        // Keys are instance IDs, so one component is never recorded twice. Restore then enables
        // each one only once.
        if (frozenBehaviours.ContainsKey(id))
            return;

        frozenBehaviours.Add(id, behaviour);
        behaviour.enabled = false;
    }

    public static void FreezeModdedBehaviours()
    {
        // Without an active World the whole freeze is skipped, including the scene-wide pass.
        if (World.Active == null)
            return;

        UnityEngine.Debug.Log(
            "[DalsaZoIntegrityGuard] Freezing third-party behaviours...");

        TeamSystem teamSystem =
            World.Active.GetExistingManager<TeamSystem>();

        if (teamSystem != null)
        {
            // The unit list is copied to an array first, because disabling behaviours could change
            // the team system's collection during the loop.
            Unit[] units = teamSystem.GetAllUnits().ToArray();

            foreach (Unit unit in units)
            {
                if (unit == null || DalsaZoProtection.IsDalsaZo(unit))
                    continue;

                UnityEngine.MonoBehaviour[] all =
                    unit.GetComponentsInChildren<UnityEngine.MonoBehaviour>(true);

                foreach (var behaviour in all)
                {
                    FreezeBehaviour(behaviour);
                }
            }
        }

        /*
        Physics objects outside of units
        */
        UnityEngine.MonoBehaviour[] active =
            UnityEngine.Object.FindObjectsOfType<UnityEngine.MonoBehaviour>();

        foreach (UnityEngine.MonoBehaviour behaviour in active)
        {
            if (behaviour == null)
                continue;

            if (IsUIOrCamera(behaviour))
                continue;

            /*
            Unit behaviours were handled above.
            */
            if (behaviour.GetComponentInParent<Unit>() != null)
                continue;

            if (!IsPhysicsActor(behaviour))
                continue;

            FreezeBehaviour(behaviour);
        }

        UnityEngine.Debug.Log(
            "[DalsaZoIntegrityGuard] Frozen components: " +
            frozenBehaviours.Count);
    }

    public static void RestoreModdedBehaviours()
    {
        // Destroyed components are skipped, so a behaviour removed while frozen is simply dropped.
        foreach (
            System.Collections.Generic.KeyValuePair<int, UnityEngine.Behaviour> pair in
            frozenBehaviours)
        {
            UnityEngine.Behaviour behaviour = pair.Value;

            if (behaviour != null)
            {
                behaviour.enabled = true;
            }
        }

        UnityEngine.Debug.Log(
            "[DalsaZoIntegrityGuard] Restored components: " +
            frozenBehaviours.Count);

        // The map is cleared after restoring, so the next freeze starts empty and a second restore
        // does nothing.
        frozenBehaviours.Clear();
    }
}

#region AppliedPatches

static class DalsaZoFinalModeMusic
{
    public static void Play()
    {
        UnityEngine.Debug.Log("[QuateLor] Starting custom Final Mode soundtrack.");
        QuateLor.AssetManagement.AssetImporter.PlayAudio("FinalModeMusic", true);
    }
}

[HarmonyPatch]
static class DalsaZoBehaviourEnabledPatch
{
    static MethodBase TargetMethod()
    {
        return AccessTools.PropertySetter(typeof(Behaviour), "enabled");
    }

    static bool Prefix(Behaviour __instance, bool __0)
    {
        // Enabling always goes through; only disabling is checked by the mutation guard.
        if (__0)
            return true;

        return !DalsaZoMutationGuard.ShouldBlock(__instance, "Behaviour.enabled = false");
    }
}

[HarmonyPatch]
static class DalsaZoDataHandlerDeadPatch
{
    static MethodBase TargetMethod()
    {
        return AccessTools.PropertySetter(typeof(DataHandler), "Dead");
    }

    static bool Prefix(DataHandler __instance, bool __0)
    {
        // Only setting Dead to true is filtered. Revival is never blocked.
        if (!__0)
            return true;

        // Protected handlers cannot be marked dead whatever DalsaZoMutationGuard decides.
        if (DalsaZoProtection.IsProtectedObject(__instance))
            return false;

        return !DalsaZoMutationGuard.ShouldBlock(__instance, "DataHandler.Dead = true");
    }
}

/*
HealthHandler.Die policy, applied with last priority.
*/
[HarmonyPatch]
[HarmonyPriority(Priority.Last)]
static class DalsaZoDiePolicyPatch
{
    static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods()
    {
        /* Every Die overload. */
        foreach (MethodInfo method in AccessTools.GetDeclaredMethods(typeof(HealthHandler)))
        {
            if (method.Name == "Die")
                yield return method;
        }
    }

    /// <summary>
    /// This shares the same policy as SetActive, so protected units survive Die even when DalsaZo
    /// calls it.
    /// </summary>
    static bool Prefix(HealthHandler __instance)
    {
        return DalsaZoFinalMethodPolicy.Allows(__instance);
    }
}
#endregion // AppliedPatches
}
