// The Soda Machine: bought at the terminal, placed against a ship wall, pressed for free and
// bought drinks, restocked each day and kept in the save.
using System.Linq;
using GameNetcodeStuff;
using TMPro;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace Drinkable.Tests
{
    public class MachineTests
    {
        private const int Sparkle = 3; // the Soda Machine's button of Sparkle Soda ($60 in the store, $30 here)

        private static Terminal Term => Object.FindObjectOfType<Terminal>();

        // A fresh game on a save file of its own.
        private static void NewGame()
        {
            Game.NewLobby();
            GameNetworkManager.Instance.currentSaveFileName = "MachineTests-" + System.Guid.NewGuid().ToString("N");
            Lobby.Open();
            Engine.Frame();
        }

        private static VendingMachine Machine => VendingMachine.All.Single(m => m != null && m.Kind == MachineKind.Soda);

        // The crew buys the Soda Machine at the terminal; the host places it.
        private static VendingMachine BuyMachine(int credits)
        {
            NewGame();
            Term.groupCredits = credits;
            Term.BeginUsingTerminal();
            Term.Type("buy soda machine");
            Term.Type("confirm");
            Term.QuitTerminal();
            Engine.Run(0.2f);
            return Machine;
        }

        private static void Press(VendingMachine m, int button)
        {
            m.transform.Find("Button" + button).GetComponent<InteractTrigger>().Interact(Lobby.Local.transform);
            Engine.Run(0.35f);
        }

        // Two presses on a button, then the drink (if any) drops out.
        private static GrabbableObject Use(VendingMachine m, int button)
        {
            var before = Object.FindObjectsOfType<GrabbableObject>().ToList();
            Press(m, button);
            Press(m, button);
            Engine.Run(3f);
            return Object.FindObjectsOfType<GrabbableObject>().SingleOrDefault(g => !before.Contains(g));
        }

        private static string Display(VendingMachine m) => m.GetComponentInChildren<TextMeshPro>().text;
        private static Color Lamp(VendingMachine m, int i) => m.transform.Find("Lamp" + i).GetComponent<Renderer>().sharedMaterial.GetColor("_Color");

        [Fact]
        public void BoughtMachineStandsAgainstAWallAndGivesAFreeThenABoughtDrink()
        {
            VendingMachine m = BuyMachine(2000);
            Terminal t = Term;
            Assert.Equal(1500, t.groupCredits);

            // Its back 4 cm off the ship's front wall (inner face at z -3.17), facing into the room, on the floor.
            Transform ship = StartOfRound.Instance.elevatorTransform;
            Vector3 local = ship.InverseTransformPoint(m.transform.position);
            Assert.Equal(-3.71f, local.z, 0.02f);
            Assert.Equal(0.02f, local.y, 0.02f);
            Assert.True(Vector3.Dot(m.transform.forward, -ship.forward) > 0.99f);
            Assert.Equal(10, Enumerable.Range(0, 10).Count(i => m.transform.Find("Lamp" + i) != null));
            Assert.NotNull(m.transform.Find("FlapHinge"));
            Assert.Equal("FREE", Display(m));

            // The first drink of the day is free: a random one, whatever the button.
            PlayerControllerB me = Lobby.Local;
            Press(m, Sparkle);
            Assert.Contains("RANDOM DRINK", Display(m));
            Press(m, Sparkle);
            Assert.Equal("ENJOY!", Display(m));
            Assert.Single(Enumerable.Range(0, 10), i => Lamp(m, i).g > 0.9f); // the given drink's lamp flashes green
            Engine.Run(0.6f);
            Assert.True(m.transform.Find("FlapHinge").localEulerAngles.x > 10f); // the flap swings open
            Engine.Run(2.5f);
            GrabbableObject free = Object.FindObjectsOfType<GrabbableObject>().Single(g => g.transform.parent == ship);
            Assert.Equal(1500, t.groupCredits);
            Assert.Equal(0, MachineKind.Soda.Net.LeftToday(me));

            // The second is bought with the crew's credits at half its store price, from the day's stock.
            int stock = MachineKind.Soda.Net.StockLeft(Sparkle);
            Press(m, Sparkle);
            Assert.Contains("SPARKLE SODA</size>\n$30", Display(m));
            GrabbableObject bought = Use(m, Sparkle);
            Assert.Equal(1470, t.groupCredits);
            Assert.Equal(stock - 1, MachineKind.Soda.Net.StockLeft(Sparkle));
            Assert.Equal("Sparkle Soda", bought.itemProperties.itemName);

            // Both drop out of the flap in front of the machine onto the ship's floor, as store bottles.
            foreach (GrabbableObject g in new[] { free, bought })
            {
                Assert.Equal(ship, g.transform.parent);
                Assert.True(g.isInShipRoom);
                Assert.Equal(0, g.scrapValue);
                Assert.True(Vector3.Dot(g.transform.position - m.transform.position, m.transform.forward) > 0.6f);
                Assert.Equal(0.1f, ship.InverseTransformPoint(g.transform.position).y, 0.05f);
            }
        }

        [Fact]
        public void TheDrinkMachineTakesAnotherFreeWall()
        {
            VendingMachine soda = BuyMachine(2000);
            Term.Type("buy drink machine");
            Term.Type("confirm");
            Engine.Run(0.2f);
            VendingMachine drink = VendingMachine.All.Single(m => m != null && m.Kind == MachineKind.Drink);

            // Not in front of the Soda Machine but against the back wall (inner face at z -10.17), facing into the room.
            Transform ship = StartOfRound.Instance.elevatorTransform;
            Assert.Equal(-3.71f, ship.InverseTransformPoint(soda.transform.position).z, 0.02f);
            Assert.Equal(-9.63f, ship.InverseTransformPoint(drink.transform.position).z, 0.02f);
            Assert.True(Vector3.Dot(drink.transform.forward, ship.forward) > 0.99f);
            Assert.NotNull(Use(drink, 0)); // its own free drink
        }

        [Fact]
        public void TooFewCreditsRefuseTheDrink()
        {
            VendingMachine m = BuyMachine(510);
            Assert.NotNull(Use(m, 0)); // the free one
            Press(m, Sparkle);
            Press(m, Sparkle);
            Assert.Equal(10, Term.groupCredits);
            Assert.Equal("Not enough credits: Sparkle Soda costs $30.", HUDManager.Instance.tipsPanelBody.text);
            Assert.EndsWith("$30", Display(m));
            Assert.True(m.GetComponentInChildren<TextMeshPro>().color.r > 0.9f); // red
            Engine.Run(3f);
            Assert.Single(Object.FindObjectsOfType<GrabbableObject>(), g => g.transform.parent == StartOfRound.Instance.elevatorTransform);
        }

        [Fact]
        public void ANewDayRestocksAndGivesANewFreeDrink()
        {
            var c = SodaConfig.Instance;
            c.MachineStockMin.Entry.Value = 1;
            c.MachineStockMax.Entry.Value = 1;
            try
            {
                VendingMachine m = BuyMachine(2000);
                Assert.NotNull(Use(m, 0)); // the free one
                Assert.NotNull(Use(m, Sparkle)); // the only Sparkle Soda today
                Assert.Null(Use(m, Sparkle));
                Assert.Equal("Sparkle Soda is sold out for today. More tomorrow!", HUDManager.Instance.tipsPanelBody.text);
                Assert.Equal(1470, Term.groupCredits);

                Lobby.EndDay();
                Assert.Equal(1, MachineKind.Soda.Net.StockLeft(Sparkle));
                Assert.Equal(1, MachineKind.Soda.Net.LeftToday(Lobby.Local));
                Assert.NotNull(Use(m, Sparkle)); // free again
                Assert.Equal(1470, Term.groupCredits);
                Assert.NotNull(Use(m, Sparkle)); // and in stock again
                Assert.Equal(1440, Term.groupCredits);
            }
            finally
            {
                c.MachineStockMin.Entry.Value = 2;
                c.MachineStockMax.Entry.Value = 5;
            }
        }

        [Fact]
        public void TheHostDecidesAClientsPress()
        {
            VendingMachine m = BuyMachine(2000);
            CustomMessagingManager msg = NetworkManager.Singleton.CustomMessagingManager;
            string keys = MachineKind.Soda.Keys;
            byte[] Use(int player)
            {
                using var w = new FastBufferWriter(32, Allocator.Temp);
                w.WriteValueSafe(m.GetComponent<NetworkObject>().NetworkObjectId);
                w.WriteValueSafe(player);
                w.WriteValueSafe(Sparkle);
                w.WriteValueSafe(true);
                return w.ToArray();
            }
            msg.Outbox.Clear();
            msg.HandIn(keys + "Use", 1, Use(0)); // client 1 can't press for the host's player
            Assert.Empty(msg.Outbox);

            msg.HandIn(keys + "Use", 1, Use(1));
            Engine.Run(1.2f);
            Assert.Equal(0, MachineKind.Soda.Net.LeftToday(Lobby.Player(1)));
            Assert.Equal(1, MachineKind.Soda.Net.LeftToday(Lobby.Local));
            var press = new FastBufferReader(msg.Outbox.Single(o => o.Name == keys + "Press" && o.ClientId == 1).Data, Allocator.None);
            press.ReadValueSafe(out ulong _);
            press.ReadValueSafe(out int _);
            press.ReadValueSafe(out int result);
            Assert.Equal((int)MachineNet.Result.Free, result);
            var item = new FastBufferReader(msg.Outbox.Single(o => o.Name == keys + "Item" && o.ClientId == 1).Data, Allocator.None);
            item.ReadValueSafe(out ulong _);
            item.ReadValueSafe(out ulong itemId);
            Assert.Equal(StartOfRound.Instance.elevatorTransform, NetworkManager.Singleton.SpawnManager.SpawnedObjects[itemId].transform.parent);
            Assert.Contains(msg.Outbox, o => o.Name == keys + "Claims" && o.ClientId == 1);
        }

        [Fact]
        public void ClaimsStockAndPlaceAreKeptInTheSave()
        {
            VendingMachine m = BuyMachine(2000);
            Lobby.EndDay(); // a day past the first, which the reload must read back
            Assert.NotNull(Use(m, 0)); // the free one
            Assert.NotNull(Use(m, Sparkle));
            int stock = MachineKind.Soda.Net.StockLeft(Sparkle);
            Vector3 placed = m.transform.position;
            GameNetworkManager.Instance.SaveGame();

            Lobby.Open(); // the host loads the same save
            Engine.Run(0.2f);
            m = Machine;
            Assert.Equal(placed, m.transform.position);
            Assert.Equal(stock, MachineKind.Soda.Net.StockLeft(Sparkle));
            Assert.Equal(0, MachineKind.Soda.Net.LeftToday(Lobby.Local));
            Term.groupCredits = 100;
            Assert.NotNull(Use(m, Sparkle)); // no free drink left today: bought
            Assert.Equal(70, Term.groupCredits);
        }

        [Fact]
        public void StoreListingAndPriceFollowTheSettings()
        {
            NewGame();
            Terminal t = Term;
            t.groupCredits = 1000;
            var c = SodaConfig.Instance;
            c.MachineSold.Entry.Value = false;
            c.MachinePrice.Entry.Value = 300;
            try
            {
                t.BeginUsingTerminal();
                string store = t.Type("store");
                Assert.DoesNotContain("Soda Machine", store);
                Assert.Contains("Drink Machine  //  Price: $500", store);
                Assert.Contains("order the Drink Machine", t.Type("buy drink machine"));
                t.Type("deny");
                t.Type("buy soda machine");
                Assert.Equal(1000, t.groupCredits);

                c.MachineSold.Entry.Value = true;
                t.BeginUsingTerminal();
                Assert.Contains("Soda Machine  //  Price: $300", t.Type("store"));
                Assert.Contains("Company-approved soda machine", t.Type("info soda machine"));
                t.Type("buy soda machine");
                t.Type("confirm");
                Assert.Equal(700, t.groupCredits);
                Engine.Run(0.2f);
                Assert.NotNull(Machine);
            }
            finally
            {
                c.MachineSold.Entry.Value = true;
                c.MachinePrice.Entry.Value = 500;
                t.BeginUsingTerminal();
            }
        }
    }
}
