using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Landfall.TABS;
using QuateLor.AssetManagement;
using QuateLor.TABSSimp;
using UnityEngine;
using Xunit;

namespace QuateLor.Tests
{
    public class PluginTests
    {
        [Fact]
        public void StartRegistersTheFactionAndTheDalsaZoUnitWithItsOwnBase()
        {
            Game.NewBattle();
            Faction faction = ContentDatabase.FindFaction("DalsaZo Mythos");
            Assert.Equal("Hillary", faction.icon.name);
            Assert.Equal("RGBA(0.847, 0.259, 0.184, 1.000)", faction.color.ToString());

            UnitBlueprint unit = Game.DalsaZo;
            Assert.Contains(unit, ContentDatabase.Units);
            Assert.Equal(float.PositiveInfinity, unit.health);
            Assert.Equal(1000, unit.cost);
            Assert.Equal("Teacher", unit.icon.name);
            Assert.Equal((1.2f, 20f), (unit.sizeMultiplier, unit.massMultiplier));

            GameObject unitBase = unit.UnitBase;
            Assert.NotSame(ContentDatabase.DefaultUnit.UnitBase, unitBase);
            Assert.False(unitBase.activeInHierarchy);
            Assert.NotNull(unitBase.GetComponent<DalsaZoBaseProbe>());
            Assert.NotNull(unitBase.GetComponent<DalsaZoAttack>());
            Assert.NotNull(unitBase.GetComponent<DalsaZoIndestructibleTag>());
            Assert.NotNull(unitBase.GetComponent<DalsaZoBaseVisibility>());
            Transform visual = unitBase.transform.Find("DalsaZo_Visual");
            Assert.Equal(Utilities.blenderToUnity, visual.localRotation);
            Assert.True(visual.GetComponent<MeshRenderer>().enabled);
            Assert.All(unitBase.transform.Find("Body").GetComponentsInChildren<Renderer>(true), r => Assert.False(r.enabled));
            Assert.Contains("BLUEPRINT BASE MATCH: True", Game.StartLog);
            Assert.Contains("Custom UnitBase assigned!", Game.StartLog);

            // Every patch class of the mod is applied, once, however often QuateLorMain is made.
            MethodBase die = AccessTools.Method(typeof(HealthHandler), "Die");
            int prefixes = Harmony.GetPatchInfo(die).Prefixes.Count;
            new QuateLorMain();
            Assert.Equal(prefixes, Harmony.GetPatchInfo(die).Prefixes.Count);

            // A model whose renderer sits on a child leaves the unit its stock base, and the start goes on.
            var models = (Dictionary<string, GameObject>)typeof(AssetImporter)
                .GetField("models", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            GameObject model = models["DalsaZo_Blockout8"], parted = new GameObject("Parted");
            new GameObject("Mesh").AddComponent<MeshRenderer>().transform.SetParent(parted.transform, false);
            models["DalsaZo_Blockout8"] = parted;
            try { new QuateLorMain(); }
            finally { models["DalsaZo_Blockout8"] = model; }
            Assert.Same(ContentDatabase.DefaultUnit.UnitBase, Game.DalsaZo.UnitBase);
            Assert.Contains("Visual has no MeshFilter or MeshRenderer!", Game.Logged);
            ContentDatabase.Units.Remove(Game.DalsaZo);
            ContentDatabase.Factions.RemoveAt(ContentDatabase.Factions.Count - 1);
            var applied = Harmony.GetAllPatchedMethods().SelectMany(m =>
            {
                Patches p = Harmony.GetPatchInfo(m);
                return p.Prefixes.Concat(p.Postfixes).Concat(p.Finalizers).Select(x => x.PatchMethod.DeclaringType);
            }).ToList();
            foreach (System.Type patchClass in typeof(QuateLorPlugin).Assembly.GetTypes()
                .Where(t => t.GetCustomAttributes(typeof(HarmonyPatch), false).Length > 0))
            {
                Assert.Contains(patchClass, applied);
            }
        }

        [Fact]
        public void PackageAssetsAreFoundByNameAndTheMusicLoops()
        {
            Game.NewBattle();
            Assert.Equal(24, Utilities.GetModel("DalsaZo_Blockout8").GetComponent<MeshFilter>().sharedMesh.vertexCount);
            Assert.NotNull(Mod.GetIcon("Hillary"));
            Assert.NotNull(Mod.GetIcon("Teacher"));
            Assert.Contains("Audio loaded: FinalModeMusic | Length: 1 seconds", Game.StartLog);

            AssetImporter.PlayAudio("FinalModeMusic", true);
            EngineLoop.Step();
            AudioSource source = GameObject.FindObjectsOfType<DalsaZoAudioAssetLoader>().Single().GetComponent<AudioSource>();
            Assert.True(source.isPlaying);
            Assert.True(source.loop);
            Assert.Equal("FinalModeMusic", source.clip.name);
        }

        [Fact]
        public void AnAudioNameOutsideThePackageEndsNotAvailable()
        {
            Game.NewBattle();
            AssetImporter.PlayAudio("Missing", false);
            EngineLoop.Step(20);
            Assert.DoesNotContain("Audio not available: Missing", Game.Logged);
            EngineLoop.Step(900);
            Assert.Contains("[QuateLor] Audio not available: Missing", Game.Log);
        }

        [Fact]
        public void AnotherModCannotUnpatchThisModButCanUnpatchItself()
        {
            Game.NewBattle();
            Game.Call("OtherMod.SpawnBlocker", "Install");
            Game.Call("OtherMod.SpawnBlocker", "RemoveAll");
            Assert.Contains("Caller: OtherMod :: OtherMod.SpawnBlocker.RemoveAll", Game.Logged);

            Unit dalsaZo = Game.Spawn(Game.DalsaZo, Team.Red);
            dalsaZo.data.healthHandler.Die();
            Assert.False(dalsaZo.data.Dead);

            MethodBase spawn = DalsaZoSpawnPatch.GetSpawnMethod();
            Assert.DoesNotContain(Harmony.GetPatchInfo(spawn).Prefixes, p => p.owner == "othermod.spawnblocker");
            Game.Call("OtherMod.SpawnBlocker", "Install");
            Game.Call("OtherMod.SpawnBlocker", "RemoveOwn");
            Assert.DoesNotContain(Harmony.GetPatchInfo(spawn).Prefixes, p => p.owner == "othermod.spawnblocker");
            Assert.Contains(Harmony.GetPatchInfo(spawn).Prefixes, p => p.owner == "QuateLor.VictoryScreen");
        }

        [Fact]
        public void OnlyAnotherModsAssemblyIsExternal()
        {
            Assert.False(DalsaZoRuntimeApiGuard.IsExternalModAssembly(typeof(Unit).Assembly));
            Assert.False(DalsaZoRuntimeApiGuard.IsExternalModAssembly(typeof(QuateLorPlugin).Assembly));
            Assert.True(DalsaZoRuntimeApiGuard.IsExternalModAssembly(Game.OtherMod));
        }
    }
}
