// Stand-in for TerminalFormatter: the store page as a table (items with price and sale, then ship upgrades).
using System.Text;
using ConsoleTables;

namespace TerminalFormatter.Nodes {
    public static class Store {
        const int NameWidth = 20;

        public static string GetNodeText(TerminalNode node, Terminal terminal) {
            var table = new ConsoleTable("Name", "Price", "Sale");
            table.AddRow("[ITEMS]", "", "");
            var items = terminal.buyableItemsList;
            var sales = terminal.itemSalesPercentages;
            for (int i = 0; items != null && i < items.Length; i++) {
                if (items[i] == null) continue;
                int sale = sales != null && i < sales.Length ? sales[i] : 100;
                table.AddRow("* " + Cut(items[i].itemName), "$" + items[i].creditsWorth * sale / 100,
                    sale < 100 ? (100 - sale) + "% OFF" : "");
            }

            // Ship upgrades: what the "buy" verb leads to that unlocks a ship object.
            TerminalKeyword buy = null;
            foreach (var k in terminal.terminalNodes.allKeywords)
                if (k != null && k.word == "buy") { buy = k; break; }
            var list = StartOfRound.Instance != null && StartOfRound.Instance.unlockablesList != null
                ? StartOfRound.Instance.unlockablesList.unlockables : null;
            bool first = true;
            foreach (var cn in buy != null ? buy.compatibleNouns : new CompatibleNoun[0]) {
                if (cn == null || cn.result == null || cn.result.shipUnlockableID < 0) continue;
                if (first) { table.AddRow("", "", ""); table.AddRow("[UPGRADES]", "", ""); first = false; }
                int id = cn.result.shipUnlockableID;
                string name = list != null && id < list.Count && list[id] != null ? list[id].unlockableName : cn.noun.word;
                table.AddRow("* " + Cut(name), "$" + cn.result.itemCost, "");
            }

            var sb = new StringBuilder();
            sb.Append("\n\n  COMPANY STORE\n  Credits: $").Append(terminal.groupCredits).Append("\n\n");
            sb.Append(table.ToStringCustomDecoration(header: false, divider: false, separator: false));
            return sb.ToString();
        }

        private static string Cut(string name) =>
            name != null && name.Length > NameWidth ? name.Substring(0, NameWidth - 3) + "..." : name ?? "";
    }
}
