// Stand-in for the game's ship terminal: typed words parsed into keywords and nodes, the store
// page, sales, and purchases that take group credits and queue items for the dropship.
using System;
using System.Collections.Generic;
using System.Text;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;

public class Terminal : NetworkBehaviour
{
    public TerminalNodesList terminalNodes;
    public int groupCredits;
    public Item[] buyableItemsList = new Item[0];
    // Per buyable item: 100 = full price, 70 = 30% off.
    public int[] itemSalesPercentages = new int[0];
    public List<int> orderedItemsFromTerminal = new List<int>();
    public int numberOfItemsInDropship;
    public TMP_InputField screenText;
    // The screen text before the player started typing; the last textAdded characters are typed.
    public string currentText = "";
    public int textAdded;
    public TerminalNode currentNode;
    public int playerDefinedAmount = 1;
    public int totalCostOfItems;
    public bool terminalInUse;
    public AudioClip[] keyboardClips = new AudioClip[0];

    public void Awake()
    {
        playerDefinedAmount = 1;
        if (orderedItemsFromTerminal == null) orderedItemsFromTerminal = new List<int>();
        FitSales();
    }

    private void Start()
    {
        // Items added after Awake (mods) get a full-price entry.
        FitSales();
    }

    private void FitSales()
    {
        int n = buyableItemsList != null ? buyableItemsList.Length : 0;
        if (itemSalesPercentages != null && itemSalesPercentages.Length == n) return;
        var sales = new int[n];
        for (int i = 0; i < n; i++)
            sales[i] = itemSalesPercentages != null && i < itemSalesPercentages.Length ? itemSalesPercentages[i] : 100;
        itemSalesPercentages = sales;
    }

    private int SaleOf(int index)
    {
        return itemSalesPercentages != null && index >= 0 && index < itemSalesPercentages.Length
            ? itemSalesPercentages[index] : 100;
    }

    // The day's sales: about a third of the items get 10% to 80% off.
    public void SetItemSales()
    {
        if (buyableItemsList == null) return;
        itemSalesPercentages = new int[buyableItemsList.Length];
        for (int i = 0; i < itemSalesPercentages.Length; i++)
        {
            itemSalesPercentages[i] = 100;
            if (UnityEngine.Random.value < 0.33f)
                itemSalesPercentages[i] = 100 - 10 * UnityEngine.Random.Range(1, 9);
        }
    }

    public void BeginUsingTerminal()
    {
        terminalInUse = true;
        var local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if (local != null) local.inTerminalMenu = true;
        LoadNewNode(Special("Welcome"));
    }

    public void QuitTerminal()
    {
        terminalInUse = false;
        var local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if (local != null) local.inTerminalMenu = false;
    }

    /// <summary>
    /// A plain local setter here; in the game this is a client RPC that the server sends so every
    /// client shows the same credits and dropship count.
    /// </summary>
    public void SyncGroupCreditsClientRpc(int newGroupCredits, int numItemsInShip)
    {
        groupCredits = newGroupCredits;
        numberOfItemsInDropship = numItemsInShip;
    }

    // ---------------- parsing ----------------

    private string ScreenText
    {
        get { return screenText != null ? screenText.text ?? "" : currentText ?? ""; }
        set { if (screenText != null) screenText.text = value; currentText = value; }
    }

    // Reads what the player typed (the last textAdded characters) and returns the node it leads to.
    public TerminalNode ParsePlayerSentence()
    {
        string all = ScreenText;
        string typed = textAdded > 0 && textAdded <= all.Length ? all.Substring(all.Length - textAdded) : "";
        var sb = new StringBuilder();
        foreach (char c in typed)
            if (!char.IsPunctuation(c)) sb.Append(char.ToLowerInvariant(c));
        string[] words = sb.ToString().Split(new[] { ' ', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries);

        // A confirm/deny screen understands only its own options, and keeps the amount.
        if (currentNode != null && currentNode.overrideOptions)
        {
            foreach (string w in words)
            {
                TerminalKeyword k = ParseWord(w);
                if (k == null || currentNode.terminalOptions == null) continue;
                foreach (CompatibleNoun option in currentNode.terminalOptions)
                    if (option != null && option.noun == k) return option.result;
            }
            return Special("ParserError");
        }

        playerDefinedAmount = 1;
        if (words.Length == 0) return Special("ParserError");
        TerminalKeyword first = ParseWord(words[0]);
        if (first == null) return Special("ParserError");

        TerminalKeyword noun = null;
        for (int i = 1; i < words.Length; i++)
        {
            if (IsNumber(words[i])) { playerDefinedAmount = Amount(words[i]); continue; }
            if (noun != null || !first.isVerb) continue;
            TerminalKeyword k = ParseWord(words[i]);
            if (k != null && !k.isVerb) noun = k;
        }

        if (first.isVerb)
        {
            if (noun == null) return first.specialKeywordResult != null ? first.specialKeywordResult : Special("ParserError");
            return Follow(first, noun) ?? Special("ParserError");
        }
        if (first.specialKeywordResult != null) return first.specialKeywordResult;
        if (first.defaultVerb != null) return Follow(first.defaultVerb, first) ?? Special("ParserError");
        return Special("ParserError");
    }

    private static TerminalNode Follow(TerminalKeyword verb, TerminalKeyword noun)
    {
        if (verb.compatibleNouns == null) return null;
        foreach (CompatibleNoun cn in verb.compatibleNouns)
            if (cn != null && cn.noun == noun) return cn.result;
        return null;
    }

    private static bool IsNumber(string w)
    {
        if (w.Length == 0) return false;
        foreach (char c in w) if (!char.IsDigit(c)) return false;
        return true;
    }

    // Amounts are 0 to 10.
    private static int Amount(string w)
    {
        return int.TryParse(w, out int n) ? Mathf.Clamp(n, 0, 10) : 10;
    }

    // A keyword by its exact word, else the first whose word starts with what was typed.
    public TerminalKeyword ParseWord(string playerWord, int specificityRequired = 2)
    {
        if (string.IsNullOrEmpty(playerWord) || playerWord.Length < specificityRequired) return null;
        if (terminalNodes == null || terminalNodes.allKeywords == null) return null;
        foreach (TerminalKeyword k in terminalNodes.allKeywords)
            if (k != null && k.word == playerWord) return k;
        foreach (TerminalKeyword k in terminalNodes.allKeywords)
            if (k != null && !string.IsNullOrEmpty(k.word) && k.word.StartsWith(playerWord, StringComparison.Ordinal)) return k;
        return null;
    }

    // ---------------- showing nodes and buying ----------------

    public void LoadNewNode(TerminalNode node)
    {
        if (node == null) return;
        bool buysItem = node.buyItemIndex >= 0;
        bool buysUnlockable = node.shipUnlockableID >= 0 && node.buyUnlockable;
        if (buysItem || node.shipUnlockableID >= 0)
            totalCostOfItems = UnitPrice(node) * (buysItem ? playerDefinedAmount : 1);
        // Purchases here change credits and the order list only on this instance; the game's
        // terminal also sends them to the server.
        if (!node.isConfirmationNode && buysItem && !OrderItems(node)) return;
        if (!node.isConfirmationNode && !buysItem && buysUnlockable && !BuyUnlockable(node)) return;

        currentNode = node;
        string text = TextPostProcess(node.displayText ?? "", node);
        ScreenText = node.clearPreviousText ? "\n\n\n" + text : ScreenText + "\n\n" + text;
        textAdded = 0;
    }

    // One item's price after the day's sale, or the node's own cost for an unlockable.
    private int UnitPrice(TerminalNode node)
    {
        int i = node.buyItemIndex;
        if (i >= 0 && buyableItemsList != null && i < buyableItemsList.Length && buyableItemsList[i] != null)
            return buyableItemsList[i].creditsWorth * SaleOf(i) / 100;
        return node.itemCost;
    }

    private bool OrderItems(TerminalNode node)
    {
        if (groupCredits < totalCostOfItems) { LoadNewNode(Special("CannotAfford")); return false; }
        groupCredits -= totalCostOfItems;
        for (int n = 0; n < playerDefinedAmount; n++) orderedItemsFromTerminal.Add(node.buyItemIndex);
        numberOfItemsInDropship += playerDefinedAmount;
        return true;
    }

    private bool BuyUnlockable(TerminalNode node)
    {
        StartOfRound round = StartOfRound.Instance;
        var list = round != null && round.unlockablesList != null ? round.unlockablesList.unlockables : null;
        int id = node.shipUnlockableID;
        if (list == null || id >= list.Count) { LoadNewNode(Special("ParserError")); return false; }
        if (list[id].hasBeenUnlockedByPlayer) { LoadNewNode(Special("AlreadyUnlocked")); return false; }
        if (groupCredits < totalCostOfItems) { LoadNewNode(Special("CannotAfford")); return false; }
        groupCredits -= totalCostOfItems;
        round.BuyShipUnlockableServerRpc(id, groupCredits);
        return true;
    }

    // Fills the node text's tokens: the store lists, the amount, the cost and the credits.
    public string TextPostProcess(string modifiedDisplayText, TerminalNode node)
    {
        string s = modifiedDisplayText ?? "";
        if (s.Contains("[buyableItemsList]")) s = s.Replace("[buyableItemsList]", StoreItemLines());
        if (s.Contains("[unlockablesSelectionList]")) s = s.Replace("[unlockablesSelectionList]", UpgradeLines());
        s = s.Replace("[variableAmount]", playerDefinedAmount.ToString());
        s = s.Replace("[totalCost]", "$" + totalCostOfItems);
        s = s.Replace("[playerCredits]", "$" + groupCredits);
        return s;
    }

    private string StoreItemLines()
    {
        var sb = new StringBuilder();
        if (buyableItemsList == null) return "";
        for (int i = 0; i < buyableItemsList.Length; i++)
        {
            Item item = buyableItemsList[i];
            if (item == null) continue;
            int sale = SaleOf(i);
            sb.Append("\n* ").Append(item.itemName).Append("  //  Price: $").Append(item.creditsWorth * sale / 100);
            if (sale < 100) sb.Append("   (").Append(100 - sale).Append("% OFF!)");
        }
        return sb.ToString();
    }

    // Ship upgrades: every unlockable the "buy" verb currently leads to.
    private string UpgradeLines()
    {
        var sb = new StringBuilder();
        TerminalKeyword buy = FindKeyword("buy");
        if (buy == null || buy.compatibleNouns == null) return "";
        StartOfRound round = StartOfRound.Instance;
        var list = round != null && round.unlockablesList != null ? round.unlockablesList.unlockables : null;
        foreach (CompatibleNoun cn in buy.compatibleNouns)
        {
            if (cn == null || cn.result == null || cn.result.shipUnlockableID < 0) continue;
            int id = cn.result.shipUnlockableID;
            string name = list != null && id < list.Count && list[id] != null ? list[id].unlockableName : cn.noun.word;
            sb.Append("\n* ").Append(name).Append("  //  Price: $").Append(cn.result.itemCost);
        }
        return sb.ToString();
    }

    private TerminalKeyword FindKeyword(string word)
    {
        if (terminalNodes == null || terminalNodes.allKeywords == null) return null;
        foreach (TerminalKeyword k in terminalNodes.allKeywords)
            if (k != null && k.word == word) return k;
        return null;
    }

    // A fixed screen by name (built by BuildVanillaData); a bare one if the list lacks it.
    private TerminalNode Special(string name)
    {
        // The game picks its fixed screens by their position in the special node list; this stub
        // finds them by name and, when one is missing, adds a bare node showing the name in
        // brackets.
        if (terminalNodes != null && terminalNodes.specialNodes != null)
            foreach (TerminalNode n in terminalNodes.specialNodes)
                if (n != null && n.name == name) return n;
        TerminalNode made = MakeNode(name, "[" + name + "]\n\n", false);
        if (terminalNodes != null && terminalNodes.specialNodes != null) terminalNodes.specialNodes.Add(made);
        return made;
    }

    // ---------------- stand-in only ----------------

    // Stand-in only: what the game does when the player types a sentence and presses enter.
    // Returns the text now on the screen.
    public string Type(string sentence)
    {
        sentence = sentence ?? "";
        if (screenText != null) screenText.text = (screenText.text ?? "") + sentence;
        else currentText = (currentText ?? "") + sentence;
        textAdded = sentence.Length;
        TerminalNode node = ParsePlayerSentence();
        LoadNewNode(node != null ? node : Special("ParserError"));
        return ScreenText;
    }

    // Stand-in only: what the terminal in the ship scene holds. Call before the object is
    // activated (so Awake sees it).
    public void BuildVanillaData()
    {
        terminalNodes = ScriptableObject.CreateInstance<TerminalNodesList>();
        terminalNodes.name = "TerminalNodesList";

        if (screenText == null)
        {
            var screen = new GameObject("ScreenText");
            screen.transform.SetParent(transform, false);
            screenText = screen.AddComponent<TMP_InputField>();
            screenText.textComponent = screen.AddComponent<TextMeshProUGUI>();
            screenText.text = "";
        }
        currentText = "";

        terminalNodes.specialNodes.Add(MakeNode("Welcome",
            "Welcome to the FORTUNE-9 OS\n\nType \"Store\" to see the company store.\n\n", true));
        terminalNodes.specialNodes.Add(MakeNode("ParserError",
            "[There was no action supplied with the word.]\n\n", false));
        terminalNodes.specialNodes.Add(MakeNode("CannotAfford",
            "You could not afford these items!\nYour balance is [playerCredits]. Total cost of these items is [totalCost].\n\n", true));
        terminalNodes.specialNodes.Add(MakeNode("AlreadyUnlocked",
            "You already have this item!\n\n", true));

        TerminalKeyword buy = MakeKeyword("buy", true);
        TerminalKeyword confirm = MakeKeyword("confirm", true);
        TerminalKeyword deny = MakeKeyword("deny", true);
        TerminalKeyword info = MakeKeyword("info", true);
        TerminalKeyword store = MakeKeyword("store", false);

        TerminalNode storePage = MakeNode("StoreList",
            "Welcome to the Company store.\nUse words BUY and INFO on any item.\nOrder items in bulk by typing a number.\n"
            + "____________________________\n[buyableItemsList]\n\nSHIP UPGRADES:[unlockablesSelectionList]\n\n", true);
        store.specialKeywordResult = storePage;
        terminalNodes.terminalNodes.Add(storePage);

        TerminalNode denied = MakeNode("CancelOrder", "Cancelled order.\n\n", true);
        terminalNodes.terminalNodes.Add(denied);

        // The vanilla flashlight: its item, word, confirm screen, order screen and info page.
        Item flashlight = null;
        StartOfRound round = StartOfRound.Instance;
        if (round != null && round.allItemsList != null && round.allItemsList.itemsList != null)
            foreach (Item i in round.allItemsList.itemsList)
                if (i != null && i.itemName == "Flashlight") { flashlight = i; break; }
        if (flashlight == null)
        {
            flashlight = ScriptableObject.CreateInstance<Item>();
            flashlight.name = "Flashlight";
            flashlight.itemName = "Flashlight";
            flashlight.creditsWorth = 15;
        }
        TerminalKeyword flashWord = MakeKeyword("flashlight", false);
        flashWord.defaultVerb = buy;
        TerminalNode flashOrder = MakeNode("buyFlashlight2",
            "Ordered [variableAmount] flashlights. Your new balance is [playerCredits].\n\n"
            + "Our contractors enjoy fast, free shipping while on the job! Any purchased items will arrive hourly at your approximate location.\n\n", true);
        flashOrder.buyItemIndex = 0;
        flashOrder.itemCost = flashlight.creditsWorth;
        TerminalNode flashConfirm = MakeNode("buyFlashlight",
            "You have requested to order flashlights. Amount: [variableAmount].\nTotal cost of items: [totalCost].\n\nPlease CONFIRM or DENY.\n\n", true);
        flashConfirm.buyItemIndex = 0;
        flashConfirm.itemCost = flashlight.creditsWorth;
        flashConfirm.isConfirmationNode = true;
        flashConfirm.overrideOptions = true;
        flashConfirm.terminalOptions = new[] { new CompatibleNoun(confirm, flashOrder), new CompatibleNoun(deny, denied) };
        TerminalNode flashInfo = MakeNode("flashlightInfo", "\nThe flashlight lights your way in the dark.\n\n", true);
        terminalNodes.terminalNodes.Add(flashConfirm);
        terminalNodes.terminalNodes.Add(flashOrder);
        terminalNodes.terminalNodes.Add(flashInfo);

        buy.compatibleNouns = new[] { new CompatibleNoun(flashWord, flashConfirm) };
        info.compatibleNouns = new[] { new CompatibleNoun(flashWord, flashInfo) };

        // Only these six keywords and one buyable item exist here, far fewer than in the game's
        // terminal.
        terminalNodes.allKeywords = new[] { buy, confirm, deny, info, store, flashWord };
        buyableItemsList = new[] { flashlight };
        itemSalesPercentages = new[] { 100 };
        orderedItemsFromTerminal = new List<int>();
        groupCredits = 60;
    }

    private static TerminalNode MakeNode(string name, string text, bool clear)
    {
        var node = ScriptableObject.CreateInstance<TerminalNode>();
        node.name = name;
        node.displayText = text;
        node.clearPreviousText = clear;
        return node;
    }

    private static TerminalKeyword MakeKeyword(string word, bool verb)
    {
        var k = ScriptableObject.CreateInstance<TerminalKeyword>();
        k.name = word;
        k.word = word;
        k.isVerb = verb;
        return k;
    }
}
