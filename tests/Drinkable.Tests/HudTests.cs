// Status icons, compass and bar tint: what the plugin draws on the game's HUD each frame while
// buffs run, without EladsHUD+.
using GameNetcodeStuff;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;

namespace Drinkable.Tests
{
    /// <summary>
    /// Checks what the plugin draws on the game's HUD without EladsHUD+: the status row of buff
    /// icons, the compass markers, and the stamina meter tint. Helpers find the HUD objects by path
    /// each time they are called, so every assert reads the live object after Engine has run the
    /// frames. StripX works out where a marker should sit on the compass strip from the target's
    /// bearing relative to the viewer, which the tests compare with the marker's anchored x.
    /// Settings changed on SodaConfig are put back in finally blocks.
    /// </summary>
    public class HudTests
    {
        private static Transform Row => HUDManager.Instance.HUDContainer.transform.Find("Drinkable_StatusRow");

        private static TextMeshProUGUI Value(int slot) =>
            Row.Find("Buff" + slot + "/Value").GetComponent<TextMeshProUGUI>();

        private static RectTransform Mask => (RectTransform)HUDManager.Instance.Compass.canvasGroup.transform;

        private static Transform Marker(string name) => Mask.parent.Find("Drinkable Compass Markers/" + name);

        // Where a target lands along the strip for a viewer at `eye` facing `yaw`: the strip spans a full turn.
        private static float StripX(Vector3 target, Vector3 eye, float yaw)
        {
            Vector3 to = target - eye;
            // Bearing from atan2(x, z) in degrees minus the yaw, wrapped into −180 to 180. Worked:
            // a target at +10 x and +10 z with yaw 0 is at 45°, so it lands at 45 / 360 = 1/8 of
            // the strip width to the right.
            float off = Mathf.Repeat(Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg - yaw + 180f, 360f) - 180f;
            return off / 360f * HUDManager.Instance.compassImage.rectTransform.rect.width;
        }

        [Fact]
        public void OwnRowShowsBoostsBeforeDebuffsWithTheirTimeLeft()
        {
            Game.NewLobby();
            // A 1 s rush lets the 1.2 s run reach Sugar Crash.
            SodaConfig.Instance.RushTime.Entry.Value = 1f;
            try
            {
                Game.Drink("Red soda");
                Engine.Run(1.2f); // the rush is over: Sugar Crash
                Game.Drink("Sparkle Soda"); // Brawn comes after the crash
            }
            finally { SodaConfig.Instance.RushTime.Entry.Value = 60f; }

            Assert.True(Buffs.Has(BuffKind.SugarCrash));
            Assert.True(Row.gameObject.activeSelf);
            // Brawn takes slot 0 even though the crash started first: boosts come before debuffs,
            // and 75 s is shown as minutes and seconds.
            Assert.Equal("1:15", Value(0).text);
            Assert.Equal("17s", Value(1).text); // 16.2 s of the crash left, rounded up
            // Boost frames are gold at alpha 0.5 and debuff frames red at alpha 0.22.
            Assert.Equal(new Color(BuffInfo.Gold.r, BuffInfo.Gold.g, BuffInfo.Gold.b, 0.5f), Row.Find("Buff0/Frame").GetComponent<Image>().color);
            Assert.Equal(new Color(BuffInfo.Red.r, BuffInfo.Red.g, BuffInfo.Red.b, 0.22f), Row.Find("Buff1/Frame").GetComponent<Image>().color);
            Assert.Equal(Color.white, Value(1).color);
        }

        [Fact]
        public void OwnRowDimsTheLastSecondsAndHidesWhenNothingIsLeft()
        {
            Game.NewLobby();
            // An 8 s Brawn so the test reaches the last seconds quickly.
            SodaConfig.Instance.BrawnTime.Entry.Value = 8f;
            try { Game.Drink("Sparkle Soda"); }
            finally { SodaConfig.Instance.BrawnTime.Entry.Value = 75f; }

            Engine.Run(3.5f);
            // 3.5 s in, 4.5 s are left, shown rounded up as 5s and dimmed to alpha 0.55.
            Assert.Equal("5s", Value(0).text);
            Assert.Equal(0.55f, Value(0).color.a);
            // 8.5 s in total takes Brawn past its end; with no buffs left, the row is hidden.
            Engine.Run(5f);
            Assert.False(Buffs.Has(BuffKind.Brawn));
            Assert.False(Row.gameObject.activeSelf);
        }

        [Fact]
        public void OwnRowFollowsTheDisplaySettings()
        {
            Game.NewLobby();
            Game.Drink("Sparkle Soda");
            var row = (RectTransform)Row;
            Vector2 home = row.anchoredPosition;
            SodaConfig c = SodaConfig.Instance;
            try
            {
                c.IconsOffsetX.Value = 50f;
                c.IconsOffsetY.Value = -20f;
                c.IconsSize.Value = 1.5f;
                Engine.Frame();
                // The offsets are added to the row's own position and the size becomes its scale,
                // each after one frame.
                Assert.Equal(home.x + 50f, row.anchoredPosition.x, 3);
                Assert.Equal(home.y - 20f, row.anchoredPosition.y, 3);
                Assert.Equal(Vector3.one * 1.5f, row.localScale);

                c.ShowIconsWithoutEladsHud.Value = false;
                Engine.Frame();
                // Switching the icons off hides the row even while Brawn runs.
                Assert.False(row.gameObject.activeSelf);
            }
            finally
            {
                c.IconsOffsetX.Value = 0f;
                c.IconsOffsetY.Value = 0f;
                c.IconsSize.Value = 1f;
                c.ShowIconsWithoutEladsHud.Value = true;
            }
        }

        [Fact]
        public void CheeseSenseMarksTheNearestScrapAndExitByBearingAndDistance()
        {
            Game.NewLobby();
            PlayerControllerB me = Lobby.Local;
            // Inside the factory, where the exit marker is relevant.
            me.isInsideFactory = true;
            Game.Drink("Cheesy Soda");
            Vector3 eye = me.gameplayCamera.transform.position;

            Item axle = StartOfRound.Instance.allItemsList.itemsList.Find(i => i.itemName == "Large axle");
            // Worked: an offset of (10, −2.1, 10) is about 14.3 away, shown as 14m.
            GrabbableObject scrap = Object.Instantiate(axle.spawnPrefab, eye + new Vector3(10f, -2.1f, 10f), Quaternion.identity).GetComponent<GrabbableObject>();
            scrap.SetScrapValue(40);
            scrap.NetworkObject.Spawn();
            EntranceTeleport fire = new GameObject("FireExit").AddComponent<EntranceTeleport>();
            fire.entranceId = 1;
            // Worked: (−8, −6, 6) is about 11.66 away, shown as 12m; the main exit 40 away loses
            // to this nearer one.
            fire.transform.position = eye + new Vector3(-8f, -6f, 6f);
            EntranceTeleport main = new GameObject("MainExit").AddComponent<EntranceTeleport>();
            main.transform.position = eye + new Vector3(0f, 0f, 40f);
            Engine.Run(0.6f);

            // The compass is brought to full alpha while Cheese Sense runs.
            Assert.Equal(1f, HUDManager.Instance.Compass.targetAlpha);
            float yaw = me.transform.eulerAngles.y;
            var s = (RectTransform)Marker("Scrap");
            Assert.True(s.gameObject.activeSelf);
            Assert.Equal(StripX(scrap.transform.position, eye, yaw), s.anchoredPosition.x, 1);
            Assert.Equal("14m", s.Find("Distance").GetComponent<TextMeshProUGUI>().text);
            Assert.Equal(-13f, ((RectTransform)s.Find("Distance")).anchoredPosition.y, 3); // under the icon
            // Scrap 2.1 below gets no arrow; the exit 6 below does.
            Assert.False(s.Find("Arrow").GetComponent<Image>().enabled);

            var e = (RectTransform)Marker("Exit");
            Assert.True(e.gameObject.activeSelf);
            Assert.Equal(StripX(fire.transform.position, eye, yaw), e.anchoredPosition.x, 1);
            Assert.Equal("12m", e.Find("Distance").GetComponent<TextMeshProUGUI>().text);
            Image arrow = e.Find("Arrow").GetComponent<Image>();
            Assert.True(arrow.enabled);
            Assert.Equal(0f, arrow.transform.localEulerAngles.z); // pointing down: the exit is below
        }

        [Fact]
        public void CompassAtTheTopCarriesCrewMarkersAndGoesBackWhenTheBuffEnds()
        {
            Game.NewLobby();
            PlayerControllerB me = Lobby.Local, mate = Lobby.Player(1);
            Vector2 home = Mask.anchoredPosition;
            Quaternion tilt = Mask.localRotation;
            SodaConfig c = SodaConfig.Instance;
            c.CompassAtTop.Value = true;
            c.CompassOffsetX.Value = 30f;
            c.CrewTime.Entry.Value = 5f;
            try
            {
                Game.Drink("Buddy Spritz");
                Vector3 eye = me.gameplayCamera.transform.position;
                // Worked: (−6, 0, 8) is 10 away, shown with the name as "Player #1 10m".
                mate.transform.position = me.transform.position + new Vector3(-6f, 0f, 8f);
                Engine.Frame();

                var corners = new Vector3[4];
                Mask.GetWorldCorners(corners);
                // The top of the moved compass must lie within 3% of the top of the screen.
                Assert.InRange(Mathf.Max(corners[1].y, corners[2].y), 0.97f * Screen.height, Screen.height); // just under the top edge
                Assert.Equal(home.x + 30f, Mask.anchoredPosition.x, 3);
                var m = (RectTransform)Marker("Crew0");
                Assert.True(m.gameObject.activeSelf);
                // The crew marker aims one unit above the mate's position.
                Assert.Equal(StripX(mate.transform.position + Vector3.up, eye, me.transform.eulerAngles.y), m.anchoredPosition.x, 1);
                Assert.Equal("Player #1 10m", m.Find("Distance").GetComponent<TextMeshProUGUI>().text);
                Assert.Equal(13f, ((RectTransform)m.Find("Distance")).anchoredPosition.y, 3); // above the icon at the top

                Engine.Run(5f);
                Assert.False(Buffs.Has(BuffKind.CrewSense));
                // Once Crew Sense ends, the compass returns to its saved position and rotation,
                // its alpha to 0.12, and the crew marker is hidden.
                Assert.Equal(home, Mask.anchoredPosition);
                Assert.Equal(tilt, Mask.localRotation);
                Assert.Equal(0.12f, HUDManager.Instance.Compass.targetAlpha);
                Assert.False(Marker("Crew0").gameObject.activeInHierarchy);
            }
            finally
            {
                c.CompassAtTop.Value = false;
                c.CompassOffsetX.Value = 0f;
                c.CrewTime.Entry.Value = 150f;
            }
        }

        [Fact]
        public void StaminaMeterFadesToTheStaminaBuffsColour()
        {
            Game.NewLobby();
            Image meter = Lobby.Local.sprintMeterUI;
            Color before = meter.color;
            Game.Drink("Vanilla Soda"); // Exquisite, purple
            // Two seconds lets the fade finish; the colour is matched to 2 decimal places.
            Engine.Run(2f);
            Color purple = BuffInfo.Purple;
            Assert.Equal(purple.r, meter.color.r, 2);
            Assert.Equal(purple.g, meter.color.g, 2);
            Assert.Equal(purple.b, meter.color.b, 2);
            // Only the colour changes; the meter's alpha is kept.
            Assert.Equal(before.a, meter.color.a);
        }
    }
}
