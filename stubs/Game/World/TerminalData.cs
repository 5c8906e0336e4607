// Stand-in for the game's terminal data: nodes (screens), keywords (typed words) and their links.
using System.Collections.Generic;
using UnityEngine;

// One screen of the terminal. A node with buyItemIndex or shipUnlockableID set is part of a purchase:
// the confirmation node (isConfirmationNode) shows the cost, the node its "confirm" option leads to
// (isConfirmationNode false) takes the credits.
public class TerminalNode : ScriptableObject
{
    public string displayText = "";
    public bool clearPreviousText;
    public int maxCharactersToType = 25;
    public int buyItemIndex = -1;
    public bool isConfirmationNode;
    public int itemCost;
    public CompatibleNoun[] terminalOptions = new CompatibleNoun[0];
    // Only the words of terminalOptions are understood while this node is shown.
    public bool overrideOptions;
    public int shipUnlockableID = -1;
    public bool buyUnlockable;
    public int playSyncedClip = -1;
}

// A word the terminal knows. A verb leads through compatibleNouns; a noun leads to its
// specialKeywordResult or through its defaultVerb.
public class TerminalKeyword : ScriptableObject
{
    public string word = "";
    public bool isVerb;
    public CompatibleNoun[] compatibleNouns = new CompatibleNoun[0];
    public TerminalNode specialKeywordResult;
    public TerminalKeyword defaultVerb;
}

// Links a noun keyword to the node it leads to (under a verb, or as a node option).
[System.Serializable]
public class CompatibleNoun
{
    public TerminalKeyword noun;
    public TerminalNode result;

    public CompatibleNoun() { }

    public CompatibleNoun(TerminalKeyword noun, TerminalNode result)
    {
        this.noun = noun;
        this.result = result;
    }
}

// Everything the terminal knows: its keywords and its fixed screens.
public class TerminalNodesList : ScriptableObject
{
    public TerminalKeyword[] allKeywords = new TerminalKeyword[0];
    public List<TerminalNode> specialNodes = new List<TerminalNode>();
    public List<TerminalNode> terminalNodes = new List<TerminalNode>();
}
