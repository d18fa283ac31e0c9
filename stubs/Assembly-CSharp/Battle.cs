// Stand-in for the game's battle (Assembly-CSharp: Landfall.TABS.GameState, GameMode, UnitPlacement,
// Landfall.MonoBatch, and the global ServiceLocator, SoundPlayer, EscapeMenuComponent, LocalizeText):
// game state, winner, batched updates, services, sounds, the escape menu, and the battle scene that
// holds them. Nothing sounds: SoundPlayer records what it was asked to play.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Landfall.MonoBatch;
using Landfall.TABS.AI.Systems;
using Landfall.TABS.GameMode;
using Landfall.TABS.GameState;
using Landfall.TABS.UnitPlacement;
using TMPro;
using Unity.Entities;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.LowLevel;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Landfall.TABS.GameState
{
    public abstract class GameStateListener : MonoBehaviour
    {
        public abstract void OnEnterBattleState();
        public abstract void OnEnterPlacementState();
    }

    /// <summary>Moves the game between placement and battle and tells the active listeners.</summary>
    public class GameStateManager : MonoBehaviour
    {
        public bool InBattle { get; private set; }

        public void EnterBattleState()
        {
            InBattle = true;
            foreach (GameStateListener listener in FindObjectsOfType<GameStateListener>())
                listener.OnEnterBattleState();
        }

        public void EnterPlacementState()
        {
            InBattle = false;
            foreach (GameStateListener listener in FindObjectsOfType<GameStateListener>())
                listener.OnEnterPlacementState();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnMatchOver(Team winner)
        {
            Debug.Log("[Game] Match over. Winner: " + winner);
        }
    }
}

namespace Landfall.TABS.GameMode
{
    /// <summary>Decides a winner once a team has no units left in a battle.</summary>
    public class BaseGameMode : MonoBehaviour
    {
        public Team? Winner { get; private set; }

        /// <summary>Units that died or were taken off the field since the scene loaded.</summary>
        public int unitsLost;

        public bool MatchOver { get; [MethodImpl(MethodImplOptions.NoInlining)] set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnUnitDied(Unit unit)
        {
            unitsLost++;
            DelayedCheckMatchOver();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnUnitRemoved(Unit unit, Team team)
        {
            unitsLost++;
            DelayedCheckMatchOver();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void DelayedCheckMatchOver()
        {
            GameStateManager state = ServiceLocator.GetService<GameStateManager>();
            TeamSystem teams = World.Active.GetOrCreateManager<TeamSystem>();
            if (!MatchOver && state != null && state.InBattle &&
                (teams.GetTeamUnits(Team.Red).Count == 0 || teams.GetTeamUnits(Team.Blue).Count == 0))
            {
                DecideWinner();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DecideWinner()
        {
            TeamSystem teams = World.Active.GetOrCreateManager<TeamSystem>();
            OnWinnerDecided(teams.GetTeamUnits(Team.Red).Count > 0 ? Team.Red : Team.Blue);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void OnWinnerDecided(Team winner)
        {
            Winner = winner;
            MatchOver = true;
            ServiceLocator.GetService<GameStateManager>().OnMatchOver(winner);
        }
    }
}

namespace Landfall.TABS.UnitPlacement
{
    public class UnitPlacementBrush : MonoBehaviour
    {
        /// <summary>Takes a placed unit off the field.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RemoveUnitInternal(Unit unit)
        {
            World.Active.GetOrCreateManager<TeamSystem>().RemoveEntity(unit.Entity, unit.Team, unit);
            ServiceLocator.GetService<BaseGameMode>().OnUnitRemoved(unit, unit.Team);
            Destroy(unit.gameObject);
        }
    }
}

namespace Landfall.MonoBatch
{
    /// <summary>
    /// The game's batched update service: runs OnUpdate and OnFixedUpdate from systems of its own in
    /// the PlayerLoop, and counts the batched frames it ran.
    /// </summary>
    public class MonoBatchService : MonoBehaviour
    {
        public int updates;
        public int fixedUpdates;

        void OnEnable()
        {
            PlayerLoopSystem loop = PlayerLoop.GetCurrentPlayerLoop();
            loop.subSystemList = loop.subSystemList.Select(group =>
            {
                if (group.type == typeof(UnityEngine.PlayerLoop.Update))
                    group.subSystemList = group.subSystemList.Concat(new[] { System(OnUpdate) }).ToArray();
                else if (group.type == typeof(UnityEngine.PlayerLoop.FixedUpdate))
                    group.subSystemList = group.subSystemList.Concat(new[] { System(OnFixedUpdate) }).ToArray();
                return group;
            }).ToArray();
            PlayerLoop.SetPlayerLoop(loop);
        }

        void OnDestroy()
        {
            PlayerLoopSystem loop = PlayerLoop.GetCurrentPlayerLoop();
            loop.subSystemList = loop.subSystemList.Select(group =>
            {
                group.subSystemList = group.subSystemList?.Where(s => s.type != typeof(MonoBatchService)).ToArray();
                return group;
            }).ToArray();
            PlayerLoop.SetPlayerLoop(loop);
        }

        static PlayerLoopSystem System(PlayerLoopSystem.UpdateFunction update)
        {
            return new PlayerLoopSystem { type = typeof(MonoBatchService), updateDelegate = update };
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void OnUpdate() { updates++; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void OnFixedUpdate() { fixedUpdates++; }
    }
}

/// <summary>Finds the game's services on the battle's service object.</summary>
public class ServiceLocator : MonoBehaviour
{
    static ServiceLocator current;

    void Awake() { current = this; }

    public static T GetService<T>()
    {
        return current != null ? current.GetComponentInChildren<T>(true) : default(T);
    }
}

public class SoundEffectInstance
{
    public string soundRef;
}

public class SoundBankCategory
{
    public string categoryName;
    public SoundEffectInstance[] soundEffects;
}

public class SoundBank
{
    public SoundBankCategory[] Categories;
}

public class SoundEffectVariations
{
    public enum MaterialType { Default, Wood, Metal, Flesh }
}

public class SoundPlayer : MonoBehaviour
{
    public SoundBank soundBank;

    /// <summary>Every "category/soundRef" asked for, in order.</summary>
    public readonly List<string> played = new List<string>();

    public void PlaySoundEffect(string soundRef, float volume, Vector3 position,
        SoundEffectVariations.MaterialType materialType, Transform followTransform, float pitch)
    {
        played.Add(soundRef);
    }
}

/// <summary>Puts the current language's text for its key on the label beside it.</summary>
public class LocalizeText : MonoBehaviour
{
    static readonly Dictionary<string, string> english = new Dictionary<string, string>
    {
        { "MENU_RESUME", "Resume" }
    };

    public string m_Key;

    void OnEnable() { Apply(); }
    void Update() { Apply(); }

    void Apply()
    {
        TMP_Text label = GetComponent<TMP_Text>();
        if (label != null && m_Key != null && english.TryGetValue(m_Key, out string text))
            label.text = text;
    }
}

/// <summary>The menu that Escape opens and closes; its Resume button closes it.</summary>
public class EscapeMenuComponent : MonoBehaviour
{
    [SerializeField] internal Transform m_ButtonsContainer;
    [SerializeField] internal Button m_ResumeButton;

    public bool IsOpen { get; private set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake() { m_ButtonsContainer.gameObject.SetActive(false); }

    void Update()
    {
        if (!Input.GetKeyDown(KeyCode.Escape))
            return;
        if (IsOpen)
            OnClose();
        else
            OnOpen();
    }

    public void Resume() { OnClose(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnOpen()
    {
        IsOpen = true;
        m_ButtonsContainer.gameObject.SetActive(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnClose()
    {
        IsOpen = false;
        m_ButtonsContainer.gameObject.SetActive(false);
    }
}

namespace Landfall.TABS
{
    /// <summary>The battle scene of each map, in the stand-in's build settings.</summary>
    public static class BattleScene
    {
        public static readonly string[] Maps = { "Farm", "Castle" };

        static BattleScene()
        {
            foreach (string map in Maps)
                SceneManager.AddToBuild(map, Build);
        }

        public static void Load(string map = "Farm") { SceneManager.LoadScene(map); }

        static void Build()
        {
            if (World.Active == null)
                World.Active = new World("Default World");

            GameObject map = new GameObject("Map");
            Block("Ground", map.transform, Vector3.zero, new Vector3(100f, 0.2f, 100f)).AddComponent<BoxCollider>();
            Block("Rock", map.transform, new Vector3(8f, 1f, 3f), new Vector3(2f, 2f, 2f));
            Child("Terrain", map.transform).AddComponent<Terrain>();
            Light sun = Child("Sun", map.transform).AddComponent<Light>();
            Child("ReflectionProbe", map.transform).AddComponent<ReflectionProbe>();
            RenderSettings.sun = sun;
            RenderSettings.skybox = new Material(Shader.Find("Skybox/Procedural"));
            RenderSettings.fog = true;

            GameObject camera = new GameObject("Main Camera");
            camera.AddComponent<Camera>();
            camera.AddComponent<AudioListener>();
            camera.transform.position = new Vector3(0f, 10f, -30f);

            GameObject events = new GameObject("EventSystem");
            events.AddComponent<EventSystem>();
            events.AddComponent<StandaloneInputModule>();

            GameObject canvas = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            EscapeMenuComponent menu = Child("EscapeMenu", canvas.transform).AddComponent<EscapeMenuComponent>();
            menu.m_ButtonsContainer = Child("Buttons", menu.transform).transform;
            GameObject resume = Child("Resume", menu.m_ButtonsContainer);
            menu.m_ResumeButton = resume.AddComponent<Button>();
            menu.m_ResumeButton.image = resume.AddComponent<Image>();
            menu.m_ResumeButton.onClick.AddPersistentListener(menu, "Resume");
            GameObject label = Child("Label", resume.transform);
            label.AddComponent<TextMeshProUGUI>().text = "Resume";
            label.AddComponent<LocalizeText>().m_Key = "MENU_RESUME";

            GameObject services = new GameObject("ServiceLocator");
            services.AddComponent<ServiceLocator>();
            services.AddComponent<SoundPlayer>().soundBank = new SoundBank
            {
                Categories = new[]
                {
                    Category("UI", "click", "victory_fanfare", "defeat"),
                    Category("Battle", "win_horn", "hit", "death")
                }
            };
            services.AddComponent<GameStateManager>();
            services.AddComponent<BaseGameMode>();
            services.AddComponent<MonoBatchService>();
            services.AddComponent<UnitPlacementBrush>();
        }

        static SoundBankCategory Category(string name, params string[] sounds)
        {
            return new SoundBankCategory
            {
                categoryName = name,
                soundEffects = sounds.Select(s => new SoundEffectInstance { soundRef = s }).ToArray()
            };
        }

        static GameObject Child(string name, Transform parent)
        {
            GameObject go = parent is RectTransform ? new GameObject(name, typeof(RectTransform)) : new GameObject(name);
            go.transform.SetParent(parent, false);
            return go;
        }

        /// <summary>A box with a renderer, placed under parent.</summary>
        internal static GameObject Block(string name, Transform parent, Vector3 position, Vector3 size)
        {
            GameObject go = Child(name, parent);
            go.transform.localPosition = position;
            go.transform.localScale = size;
            go.AddComponent<MeshFilter>().sharedMesh = box ?? (box = BoxMesh());
            go.AddComponent<MeshRenderer>().sharedMaterials = new[] { new Material(Shader.Find("Standard")) };
            return go;
        }

        static Mesh box;

        static Mesh BoxMesh()
        {
            Mesh mesh = new Mesh { name = "Box" };
            mesh.vertices = Enumerable.Range(0, 8)
                .Select(i => new Vector3((i & 1) - 0.5f, ((i >> 1) & 1) - 0.5f, ((i >> 2) & 1) - 0.5f)).ToArray();
            mesh.subMeshCount = 1;
            mesh.SetTriangles(new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 }, 0);
            return mesh;
        }
    }
}
