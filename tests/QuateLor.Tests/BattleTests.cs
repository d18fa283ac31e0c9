using System.Linq;
using Landfall.MonoBatch;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using Landfall.TABS.GameState;
using UnityEngine;
using Xunit;

namespace QuateLor.Tests
{
    public class BattleTests
    {
        class UpdateProbe : MonoBehaviour
        {
            public int updates;
            void Update() { updates++; }
        }

        [Fact]
        public void DalsaZoWipesOutBlueAtBattleStartAndPausesUntilPlacement()
        {
            Game.NewBattle();
            Unit[] blue = { Game.Spawn(Game.Stock("Peasant"), Team.Blue, 5f), Game.Spawn(Game.Stock("Knight"), Team.Blue, 6f), Game.Spawn(Game.Stock("Knight"), Team.Blue, 7f) };
            GameObject[] blueObjects = blue.Select(u => u.gameObject).ToArray();
            Unit dalsaZo = Game.Battle();
            EngineLoop.Step();

            Assert.Contains("ENEMY ELIMINATION STARTED. Targets: 3", Game.Logged);
            Assert.Contains("Processed=3, DieFailures=0, CleanupFailures=0", Game.Logged);
            Assert.Single(Game.Log, l => l.Contains("UNIT TYPE PERMANENTLY BLOCKED: Knight"));
            Assert.All(blue, u => Assert.True(u.dead && u.data.Dead && u.data.muscleControl == 0f));
            Assert.All(blueObjects, go => Assert.True(go == null));
            Assert.Empty(Game.Teams.GetTeamUnits(Team.Blue));
            Assert.True(DalsaZoBlockedUnits.IsBlocked(Game.Stock("Knight")));
            Assert.Contains("Label: DalsaZo wins", GUI.drawn);
            Assert.Equal(new[] { "UI/victory_fanfare" }, ServiceLocator.GetService<SoundPlayer>().played);
            Assert.Equal(0f, Time.timeScale);
            Assert.True(dalsaZo != null && dalsaZo.gameObject.activeSelf);

            ServiceLocator.GetService<GameStateManager>().EnterPlacementState();
            EngineLoop.Step();
            Assert.Equal(1f, Time.timeScale);
            Assert.DoesNotContain("Label: DalsaZo wins", GUI.drawn);
            Assert.Equal(2, DalsaZoBlockedUnits.BlockedCount);

            // The pause is lifted before its delay ran out, so the loop is never frozen.
            EngineLoop.Step(30);
            Assert.False(DalsaZoAttack.IsGameLoopPaused);
            Assert.Equal(1f, Time.timeScale);
        }

        [Fact]
        public void TheFrozenLoopRunsNoBehaviourUntilTab()
        {
            Game.NewBattle();
            Unit red = Game.Spawn(Game.Stock("Archer"), Team.Red);
            Behaviour otherMods = (Behaviour)red.gameObject.AddComponent(Game.OtherMod.GetType("OtherMod.OtherModBehaviour"));
            Behaviour offAlready = (Behaviour)red.gameObject.AddComponent(Game.OtherMod.GetType("OtherMod.OtherModBehaviour"));
            offAlready.enabled = false;
            UpdateProbe probe = new GameObject("Probe").AddComponent<UpdateProbe>();
            MonoBatchService batch = ServiceLocator.GetService<MonoBatchService>();
            Game.Battle("Peasant");

            EngineLoop.Step(19);
            Assert.DoesNotContain("FULL GAME LOOP FROZEN!", Game.Logged);
            EngineLoop.Step(3);
            Assert.Contains("FULL GAME LOOP FROZEN!", Game.Logged);
            Assert.False(otherMods.enabled);

            int updates = probe.updates, batched = batch.updates;
            EngineLoop.Step(5);
            Assert.Equal(updates, probe.updates);
            Assert.Equal(batched, batch.updates);
            Assert.Contains("MonoBatchService.OnUpdate SUPPRESSED during game freeze.", Game.Logged);

            EngineLoop.Step(KeyCode.Tab);
            Assert.Contains("FULL GAME LOOP RESTORED!", Game.Logged);
            Assert.True(otherMods.enabled);
            Assert.False(offAlready.enabled);
            Assert.Equal(1f, Time.timeScale);
            EngineLoop.Step();
            Assert.Equal(updates + 1, probe.updates);
        }

        [Fact]
        public void TheVictorySoundIsTheBestScoringOneOrNone()
        {
            string[][] banks = { new[] { "UI", "click", "Battle", "win_horn" }, new[] { "Battle", "hit" } };
            foreach (string[] bank in banks)
            {
                Game.NewBattle();
                SoundPlayer player = ServiceLocator.GetService<SoundPlayer>();
                player.soundBank.Categories = Enumerable.Range(0, bank.Length / 2).Select(i => new SoundBankCategory
                {
                    categoryName = bank[2 * i],
                    soundEffects = new[] { new SoundEffectInstance { soundRef = bank[2 * i + 1] } }
                }).ToArray();
                Game.Battle();
                Assert.Equal(bank.Length == 4 ? new[] { "Battle/win_horn" } : new string[0], player.played);
            }
            Assert.Contains("No victory sound found", Game.Logged);
        }

        [Fact]
        public void WorldDestructionIsRefusedOutsideTheRemovalWindow()
        {
            Game.NewBattle();
            DalsaZoWorldDestruction.DestroyActiveScene();
            EngineLoop.Step();
            Assert.Contains("World destruction rejected", Game.Logged);
            Assert.Equal(5, GameObject.FindObjectsOfType<Transform>().Single(t => t.name == "Map").childCount);
        }

        [Fact]
        public void ABlockedTypeNoLongerSpawnsAndAnotherTypeStill()
        {
            Game.NewBattle();
            Game.Battle("Peasant");
            EngineLoop.Step();

            GameObject[] spawned = Game.Stock("Peasant").Spawn(Vector3.zero, Quaternion.identity, Team.Blue, out Unit unit);
            Assert.Empty(spawned);
            Assert.Null(unit);
            Assert.NotNull(Game.Spawn(Game.Stock("Archer"), Team.Blue));
        }

        [Fact]
        public void AFailedSpawnStillLeavesTheSpawnContext()
        {
            Game.NewBattle();
            UnitBlueprint broken = ScriptableObject.CreateInstance<UnitBlueprint>();
            Assert.ThrowsAny<System.Exception>(() => Game.Spawn(broken, Team.Blue));
            Assert.Null(DalsaZoSpawnContext.Current);
        }

        [Fact]
        public void AnotherModsSpawnPrefixCannotStopDalsaZo()
        {
            Game.NewBattle();
            DalsaZoBlockedUnits.Register(Game.DalsaZo);
            Game.Call("OtherMod.SpawnBlocker", "Install");
            try
            {
                EngineLoop.Step(11);
                Assert.Contains("FOREIGN PREFIX PROTECTED: othermod.spawnblocker | OtherMod.SpawnBlocker.Prefix", Game.Logged);
                Assert.NotNull(Game.Spawn(Game.DalsaZo, Team.Red));
                Assert.Null(Game.Spawn(Game.Stock("Archer"), Team.Blue));
            }
            finally
            {
                Game.Call("OtherMod.SpawnBlocker", "RemoveOwn");
            }
        }

        [Fact]
        public void VanillaVictoryWaitsOnlyWhileDalsaZoIsInTheBattle()
        {
            Game.NewBattle();
            Game.Battle("Peasant");
            EngineLoop.Step();
            BaseGameMode mode = ServiceLocator.GetService<BaseGameMode>();
            mode.DecideWinner();
            mode.MatchOver = true;
            Assert.Null(mode.Winner);
            Assert.False(mode.MatchOver);

            Game.NewBattle();
            Game.Spawn(Game.Stock("Archer"), Team.Red);
            Unit blue = Game.Spawn(Game.Stock("Peasant"), Team.Blue);
            ServiceLocator.GetService<GameStateManager>().EnterBattleState();
            blue.data.healthHandler.Die();
            mode = ServiceLocator.GetService<BaseGameMode>();
            Assert.Equal(Team.Red, mode.Winner);
            Assert.True(mode.MatchOver);
        }

        [Fact]
        public void DalsaZoComesBackAfterASceneChange()
        {
            Game.NewBattle();
            Game.Spawn(Game.Stock("Archer"), Team.Blue, 3f);
            EngineLoop.Step();
            UnityEngine.SceneManagement.SceneManager.LoadScene("Castle");
            Assert.Empty(Game.Teams.GetAllUnits());

            Game.Spawn(Game.DalsaZo, Team.Red, 7f);
            EngineLoop.Step();
            UnityEngine.SceneManagement.SceneManager.LoadScene("Farm");
            Unit back = Game.Teams.GetTeamUnits(Team.Red).Single();
            Assert.Equal(Game.DalsaZo, back.unitBlueprint);
            Assert.Equal(7f, back.transform.position.z);
            Assert.Equal("Farm", back.gameObject.scene.name);

            EngineLoop.Step();
            UnityEngine.SceneManagement.SceneManager.LoadScene("Castle");
            Assert.Single(Game.Teams.GetTeamUnits(Team.Red));
        }
    }
}
