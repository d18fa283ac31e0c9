// Plays the host's part for the tests, as examples/Host does: the plug-in starts once on a persistent
// object, as BepInEx starts it; each test then loads a fresh battle scene, places units through the
// game's Spawn and steps frames.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Landfall.TABS;
using Landfall.TABS.AI.Systems;
using Landfall.TABS.GameState;
using QuateLor;
using Unity.Entities;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuateLor.Tests
{
    static class Game
    {
        public static readonly List<string> Log = new List<string>();
        public static readonly string StartLog;
        public static readonly Assembly OtherMod =
            Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "..", "plugins", "OtherMod.dll"));

        static Game()
        {
            Application.logMessageReceived += (text, stack, type) => Log.Add(text);
            BattleScene.Load();
            GameObject manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            manager.AddComponent<QuateLorPlugin>();
            EngineLoop.Step(2);
            StartLog = string.Join("\n", Log);
        }

        /// <summary>The newest: each QuateLorMain made registers a DalsaZo of its own.</summary>
        public static UnitBlueprint DalsaZo
        {
            get { return ContentDatabase.Factions.Last(f => f.Name == "DalsaZo Mythos").Units.Single(u => u.Name == "DalsaZo"); }
        }

        public static UnitBlueprint Stock(string name) { return ContentDatabase.DefaultFaction.Units.Single(u => u.Name == name); }

        public static TeamSystem Teams { get { return World.Active.GetOrCreateManager<TeamSystem>(); } }
        public static string Logged { get { return string.Join("\n", Log); } }

        /// <summary>A fresh battle scene, with the mod's per-process state back to a new game's.</summary>
        public static void NewBattle(string map = "Farm")
        {
            DalsaZoAttack.ResumeFromPlayerLoop();
            Time.timeScale = 1f;
            DalsaZoBlockedUnits.Reset();
            SetStatic(typeof(DalsaZoModeController), "DestructionModeEnabled", false);
            SetStatic(typeof(DalsaZoModeController), "FinalModeEnabled", false);
            SetStatic(typeof(DalsaZoAttack), "victorySoundPlayed", false);
            SetStatic(typeof(DalsaZoMonoBatchDispatcher), "updateFreezeLogged", false);
            ((System.Collections.IDictionary)GetStatic(typeof(DalsaZoSceneRespawnManager), "records")).Clear();
            BattleScene.Load(map);
            Log.Clear();
        }

        public static Unit Spawn(UnitBlueprint blueprint, Team team, float z = 0f)
        {
            blueprint.Spawn(new Vector3(0f, 0f, z), Quaternion.identity, team, out Unit unit);
            return unit;
        }

        /// <summary>Places DalsaZo for Red and the given stock units for Blue, and starts the battle.</summary>
        public static Unit Battle(params string[] blue)
        {
            Unit dalsaZo = Spawn(DalsaZo, Team.Red, -10f);
            foreach (string name in blue)
                Spawn(Stock(name), Team.Blue, 10f);
            EngineLoop.Step();
            ServiceLocator.GetService<GameStateManager>().EnterBattleState();
            return dalsaZo;
        }

        public static void Call(string type, string method, params object[] args)
        {
            OtherMod.GetType(type).GetMethod(method).Invoke(null, args);
        }

        static object GetStatic(Type type, string name)
        {
            return type.GetField(name, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).GetValue(null);
        }

        static void SetStatic(Type type, string name, object value)
        {
            FieldInfo field = type.GetField(name, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
            if (field != null)
                field.SetValue(null, value);
            else
                type.GetProperty(name).SetValue(null, value);
        }
    }
}
