using System.Linq;
using Landfall.TABS;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace QuateLor.Tests
{
    public class MenuTests
    {
        static Button ModeButton(string name)
        {
            return Object.FindObjectsOfType<EscapeMenuComponent>().Single().transform.Find("Buttons/" + name).GetComponent<Button>();
        }

        static string Label(GameObject go) { return go.GetComponentInChildren<TMP_Text>(true).text; }

        [Fact]
        public void TheEscapeMenuGetsTwoModeButtonsOnceWithTooltips()
        {
            Game.NewBattle();
            EscapeMenuComponent menu = Object.FindObjectsOfType<EscapeMenuComponent>().Single();
            EngineLoop.Step(KeyCode.Escape);
            EngineLoop.Step();
            Assert.True(menu.IsOpen);
            Button destruction = ModeButton("DalsaZo_DestructionModeButton");
            Assert.Equal("Destruction Mode", Label(destruction.gameObject));
            Assert.Equal("Final Mode", Label(ModeButton("DalsaZo_FinalModeButton").gameObject));

            destruction.onClick.Invoke();
            Assert.True(DalsaZoModeController.DestructionModeEnabled);
            Assert.True(menu.IsOpen);
            EngineLoop.Step(KeyCode.Escape);
            EngineLoop.Step(KeyCode.Escape);
            Assert.Equal(3, destruction.transform.parent.childCount);

            GameObject tooltip = menu.transform.parent.Find("DalsaZo_ModeTooltip").gameObject;
            Assert.False(tooltip.activeSelf);
            destruction.GetComponent<DalsaZoModeButtonEvents>().OnPointerEnter(null);
            Assert.True(tooltip.activeSelf);
            Assert.Equal("DalsaZo enters Berserk form. Now he can destroy entire worlds.", Label(tooltip));
            ModeButton("DalsaZo_FinalModeButton").GetComponent<DalsaZoModeButtonEvents>().OnSelect(null);
            Assert.StartsWith("DalsaZo enters God of Death form.", Label(tooltip));
            EngineLoop.Step(KeyCode.Escape);
            Assert.False(tooltip.activeSelf);
        }

        [Fact]
        public void DestructionModeTearsDownTheMapAndOtherModsPersistentObjectsOnlyWhenOn()
        {
            Game.NewBattle();
            GameObject service = new GameObject("OtherModService");
            service.AddComponent(Game.OtherMod.GetType("OtherMod.OtherModBehaviour"));
            Object.DontDestroyOnLoad(service);
            Game.Battle("Peasant");
            EngineLoop.Step(20);
            Assert.Equal(5, GameObject.FindObjectsOfType<Transform>().Single(t => t.name == "Map").childCount);
            Assert.NotNull(RenderSettings.sun);
            Assert.True(service != null);

            Game.NewBattle();
            Button button = ModeButton("DalsaZo_DestructionModeButton");
            button.onClick.Invoke();
            Assert.Equal(new Color(0.85f, 0.22f, 0.12f, 1f), button.image.color);
            Unit dalsaZo = Game.Battle("Peasant");
            EngineLoop.Step(2);
            string[] roots = UnityEngine.SceneManagement.SceneManager.GetActiveScene().GetRootGameObjects().Select(r => r.name).ToArray();
            Assert.Equal(new[] { "Map", "Main Camera", "EventSystem", "Canvas", "ServiceLocator", "DalsaZo" }, roots);
            Assert.Equal(0, GameObject.FindObjectsOfType<Transform>().Single(t => t.name == "Map").childCount);
            Assert.True(dalsaZo.transform.Find("DalsaZo_RuntimeVisual") != null);
            Assert.Null(RenderSettings.sun);
            Assert.Null(RenderSettings.skybox);
            Assert.False(RenderSettings.fog);
            Assert.True(service == null);
            Assert.Contains("[DalsaZoIntegrityGuard] Persistent mod object quarantined: OtherModService", Game.Log);

            GameObject late = new GameObject("LateService");
            late.AddComponent(Game.OtherMod.GetType("OtherMod.OtherModBehaviour"));
            Game.Call("OtherMod.Meddler", "KeepAcrossScenes", late);
            Assert.Equal("Farm", late.scene.name);
            Assert.Contains("[DalsaZoIntegrityGuard] External persistent registration blocked: LateService", Game.Log);

            button.onClick.Invoke();
            Assert.False(DalsaZoModeController.DestructionModeEnabled);
            Assert.Equal(Color.white, button.image.color);
        }

        [Fact]
        public void FinalModeShowsItsScreenOnceAndLeavingQuits()
        {
            Game.NewBattle();
            DalsaZoModeController.EnterFinalMode(null, null);
            Assert.Contains("[QuateLor] Final Mode templates missing!", Game.Log);
            Assert.False(DalsaZoModeController.FinalModeEnabled);

            Button final = ModeButton("DalsaZo_FinalModeButton");
            final.onClick.Invoke();
            final.onClick.Invoke();
            Assert.True(DalsaZoModeController.FinalModeEnabled);
            GameObject screen = UnityEngine.SceneManagement.SceneManager.GetActiveScene().GetRootGameObjects()
                .Single(r => r.name == "DalsaZo_FinalModeCanvas");
            Assert.Equal(
                new[] { "You died", "You have been killed by DalsaZo", "Leave game" },
                screen.GetComponentsInChildren<TMP_Text>(true).Select(t => t.text));
            Assert.Equal(0f, Time.timeScale);
            Assert.All(Object.FindObjectsOfType<Camera>(), c => Assert.False(c.enabled));

            CanvasGroup fade = screen.GetComponent<CanvasGroup>();
            Assert.Equal(0f, fade.alpha);
            EngineLoop.Step();
            Assert.InRange(fade.alpha, 0.01f, 0.5f);
            EngineLoop.Step(30);
            Assert.Equal(1f, fade.alpha);
            AudioSource music = Object.FindObjectsOfType<QuateLor.AssetManagement.DalsaZoAudioAssetLoader>().Single().GetComponent<AudioSource>();
            Assert.True(music.isPlaying && music.loop);
            Assert.Equal("FinalModeMusic", music.clip.name);

            ModeButton("DalsaZo_DestructionModeButton").onClick.Invoke();
            Assert.False(DalsaZoModeController.DestructionModeEnabled);
            screen.transform.Find("FinalMode_LeaveGame").GetComponent<Button>().onClick.Invoke();
            Assert.True(Application.quitRequested);
        }
    }
}
