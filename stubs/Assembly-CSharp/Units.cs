// Stand-in for the game's units and content (Assembly-CSharp: Landfall.TABS, Landfall.TABS.AI,
// TFBGames): blueprints, factions, the content database with the stock content, units with their
// data and health, and the team system. All plain: no AI, no physics.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Landfall.TABS.AI.Systems;
using Landfall.TABS.GameMode;
using Unity.Entities;
using UnityEngine;
using Object = UnityEngine.Object;

namespace TFBGames
{
    public struct UnitPoolInfo
    {
        public int poolIndex;
    }
}

namespace Landfall.TABS
{
    public enum Team { Red, Blue }

    [Serializable]
    public class DatabaseEntity
    {
        public string Name;
        public Guid GUID = Guid.NewGuid();
    }

    public class UnitBlueprint : ScriptableObject
    {
        public DatabaseEntity Entity = new DatabaseEntity();
        public GameObject UnitBase;
        public float health = 100f;
        public int cost = 100;
        public Sprite icon;
        public float sizeMultiplier = 1f;
        public float massMultiplier = 1f;

        public string Name { get { return Entity.Name; } }

        /// <summary>Places a copy of UnitBase for the team and registers its unit.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public GameObject[] Spawn(Vector3 position, Quaternion rotation, Team team, out Unit unitToSpawn,
            float sizeMultiplier = 1f, bool usePool = false, bool sendEvents = true, int unitIndex = 0,
            TFBGames.UnitPoolInfo? poolInfo = null)
        {
            GameObject go = Object.Instantiate(UnitBase, position, rotation);
            go.name = Name;
            go.transform.localScale = Vector3.one * (this.sizeMultiplier * sizeMultiplier);
            unitToSpawn = go.GetComponent<Unit>();
            unitToSpawn.unitBlueprint = this;
            unitToSpawn.Team = team;
            unitToSpawn.data.health = health;
            World.Active.GetOrCreateManager<TeamSystem>().AddUnit(unitToSpawn);
            return new[] { go };
        }
    }

    public class Faction : ScriptableObject
    {
        public DatabaseEntity Entity = new DatabaseEntity();
        public List<UnitBlueprint> Units = new List<UnitBlueprint>();
        public Sprite icon;
        public Color color = Color.white;
        public float glow;

        public string Name { get { return Entity.Name; } }
    }

    /// <summary>The factions and units that the unit picker shows, stock content first.</summary>
    public static class ContentDatabase
    {
        public static readonly List<Faction> Factions = new List<Faction>();
        public static readonly List<UnitBlueprint> Units = new List<UnitBlueprint>();

        static ContentDatabase()
        {
            GameObject holder = new GameObject("StockContent");
            holder.SetActive(false);
            holder.hideFlags = HideFlags.HideAndDontSave;
            Object.DontDestroyOnLoad(holder);

            GameObject unitBase = new GameObject("UnitBase");
            unitBase.transform.SetParent(holder.transform, false);
            Unit unit = unitBase.AddComponent<Unit>();
            unit.data = unitBase.AddComponent<DataHandler>();
            unit.data.healthHandler = unitBase.AddComponent<HealthHandler>();
            unitBase.AddComponent<AI.UnitAPI>();
            BattleScene.Block("Body", unitBase.transform, new Vector3(0f, 1f, 0f), new Vector3(0.6f, 1f, 0.4f));
            BattleScene.Block("Head", unitBase.transform, new Vector3(0f, 1.8f, 0f), new Vector3(0.4f, 0.4f, 0.4f));

            DefaultFaction = ScriptableObject.CreateInstance<Faction>();
            DefaultFaction.Entity.Name = "Kingdom";
            AddFaction(DefaultFaction);
            foreach (string name in new[] { "Peasant", "Archer", "Knight" })
            {
                UnitBlueprint blueprint = ScriptableObject.CreateInstance<UnitBlueprint>();
                blueprint.name = blueprint.Entity.Name = name;
                blueprint.UnitBase = unitBase;
                blueprint.health = name == "Knight" ? 400f : 100f;
                DefaultFaction.Units.Add(blueprint);
                AddUnit(blueprint);
            }
            DefaultUnit = DefaultFaction.Units[0];
        }

        public static Faction DefaultFaction { get; private set; }
        public static UnitBlueprint DefaultUnit { get; private set; }

        public static void AddFaction(Faction faction) { Factions.Add(faction); }
        public static void AddUnit(UnitBlueprint unit) { Units.Add(unit); }

        public static Faction FindFaction(string name) { return Factions.FirstOrDefault(f => f.Name == name); }
    }

    public class Unit : MonoBehaviour
    {
        public DataHandler data;
        public UnitBlueprint unitBlueprint;
        public bool dead;

        public Team Team { get; set; }
        public Entity Entity { get; internal set; }

        /// <summary>Takes the unit out of its team and destroys it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DestroyUnit()
        {
            World.Active.GetOrCreateManager<TeamSystem>().RemoveEntity(Entity, Team, this);
            Destroy(gameObject);
        }
    }

    public class DataHandler : MonoBehaviour
    {
        public float health;
        public HealthHandler healthHandler;
        public float muscleControl = 1f;
        public float ragdollControl = 1f;
        bool dead;

        public bool Dead
        {
            get { return dead; }
            [MethodImpl(MethodImplOptions.NoInlining)] set { dead = value; }
        }
    }

    public class HealthHandler : MonoBehaviour
    {
        public bool invulnerable;
        Unit unit;

        void Awake()
        {
            unit = GetComponentInParent<Unit>();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetInvulnerable(bool invulnerable)
        {
            this.invulnerable = invulnerable;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TakeDamage(float damage, Unit damager = null)
        {
            if (invulnerable || unit.data.Dead)
                return;
            unit.data.health -= damage;
            if (unit.data.health <= 0f)
                Die(damager);
        }

        /// <summary>Marks the unit dead and hands it to the team system's death action.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Die(Unit damager = null)
        {
            if (unit.data.Dead)
                return;
            unit.data.health = 0f;
            unit.data.Dead = true;
            unit.dead = true;
            World.Active.GetOrCreateManager<TeamSystem>().TriggerUnitDeathAction(unit);
        }
    }
}

namespace Landfall.TABS.AI
{
    public class UnitAPI : MonoBehaviour
    {
        Unit m_unit;

        void Awake()
        {
            m_unit = GetComponentInParent<Unit>();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetIsDead()
        {
            m_unit.data.Dead = true;
            m_unit.dead = true;
        }
    }
}

namespace Landfall.TABS.AI.Systems
{
    /// <summary>The units of each team on the field.</summary>
    public class TeamSystem : ComponentSystem
    {
        readonly Dictionary<Team, List<Unit>> teams = new Dictionary<Team, List<Unit>>
        {
            { Team.Red, new List<Unit>() },
            { Team.Blue, new List<Unit>() }
        };
        int lastEntity;

        public List<Unit> GetTeamUnits(Team team)
        {
            teams[team].RemoveAll(u => u == null);
            return teams[team];
        }

        public List<Unit> GetAllUnits() { return GetTeamUnits(Team.Red).Concat(GetTeamUnits(Team.Blue)).ToList(); }

        public void AddUnit(Unit unit)
        {
            unit.Entity = new Entity { Index = ++lastEntity, Version = 1 };
            GetTeamUnits(unit.Team).Add(unit);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RemoveEntity(Entity entity, Team team, Unit unit)
        {
            GetTeamUnits(team).Remove(unit);
        }

        /// <summary>Takes a dead unit off the field and tells the game mode.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TriggerUnitDeathAction(Unit unit)
        {
            RemoveEntity(unit.Entity, unit.Team, unit);
            BaseGameMode gameMode = ServiceLocator.GetService<BaseGameMode>();
            if (gameMode != null)
                gameMode.OnUnitDied(unit);
        }
    }
}
