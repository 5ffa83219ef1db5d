/*
 * Checks what happens to a player who is choosing. In multiplayer the owner takes no damage or
 * healing, cannot move, and carries the invincibility and untargetable buffs. After a press,
 * damage is still refused for a tail of 0.85 seconds while healing and movement return. In single
 * player the time scale drops to zero during the choice and goes back to its earlier value
 * afterwards, even across a pause that ends the display. When the pause plugin below is loaded
 * first, the time scale is not stopped.
 */
using BepInEx;
using BepInEx.Bootstrap;
using RoR2;
using RoR2.UI;
using UnityEngine;
using Xunit;

namespace RoR2UniversalPause
{
    // A pause mod that the plugin leaves single-player pausing to.
    [BepInPlugin("test.universalpause", "UniversalItemPause", "1.0.0")]
    public class UniversalItemPause : BaseUnityPlugin
    {
    }
}

namespace ThreeChoiceChests.Tests
{
    // Job 6: selection protection.
    public class ProtectionTests
    {
        [Fact]
        public void In_multiplayer_the_choosing_owner_is_protected_and_the_tail_ends_after_0_85_seconds()
        {
            Play.Start();
            CharacterMaster owner = Play.Player();
            CharacterBody body = owner.GetBody();
            HealthComponent health = body.healthComponent;
            Play.Buy(owner);
            PickupPickerPanel panel = Play.WaitForPanel();
            // Two extra frames pass after the panel appears before the protection is checked.
            Frames.Step(2);

            health.TakeDamage(new DamageInfo { damage = 40f });
            // Health starts at 100 and the 40 damage is refused. Health is then set to 50 so that
            // a heal could show, and Heal returns 0.
            Assert.Equal(100f, health.health);
            health.health = 50f;
            Assert.Equal(0f, health.Heal(10f, default));
            body.GetComponent<CharacterMotor>().velocity = new Vector3(60f, 0f, 0f);
            Frames.Step(3);
            // A velocity of 60 along x over three frames still leaves the body at the origin, so
            // movement is held.
            Assert.Equal(Vector3.zero, body.transform.position);
            Assert.True(body.HasBuff(RoR2Content.Buffs.HiddenInvincibility));
            Assert.True(body.HasBuff(DLC3Content.Buffs.Untargetable));

            panel.GetComponentsInChildren<MPButton>(false)[0].Press();
            health.TakeDamage(new DamageInfo { damage = 40f });
            // After the press, damage is still refused and health stays at 50, but healing now
            // returns 10 and the body moves.
            Assert.Equal(50f, health.health);
            Assert.Equal(10f, health.Heal(10f, default));
            body.GetComponent<CharacterMotor>().velocity = new Vector3(60f, 0f, 0f);
            Frames.Step(3);
            Assert.NotEqual(Vector3.zero, body.transform.position);
            Frames.Run(0.85f);
            health.TakeDamage(new DamageInfo { damage = 40f });
            // Once 0.85 seconds have run, the damage lands: 60 after the heal minus 40 leaves 20.
            Assert.Equal(20f, health.health);
        }

        [Fact]
        public void In_single_player_the_game_stops_while_choosing_unless_a_pause_mod_is_loaded()
        {
            Play.Start();
            RoR2Application.isInSinglePlayer = true;
            // A starting value of 0.5 shows the choice puts back the earlier time scale rather
            // than 1.
            Time.timeScale = 0.5f;
            CharacterMaster owner = Play.Player();
            Play.Buy(owner);
            PickupPickerPanel panel = Play.WaitForPanel();
            Frames.Step();
            Assert.Equal(0f, Time.timeScale);
            owner.GetBody().healthComponent.TakeDamage(new DamageInfo { damage = 40f });
            // Unlike in multiplayer, the damage lands here: 100 minus 40 leaves 60.
            Assert.Equal(60f, owner.GetBody().healthComponent.health);
            // The pause screen ends the display; once it closes the choice comes back, still paused.
            PauseManager.isPaused = true;
            panel.pickerController.GetComponent<NetworkUIPromptController>().SetParticipantMaster(null);
            Frames.Step();
            PauseManager.isPaused = false;
            panel = Play.WaitForPanel();
            Frames.Step();
            Assert.Equal(0f, Time.timeScale);
            panel.GetComponentsInChildren<MPButton>(false)[0].Press();
            Frames.Step();
            Assert.Equal(0.5f, Time.timeScale);

            HostGame.Reset();
            // The pause plugin is loaded first, so it is already present when ThreeChoiceChests
            // loads.
            Chainloader.LoadPlugins(typeof(RoR2UniversalPause.UniversalItemPause).Assembly);
            Chainloader.LoadPlugins(typeof(ThreeChoiceChestsPlugin).Assembly);
            HostGame.StartRun();
            RoR2Application.isInSinglePlayer = true;
            Play.Buy(Play.Player());
            Play.WaitForPanel();
            Frames.Step();
            // With the pause plugin present, the time scale stays at 1 while the panel is shown.
            Assert.Equal(1f, Time.timeScale);
        }
    }
}
