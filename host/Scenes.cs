/*
 * Builds each scene in code for the host's engine. Register hands Engine one builder per scene
 * name. Each builder makes a canvas, the game objects and components that scene needs, and then
 * fills the scripts' private serialized fields by name through Engine.SetField. Ui is the base of
 * every UI helper: it makes a GameObject with a RectTransform plus the given components and
 * parents it without keeping world position. Image, Text, Button, Sized, Sprites and Captions
 * build on it, and the object names given here are the ones SceneFlowController and Session's
 * `button` command look up.
 */
using System;
using System.Linq;
using System.Reflection;
using StandIn;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Host
{
    /// <summary>
    /// The six scenes, built in code as their scene files would hold them: the objects that the
    /// scripts look up or bind, and the buttons a player uses, wired as the inspector would. Missing
    /// art is blank placeholder sprites; missing story text is placeholder captions.
    /// </summary>
    public static class Scenes
    {
        /// <summary>
        /// The seven bars' placeholder sprites begin so; `show` tells their fill.
        /// </summary>
        public const string BarSpritePrefix = "bar_";

        /// <summary>
        /// The names match the strings SceneFlowController passes to SceneManager.LoadScene, and
        /// MainMenu is registered first, as Session.Boot expects.
        /// </summary>
        public static void Register()
        {
            Engine.RegisterScene("MainMenu", BuildMainMenu);
            Engine.RegisterScene("Prologue", BuildPrologue);
            Engine.RegisterScene("UpgradeMenu", BuildUpgradeMenu);
            Engine.RegisterScene("Battle", BuildBattle);
            Engine.RegisterScene("Death", BuildDeath);
            Engine.RegisterScene("FinalCutscene", BuildFinalCutscene);
        }

        private static void BuildMainMenu()
        {
            Transform canvas = Canvas();
            // Each scene makes its own SceneFlowActions object, so its buttons bind to that
            // scene's instance.
            SceneFlowActions actions = Actions();
            // Listeners are added at runtime, standing in for the persistent calls the inspector
            // would store.
            Button("btn_new_game", canvas, actions.NewGame);
            Button("btn_continue", canvas, actions.ContinueGame);
            Button("btn_quit", canvas, actions.QuitGame);
        }

        private static void BuildPrologue()
        {
            Transform canvas = Canvas();
            var prologue = Ui("prologue", canvas).AddComponent<PrologueCutscenePlayer>();
            Engine.SetField(prologue, "storyText", Text("story_txt", canvas));
            // The prologue has three frames, prologue_frame_1 to prologue_frame_3, and its caption
            // count below matches them one for one.
            Engine.SetField(prologue, "frames", Sprites("prologue_frame", 3));
            Engine.SetField(prologue, "captions", Captions("Пролог", 3));
            // The prologue gets the same volume control as the upgrade menu.
            VolumeBar(canvas);
        }

        private static void BuildUpgradeMenu()
        {
            Transform canvas = Canvas();
            var menu = Ui("upgrade_menu", canvas).AddComponent<UpgradeMenuController>();
            // There are four badge sprites, one for each level range the field names give.
            Engine.SetField(menu, "level1Sprite", Engine.Placeholder<Sprite>("hp_badge_1"));
            Engine.SetField(menu, "level2To5Sprite", Engine.Placeholder<Sprite>("hp_badge_2_5"));
            Engine.SetField(menu, "level6To9Sprite", Engine.Placeholder<Sprite>("hp_badge_6_9"));
            Engine.SetField(menu, "level10Sprite", Engine.Placeholder<Sprite>("hp_badge_10"));
            // The controller adds the buttons to these images itself.
            foreach (string name in new[] { "hp_upgrade_btn", "up_flame", "up_ice", "up_defense", "up_chaos", "hp_upgrade" })
                Image(name, canvas);

            // There is one slot per divine spell, named super_spell_1 upward. Every slot holds
            // children with the same names, so only the path, as in super_spell_2/lock_spell,
            // tells them apart.
            for (int index = 1; index <= PlayerProgression.DivineSpellCount; index++)
            {
                Transform slot = Ui($"super_spell_{index}", canvas).transform;
                Image("unlock_spell", slot);
                Image("lock_spell", slot);
                Text("need_points", slot);
            }

            foreach (string name in new[] { "lvl_txt", "points_update", "max_hp_points", "max_mp_points" })
                Text(name, canvas);

            // Each of the four upgrade panels gets the same three child texts, again told apart
            // only by their parent.
            foreach (string name in new[] { "update_flame_bg", "update_ice_bg", "update_defense_bg", "update_chaos_bg" })
            {
                Transform panel = Ui(name, canvas).transform;
                Text("demons_number", panel);
                Text("walls_number", panel);
                Text("barrier_number", panel);
            }

            // This is the only SceneFlowActions in this scene, made at the point the button needs
            // it.
            Button("btn_start_battle", canvas, Actions().StartBattle);
            VolumeBar(canvas);
        }

        private static void BuildBattle()
        {
            Transform canvas = Canvas();
            SceneFlowActions actions = Actions();

            // The player is a plain object, not under the canvas. Its sprite child and barrier
            // sprites sit at its origin because SetParent is called with false.
            var player = new GameObject("player").AddComponent<Player>();
            new GameObject("player_sprite", typeof(Animator)).transform.SetParent(player.transform, false);
            SpriteObject("defense_base_spr", player.transform, "barrier_base");
            SpriteObject("defense_ice_spr", player.transform, "barrier_ice");
            // Only hp_bar is bound to a field. The mana and defense bars are created with bar
            // sprites but are assigned to nothing here.
            Engine.SetField(player, "hpBar", Image("hp_bar", canvas, BarSpritePrefix + "hp"));
            Image("mp_bar", canvas, BarSpritePrefix + "mana");
            // Each defense bar is nested inside its own background object.
            Image("bar_barrier_base", Ui("bar_bg_defense", canvas).transform, BarSpritePrefix + "barrier");
            Image("bar_ice", Ui("bar_bg_defense_ice", canvas).transform, BarSpritePrefix + "ice_barrier");

            // The SpriteRenderer is added with the object, before Castle, so castleRenderer can be
            // filled on the next line.
            var castle = new GameObject("castle", typeof(SpriteRenderer)).AddComponent<Castle>();
            Engine.SetField(castle, "castleRenderer", castle.GetComponent<SpriteRenderer>());
            // Each of the three building types gets its intact, damaged and destroyed set.
            CastleSprites(castle, "cursedBuildingSprites", "cursed_building");
            CastleSprites(castle, "magicTowerSprites", "magic_tower");
            CastleSprites(castle, "castleSprites", "castle");
            Engine.SetField(castle, "wallsBar", Image("castle_walls_bar", canvas, BarSpritePrefix + "castle_walls"));
            Engine.SetField(castle, "barrierBar", Image("castle_barrier_bar", canvas, BarSpritePrefix + "castle_barrier"));
            Engine.SetField(castle, "demonsBar", Image("castle_demons_bar", canvas, BarSpritePrefix + "castle_demons"));

            var metronome = Ui("metronome", canvas).AddComponent<PingPongMetronomeUI>();
            // The track is 400 wide and the handle 20. hit_zone is made 0 wide. Sized gives all
            // three a height of 30.
            RectTransform track = Sized(Ui("track", metronome.transform), 400f);
            Engine.SetField(metronome, "track", track);
            Engine.SetField(metronome, "hitZone", Sized(Ui("hit_zone", track), 0f));
            Engine.SetField(metronome, "handle", Sized(Image("handle", track).gameObject, 20f));
            Engine.SetField(metronome, "startHandleSprite", Engine.Placeholder<Sprite>("handle_start"));
            Engine.SetField(metronome, "castAvailableHandleSprite", Engine.Placeholder<Sprite>("handle_cast_available"));

            // The spell log is the console player's only sign of a cast before it lands.
            Engine.SetField(new GameObject("spell_caster").AddComponent<SpellCaster>(), "logToConsole", true);

            var launcher = new GameObject("projectile_launcher").AddComponent<SpellProjectileLauncher>();
            // The projectile settings come from a Resources asset, not from a builder here.
            Engine.SetField(launcher, "settings", Resources.Load<SpellProjectileSettings>("SpellProjectileSettings"));
            // One prefab fills all ten projectile slots, so every spell and the castle's shot use
            // the same object.
            SpellProjectile projectile = Engine.MakePrefab<SpellProjectile>("spell_projectile");
            foreach (string slot in new[]
            {
                "defaultPlayerProjectilePrefab", "flameProjectilePrefab", "iceProjectilePrefab", "barrierProjectilePrefab",
                "chaosProjectilePrefab", "healingEffectPrefab", "iceBarrierProjectilePrefab", "chaosFireProjectilePrefab",
                "chaosIceProjectilePrefab", "castleProjectilePrefab",
            })
            {
                Engine.SetField(launcher, slot, projectile);
            }
            // Player shots run along y = 0 from x = -300 to 300, and castle shots run back along y
            // = 50.
            Engine.SetField(launcher, "playerCastOrigin", Point("player_cast_origin", -300f, 0f));
            Engine.SetField(launcher, "castleImpactPoint", Point("castle_impact_point", 300f, 0f));
            Engine.SetField(launcher, "castleCastOrigin", Point("castle_cast_origin", 300f, 50f));
            Engine.SetField(launcher, "playerImpactPoint", Point("player_impact_point", -300f, 50f));

            new GameObject("game_ui").AddComponent<GameUI>();
            foreach (string name in new[] { "txt_player_hp", "txt_player_mp", "lvl_txt_player", "txt_castle_hp_walls", "txt_castle_hp_barrier", "txt_castle_hp_demons", "lvl_txt_castle" })
                Text(name, canvas);

            // start_ui is hidden only after its countdown text is added, so the text exists but
            // shows only when start_ui is activated.
            new GameObject("battle_start_countdown").AddComponent<BattleStartCountdown>();
            GameObject startUi = Ui("start_ui", canvas);
            Text("countdown_txt", startUi.transform);
            startUi.SetActive(false);

            // reward_ui and pause_ui start hidden. SceneFlowController finds them by these exact
            // names, searching inactive objects too.
            GameObject rewardUi = Ui("reward_ui", canvas);
            Button("btn_collect_reward", rewardUi.transform, actions.CollectReward);
            Button("btn_next_fight", rewardUi.transform, actions.StartNextFight);
            rewardUi.SetActive(false);

            // PauseButton sits outside pause_ui, so it stays visible while the pause overlay is
            // hidden.
            Button("PauseButton", canvas, actions.OpenPause);
            GameObject pauseUi = Ui("pause_ui", canvas);
            Button("btn_resume", pauseUi.transform, actions.Resume);
            Button("btn_main_menu", pauseUi.transform, actions.ReturnToMainMenu);
            pauseUi.SetActive(false);
        }

        private static void BuildDeath()
        {
            // The cutscene requires an Image; AddComponent adds it.
            var death = Ui("death_cutscene", Canvas()).AddComponent<DeathCutscenePlayer>();
            // The death cutscene has ten frames, death_frame_1 to death_frame_10.
            Engine.SetField(death, "frames", Sprites("death_frame", 10));
        }

        private static void BuildFinalCutscene()
        {
            Transform canvas = Canvas();
            var final = Ui("final_cutscene", canvas).AddComponent<FinalCutscenePlayer>();
            // storyText is a child of the dialogue image and animationImage a child of
            // storyWithoutText, so each follows its parent's active state.
            Image dialogue = Image("dialogue_image", canvas);
            Engine.SetField(final, "dialogueImage", dialogue);
            Engine.SetField(final, "storyText", Text("story_txt", dialogue.transform));
            // Two dialogue frames pair with two captions. The animation has five frames.
            Engine.SetField(final, "dialogueFrames", Sprites("final_dialogue_frame", 2));
            Engine.SetField(final, "captions", Captions("Финал", 2));
            GameObject storyWithoutText = Ui("story_without_text", canvas);
            Engine.SetField(final, "storyWithoutText", storyWithoutText);
            Engine.SetField(final, "animationImage", Image("animation_image", storyWithoutText.transform));
            Engine.SetField(final, "animationFrames", Sprites("final_animation_frame", 5));
        }

        /// <summary>
        /// Nine points, each with on and off images, laid left to right at x = 0, 40, ..., 320.
        /// </summary>
        private static void VolumeBar(Transform parent)
        {
            GameObject bar = Ui("volume_bar", parent);
            // GameVolumeControl sits on the bar itself, with the points under list_points.
            bar.AddComponent<GameVolumeControl>();
            Transform points = Ui("list_points", bar.transform).transform;
            for (int index = 0; index < GameAudioSettings.MaximumStep; index++)
            {
                // Names are one-based while the index is zero-based, so index 0 gives point_1.
                // Points are 30 wide and placed 40 apart, which leaves a gap of 10.
                RectTransform point = Sized(Ui($"point_{index + 1}", points), 30f);
                point.anchoredPosition = new Vector2(index * 40f, 0f);
                // Every point holds both an on and an off image.
                Image("on", point, "volume_point_on");
                Image("off", point, "volume_point_off");
            }
        }

        /// <summary>
        /// The root is named Canvas and is 1920 wide. Session's PathOf drops it, so paths start at
        /// the canvas's children.
        /// </summary>
        private static Transform Canvas() => Sized(Ui("Canvas", null), 1920f).transform;

        /// <summary>
        /// Every call creates a new object, which is why BuildBattle calls it once and reuses the
        /// result.
        /// </summary>
        private static SceneFlowActions Actions() => new GameObject("scene_flow_actions").AddComponent<SceneFlowActions>();

        private static GameObject Ui(string name, Transform parent, params Type[] components)
        {
            // Giving RectTransform as a component makes the object's transform a RectTransform,
            // which the cast in Sized relies on.
            var go = new GameObject(name, components.Prepend(typeof(RectTransform)).ToArray());
            // With a null parent the object stays at the root, as the canvas does.
            go.transform.SetParent(parent, false);
            return go;
        }

        private static RectTransform Sized(GameObject go, float width)
        {
            var rect = (RectTransform)go.transform;
            // Only the width varies. The height is always 30.
            rect.sizeDelta = new Vector2(width, 30f);
            return rect;
        }

        /// <summary>
        /// An image with a blank placeholder sprite of that name, or with none.
        /// </summary>
        private static Image Image(string name, Transform parent, string sprite = null)
        {
            var image = Ui(name, parent, typeof(Image)).GetComponent<Image>();
            // Without a sprite the image is left blank, and Session.Show lists only images that
            // have a sprite.
            if (sprite != null)
                image.sprite = Engine.Placeholder<Sprite>(sprite);
            return image;
        }

        private static void SpriteObject(string name, Transform parent, string sprite)
        {
            // This is a world object with a plain Transform, not a UI element.
            var go = new GameObject(name, typeof(SpriteRenderer));
            go.GetComponent<SpriteRenderer>().sprite = Engine.Placeholder<Sprite>(sprite);
            go.transform.SetParent(parent, false);
        }

        /// <summary>
        /// One building type's intact, damaged and destroyed sprites, as the inspector fills
        /// Castle's private SpriteSet.
        /// </summary>
        private static void CastleSprites(Castle castle, string fieldName, string building)
        {
            // The field's own declared type is created through its parameterless constructor, so
            // no type name is needed here. For example, building "castle" fills intact, damaged
            // and destroyed with castle_intact, castle_damaged and castle_destroyed.
            object sprites = Activator.CreateInstance(typeof(Castle).GetField(fieldName, BindingFlags.Instance | BindingFlags.NonPublic).FieldType);
            foreach (string state in new[] { "intact", "damaged", "destroyed" })
                Engine.SetField(sprites, state, Engine.Placeholder<Sprite>($"{building}_{state}"));
            Engine.SetField(castle, fieldName, sprites);
        }

        /// <summary>
        /// TextMeshProUGUI is added and returned as its TMP_Text base, the type the scripts' fields
        /// take.
        /// </summary>
        private static TMP_Text Text(string name, Transform parent) => Ui(name, parent, typeof(TextMeshProUGUI)).GetComponent<TMP_Text>();

        private static void Button(string name, Transform parent, UnityAction onClick) =>
            Ui(name, parent, typeof(Image), typeof(Button)).GetComponent<Button>().onClick.AddListener(onClick);

        private static Transform Point(string name, float x, float y)
        {
            // Points are plain world transforms outside the canvas.
            Transform point = new GameObject(name).transform;
            point.position = new Vector3(x, y, 0f);
            return point;
        }

        private static Sprite[] Sprites(string name, int count) =>
            Enumerable.Range(1, count).Select(index => Engine.Placeholder<Sprite>($"{name}_{index}")).ToArray();

        private static string[] Captions(string story, int count) =>
            Enumerable.Range(1, count).Select(index => $"{story}, кадр {index}: текст-заглушка, настоящий текст истории ещё не написан.").ToArray();
    }
}
