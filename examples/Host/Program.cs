// The host's part around the plug-in: the game loads its battle scene, BepInEx starts the plug-in on
// a persistent object, the player places DalsaZo for Red and a few stock units for Blue and starts
// the battle, and the engine steps frames until DalsaZo has frozen the game loop.
using System;
using System.Linq;
using Landfall.TABS;
using Landfall.TABS.AI.Systems;
using Landfall.TABS.GameState;
using QuateLor;
using Unity.Entities;
using UnityEngine;

BattleScene.Load();

GameObject manager = new GameObject("BepInEx_Manager");
UnityEngine.Object.DontDestroyOnLoad(manager);
manager.AddComponent<QuateLorPlugin>();

UnitBlueprint dalsaZo = ContentDatabase.FindFaction("DalsaZo Mythos").Units.First(u => u.Name == "DalsaZo");
dalsaZo.Spawn(new Vector3(0f, 0f, -10f), Quaternion.identity, Team.Red, out Unit _);
foreach (UnitBlueprint stock in ContentDatabase.DefaultFaction.Units)
    stock.Spawn(new Vector3(0f, 0f, 10f), Quaternion.identity, Team.Blue, out Unit _);

EngineLoop.Step();
ServiceLocator.GetService<GameStateManager>().EnterBattleState();
for (int frame = 0; frame < 200 && !DalsaZoAttack.IsGameLoopPaused; frame++)
    EngineLoop.Step();
EngineLoop.Step();

Console.WriteLine();
Console.WriteLine("Blue units left: " + World.Active.GetExistingManager<TeamSystem>().GetTeamUnits(Team.Blue).Count);
Console.WriteLine("Screen: " + string.Join(" | ", GUI.drawn));
