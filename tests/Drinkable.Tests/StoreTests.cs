// Drinks as items, as scrap and in the terminal store: the crew types at the terminal, lands on
// moons and dies, as the game drives it.
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace Drinkable.Tests
{
    /// <summary>
    /// Tests the drinks as items, in the terminal store and as moon scrap by typing at the
    /// terminal, landing, and ending days the way the game does. Terminal.Type returns the screen
    /// text, which is searched for order, price and listing lines. Settings are changed through
    /// SodaConfig entries and reset in finally blocks, so later tests see the defaults of 70 for
    /// Peach Soda, drinks switched on and scrap spawning on.
    /// </summary>
    public class StoreTests
    {
        private static Terminal Terminal() => Object.FindObjectOfType<Terminal>();

        private static Item ItemNamed(string name) => StartOfRound.Instance.allItemsList.itemsList.First(i => i.itemName == name);

        /// <summary>
        /// Marks a scrap entry as one of the mod's drinks, as opposed to the moon's own scrap.
        /// </summary>
        private static bool IsOurs(SpawnableItemWithRarity s) => CustomDrinks.All.Contains(s.spawnableItem);

        [Fact]
        public void EachNewDrinkIsANetworkedCopyOfTheRedSoda()
        {
            Game.NewLobby();
            List<Item> drinks = CustomDrinks.All.ToList();
            Assert.Equal(19, drinks.Count);
            var prefabs = NetworkManager.Singleton.NetworkConfig.Prefabs.Prefabs;
            // The set is seeded with Red soda's hash, so each drink must have a hash that differs
            // from it and from every other drink; a failing Add reports the item's name.
            var hashes = new HashSet<uint> { ItemNamed("Red soda").spawnPrefab.GetComponent<NetworkObject>().GlobalObjectIdHash };
            foreach (Item item in drinks)
            {
                Assert.Contains(item, StartOfRound.Instance.allItemsList.itemsList);
                Assert.Contains(prefabs, p => p.Prefab == item.spawnPrefab);
                Assert.True(hashes.Add(item.spawnPrefab.GetComponent<NetworkObject>().GlobalObjectIdHash), item.itemName);
                // The prefab's item properties must be the very same Item instance, not a copy.
                Assert.Same(item, item.spawnPrefab.GetComponent<GrabbableObject>().itemProperties);
                Assert.Equal(item.itemName, item.spawnPrefab.GetComponentInChildren<ScanNodeProperties>(true).headerText);
            }
            // The base item keeps its own name after the drinks are copied from it.
            Assert.Equal("Red soda", ItemNamed("Red soda").itemName);
        }

        [Fact]
        public void TypingBuysTwoPeachSodaAtItsPriceSetting()
        {
            Game.NewLobby();
            Terminal t = Terminal();
            t.groupCredits = 200;
            SodaConfig.Instance.PriceAlt.Entry.Value = 45;
            try
            {
                t.BeginUsingTerminal(); // prices are re-read
                string screen = t.Type("buy 2 peach soda");
                Assert.Contains("order Peach Soda. Amount: 2.", screen);
                // 2 × $45 = $90, and credits stay untouched until the order is confirmed.
                Assert.Contains("Total cost of items: $90.", screen);
                Assert.Equal(200, t.groupCredits);

                screen = t.Type("confirm");
                Assert.Contains("Ordered 2 Peach Soda. Your new balance is $110.", screen);
                Assert.Equal(110, t.groupCredits);
                int index = System.Array.IndexOf(t.buyableItemsList, ItemNamed("Peach Soda"));
                // An order for 2 appears as the item's buyable index listed twice.
                Assert.Equal(new[] { index, index }, t.orderedItemsFromTerminal);
            }
            finally { SodaConfig.Instance.PriceAlt.Entry.Value = 70; }
        }

        [Fact]
        public void AClientTakesTheHostsPriceSettingAndKeepsItsOwnFile()
        {
            Game.NewLobby();
            var price = SodaConfig.Instance.PriceAlt.Entry;
            CustomMessagingManager hostMessages = NetworkManager.Singleton.CustomMessagingManager;
            try
            {
                price.Value = 45; // the host's file
                int sent = hostMessages.Outbox.Count;
                NetworkManager.Singleton.ConnectClient(2); // a client joins
                // Only the messages sent to client 2 after it connected are kept, which is the
                // host's settings sync.
                var toClient = hostMessages.Outbox.Skip(sent).Where(m => m.ClientId == 2).ToList();

                price.Value = 70; // this machine's own file, when it joins another host as client 2
                NetworkManager.Singleton.StartClient(2);
                StartOfRound.Instance.Start();
                // Replaying them as if from host 0 sets the price the client uses.
                foreach (var m in toClient) NetworkManager.Singleton.CustomMessagingManager.HandIn(m.Name, 0, m.Data);

                Terminal t = Terminal();
                t.BeginUsingTerminal();
                Assert.Contains("Total cost of items: $45.", t.Type("buy peach soda"));
                // The terminal shows the host's $45 while the local entry keeps 70, so the synced
                // value never overwrites the client's own file.
                Assert.Equal(70, price.Value);
            }
            finally { price.Value = 70; }
        }

        [Theory]
        [InlineData("peach", 1)]        // the first word of its name
        [InlineData("peach-soda", 1)]   // its own keyword
        [InlineData("3 peach soda", 3)] // its full name with an amount
        public void OtherWaysOfNamingADrinkReachItsConfirmScreen(string typed, int amount)
        {
            Game.NewLobby();
            Terminal t = Terminal();
            t.BeginUsingTerminal();
            Assert.Contains("order Peach Soda. Amount: " + amount + ".", t.Type(typed));
        }

        [Fact]
        public void SwitchedOffDrinkIsNeitherSoldNorListed()
        {
            Game.NewLobby();
            SodaConfig.Instance.OnAlt.Entry.Value = false;
            try
            {
                Terminal t = Terminal();
                t.BeginUsingTerminal();
                int credits = t.groupCredits;
                string screen = t.Type("buy peach soda");
                Assert.DoesNotContain("order Peach Soda", screen);
                // Neither the full name nor the short first word reaches an order screen.
                Assert.DoesNotContain("Amount:", t.Type("peach"));
                Assert.Equal(credits, t.groupCredits);

                Engine.Run(2f); // the store page reads what is sold at most every two seconds
                string page = t.Type("store");
                Assert.DoesNotContain("Peach Soda", page);
                Assert.Contains("* Sparkle Soda  //  Price: $60", page);
            }
            finally { SodaConfig.Instance.OnAlt.Entry.Value = true; }
        }

        [Fact]
        public void TheDaysSaleOnADrinkIsCapped()
        {
            Game.NewLobby();
            Terminal t = Terminal();
            // A fixed seed makes SetItemSales pick the same sales every run.
            Random.InitState(7);
            t.SetItemSales();
            // Buyable items are paired with the sale percentage at the same index, and only drinks
            // are kept; a value of 100 means no discount.
            var drinkSales = t.buyableItemsList.Select((item, i) => (item, sale: t.itemSalesPercentages[i]))
                .Where(x => DrinkDefs.Find(x.item) != null).Select(x => x.sale).ToList();
            Assert.Contains(drinkSales, s => s < 100);
            // At least one drink is on sale, and none is priced below 80 %.
            Assert.All(drinkSales, s => Assert.True(s >= 80, "sale " + s)); // "Store sale max %" 20
        }

        [Fact]
        public void StorePageListsTheDrinksInTheirOwnBlockAfterTheItems()
        {
            Game.NewLobby();
            Engine.Run(2f);
            string page = Terminal().Type("store");
            int flashlight = page.IndexOf("\n* Flashlight  //  Price: $15");
            int drinks = page.IndexOf("\n\nDRINKS:\n* ");
            int peach = page.IndexOf("\n* Peach Soda  //  Price: $70");
            int upgrades = page.IndexOf("SHIP UPGRADES:");
            // Flashlight in the item list, then the DRINKS block, then Peach Soda inside it, then
            // the ship upgrades; the whole page is printed on failure.
            Assert.True(flashlight >= 0 && flashlight < drinks && drinks < peach && peach < upgrades, page);
        }

        [Fact]
        public void DrinksStayInTheItemListWhenAsked()
        {
            Game.NewLobby();
            SodaConfig.Instance.SectionsInItemList.Value = true;
            try
            {
                Engine.Run(2f);
                string page = Terminal().Type("store");
                Assert.DoesNotContain("DRINKS:", page);
                // With the option on, the Flashlight line runs straight into the next item without
                // a DRINKS heading between them.
                Assert.Contains("\n* Flashlight  //  Price: $15\n* ", page);
                Assert.Contains("\n* Peach Soda  //  Price: $70", page);
            }
            finally { SodaConfig.Instance.SectionsInItemList.Value = false; }
        }

        [Fact]
        public void DrinksJoinTheMoonsScrapRarerAndDearerByPrice()
        {
            Game.NewLobby();
            Lobby.Land();
            List<SpawnableItemWithRarity> scrap = RoundManager.Instance.currentLevel.spawnableScrap;
            Assert.Equal(19, scrap.Count(IsOurs));
            SpawnableItemWithRarity peach = scrap.Single(s => s.spawnableItem.itemName == "Peach Soda");   // $70
            SpawnableItemWithRarity lucky = scrap.Single(s => s.spawnableItem.itemName == "Lucky Lemonade"); // $150
            // 8 × 0.655 = 5.24 and 8 × 0.447 = 3.58 round to the nearest whole number, 5 and 4.
            Assert.Equal(5, peach.rarity);  // 8 x sqrt(30/70)
            Assert.Equal(4, lucky.rarity);  // 8 x sqrt(30/150)
            // The Red soda's 48 to 90, times sqrt(price/30).
            Assert.Equal((73, 137), (peach.spawnableItem.minValue, peach.spawnableItem.maxValue));
            // For Peach, 48 × 1.528 = 73.3 and 90 × 1.528 = 137.5 give 73 and 137; for Lucky, 48 ×
            // 2.236 = 107.3 and 90 × 2.236 = 201.2 give 107 and 201.
            Assert.Equal((107, 201), (lucky.spawnableItem.minValue, lucky.spawnableItem.maxValue));
        }

        [Fact]
        public void NoDrinksAsScrapOnTheCompanyMoonOrWhenSwitchedOff()
        {
            Game.NewLobby();
            StartOfRound round = StartOfRound.Instance;
            // The level at index 3 must get none of the mod's drinks as scrap.
            round.currentLevel = round.levels[3];
            Lobby.Land();
            Assert.DoesNotContain(round.levels[3].spawnableScrap, IsOurs);

            SodaConfig.Instance.ScrapSpawn.Entry.Value = false;
            try
            {
                round.currentLevel = round.levels[0];
                Lobby.Land();
                Assert.DoesNotContain(round.levels[0].spawnableScrap, IsOurs);
                Assert.Equal(2, round.levels[0].spawnableScrap.Count); // the moon's own scrap stays
            }
            finally { SodaConfig.Instance.ScrapSpawn.Entry.Value = true; }
        }

        [Fact]
        public void StoreDrinkIsKeptWhenTheCrewDiesWhileScrapIsLost()
        {
            Game.NewLobby(players: 1);
            Lobby.Land();
            PlayerControllerB me = Lobby.Local;
            // Both bottles count as picked up outside the ship; the store bottle has value 0 and
            // the found one has value 50.
            me.isInHangarShipRoom = me.isInElevator = false; // picked up outside
            GrabbableObject bought = Lobby.Give(me, "Peach Soda", 0);
            GrabbableObject found = Lobby.Give(me, "Sparkle Soda", 50);
            me.isInHangarShipRoom = me.isInElevator = true;
            me.KillPlayer(Vector3.zero); // dies in the ship: both fall there

            // After the death in the ship, the found bottle counts as collected scrap and the
            // store bottle does not.
            Assert.Contains(found, RoundManager.Instance.scrapCollectedThisRound);
            Assert.DoesNotContain(bought, RoundManager.Instance.scrapCollectedThisRound);
            Lobby.EndDay();
            Engine.Frame();
            // After the day ends the scrap bottle is destroyed (Unity's == null) while the store
            // bottle survives.
            Assert.True(found == null);
            Assert.True(bought != null);
        }

        [Fact]
        public void ValuingAStoreBottleGivesItsScanItsValueBack()
        {
            Game.NewLobby();
            GrabbableObject bottle = Lobby.Give(Lobby.Local, "Peach Soda", 0);
            ScanNodeProperties scan = bottle.GetComponentInChildren<ScanNodeProperties>(true);
            Assert.Equal(0, scan.nodeType);
            bottle.SetScrapValue(40);
            // Giving a value changes the scan node's type from 0 to 2 and shows that value in its
            // subtext.
            Assert.Equal(2, scan.nodeType);
            Assert.Equal("Value: $40", scan.subText);
        }
    }
}
