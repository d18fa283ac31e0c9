using System;
using Landfall.TABS;
using Landfall.TABS.AI;
using Landfall.TABS.GameMode;
using Landfall.TABS.UnitPlacement;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace QuateLor.Tests
{
    public class ProtectionTests
    {
        static bool Intact(Unit unit)
        {
            return unit != null && unit.gameObject.activeSelf && !unit.data.Dead &&
                Game.Teams.GetTeamUnits(unit.Team).Contains(unit);
        }

        [Fact]
        public void TheGamesRemovalPathsLeaveDalsaZoAndRemoveAStockUnit()
        {
            Game.NewBattle();
            BaseGameMode mode = ServiceLocator.GetService<BaseGameMode>();
            Action<Unit>[] removals =
            {
                u => u.data.healthHandler.Die(),
                u => u.data.healthHandler.TakeDamage(1000f),
                u => mode.OnUnitDied(u),
                u => mode.OnUnitRemoved(u, u.Team),
                u => ServiceLocator.GetService<UnitPlacementBrush>().RemoveUnitInternal(u),
                u => Game.Teams.RemoveEntity(u.Entity, u.Team, u),
                u => Game.Teams.TriggerUnitDeathAction(u),
                u => u.GetComponent<UnitAPI>().SetIsDead(),
                u => u.DestroyUnit(),
                u => Object.Destroy(u.gameObject),
                u => u.gameObject.SetActive(false),
                u => u.data.Dead = true
            };

            foreach (Action<Unit> remove in removals)
            {
                Unit dalsaZo = Game.Spawn(Game.DalsaZo, Team.Red);
                Unit stock = Game.Spawn(Game.Stock("Knight"), Team.Red);
                int lost = mode.unitsLost;
                remove(dalsaZo);
                EngineLoop.Step();
                Assert.True(Intact(dalsaZo));
                Assert.Equal(lost, mode.unitsLost);
                remove(stock);
                EngineLoop.Step();
                Assert.False(Intact(stock) && mode.unitsLost == lost);
            }

            HealthHandler protectedHealth = Game.Spawn(Game.DalsaZo, Team.Red).data.healthHandler;
            HealthHandler stockHealth = Game.Spawn(Game.Stock("Knight"), Team.Red).data.healthHandler;
            protectedHealth.SetInvulnerable(false);
            stockHealth.SetInvulnerable(true);
            stockHealth.SetInvulnerable(false);
            Assert.True(protectedHealth.invulnerable);
            Assert.False(stockHealth.invulnerable);
        }

        [Fact]
        public void AnotherModsMovesAndDisablesOfDalsaZoAreDroppedButTheGamesGoThrough()
        {
            Game.NewBattle();
            Unit dalsaZo = Game.Spawn(Game.DalsaZo, Team.Red);
            Behaviour attack = dalsaZo.GetComponent<DalsaZoAttack>();
            for (int i = 0; i < 2; i++)
            {
                Game.Call("OtherMod.Meddler", "Move", dalsaZo.transform, new Vector3(5f, 0f, 0f));
                Game.Call("OtherMod.Meddler", "Disable", attack);
            }
            Assert.Equal(0f, dalsaZo.transform.position.x);
            Assert.True(attack.enabled);
            Assert.Single(Game.Log, l => l.StartsWith("[DalsaZoIntegrityGuard] BLOCKED: Transform mutation | Caller: OtherMod,"));
            Assert.Single(Game.Log, l => l.StartsWith("[DalsaZoIntegrityGuard] BLOCKED: Behaviour.enabled = false | Caller: OtherMod,"));

            Unit stock = Game.Spawn(Game.Stock("Archer"), Team.Blue);
            Game.Call("OtherMod.Meddler", "Move", stock.transform, new Vector3(5f, 0f, 0f));
            Assert.Equal(5f, stock.transform.position.x);
            dalsaZo.transform.position = new Vector3(5f, 0f, 0f);
            attack.enabled = false;
            Assert.Equal(5f, dalsaZo.transform.position.x);
            Assert.False(attack.enabled);
        }

        [Fact]
        public void TheRuntimeVisualIsMadeOnceAndPutBackAndTheStockBodyStaysHidden()
        {
            Game.NewBattle();
            Unit dalsaZo = Game.Spawn(Game.DalsaZo, Team.Red);
            EngineLoop.Step(3);
            Assert.Single(dalsaZo.GetComponentsInChildren<MeshFilter>(true), f => f.name == "DalsaZo_RuntimeVisual");

            Transform visual = dalsaZo.transform.Find("DalsaZo_RuntimeVisual");
            MeshFilter filter = visual.GetComponent<MeshFilter>();
            MeshRenderer renderer = visual.GetComponent<MeshRenderer>();
            Renderer body = dalsaZo.transform.Find("Body").GetComponent<Renderer>();
            Vector3 position = visual.localPosition;
            visual.localPosition = Vector3.zero;
            filter.sharedMesh = new Mesh();
            renderer.sharedMaterials = new[] { new Material(Shader.Find("Standard")) };
            body.enabled = true;
            EngineLoop.Step(2);

            Assert.Equal(position, visual.localPosition);
            Assert.Equal("DalsaZo_ActiveMesh_Restored", filter.sharedMesh.name);
            Assert.Equal(24, filter.sharedMesh.vertexCount);
            Assert.StartsWith("DalsaZo_PrivateMaterial_", renderer.sharedMaterials[0].name);
            Assert.False(body.enabled);
        }
    }
}
