// Game stand-in: the ship's terminal (typed commands, store, buying, credits). A plain stand-in, not the game.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using TMPro;
using Unity.Netcode;
using UnityEngine;

/// <summary>A page the terminal shows.</summary>
public class TerminalNode : ScriptableObject
{
    public string displayText = "";
    public bool clearPreviousText;
    /// <summary>Index into buyableItemsList this node buys, or -1.</summary>
    public int buyItemIndex = -1;
}

[Serializable]
public class BuyableVehicle
{
    public string vehicleDisplayName;
    public GameObject vehiclePrefab;
    public int creditsWorth;
}

public class Terminal : NetworkBehaviour
{
    /// <summary>Raised in Awake once the store lists are filled (for the mod-loader libraries).</summary>
    internal static event Action<Terminal> StandInAwake;
    public TMP_InputField screenText;
    /// <summary>How many characters at the end of screenText the player has typed.</summary>
    public int textAdded;
    public TerminalNode currentNode;
    public int groupCredits = 60, numberOfItemsInDropship;
    public Item[] buyableItemsList;
    public int[] itemSalesPercentages;
    public BuyableVehicle[] buyableVehicles;
    readonly Dictionary<Item, TerminalNode> infoNodes = new();
    TerminalNode storeNode;

    void Awake()
    {
        var screen = new GameObject("ScreenText");
        screen.transform.SetParent(transform, false);
        screenText = screen.AddComponent<TMP_InputField>();
        StandInContent.Items();
        buyableItemsList = StandInContent.Shop.ToArray();
        itemSalesPercentages = new int[buyableItemsList.Length];
        Array.Fill(itemSalesPercentages, 100);
        buyableVehicles = StandInContent.Vehicles;
        storeNode = Node("\nWelcome to the store.\nUse words BUY and INFO on any item.\n____________________________\n[buyableItemsList]\n\n[buyableVehiclesList]\n\n");
        StandInAwake?.Invoke(this);
    }

    static TerminalNode Node(string text)
    {
        var node = ScriptableObject.CreateInstance<TerminalNode>();
        node.displayText = text;
        node.clearPreviousText = true;
        return node;
    }

    /// <summary>Adds a store item (price: its creditsWorth) with an optional INFO page.</summary>
    internal void AddBuyableItem(Item item, TerminalNode infoNode)
    {
        if (Array.IndexOf(buyableItemsList, item) < 0)
        {
            buyableItemsList = [.. buyableItemsList, item];
            itemSalesPercentages = [.. itemSalesPercentages, 100];
        }
        if (infoNode != null) infoNodes[item] = infoNode;
    }

    /// <summary>Types a line as the player and submits it; returns the screen text.</summary>
    public string Submit(string line)
    {
        screenText.text += line;
        textAdded = line.Length;
        OnSubmit();
        return screenText.text;
    }

    public void OnSubmit()
    {
        if (textAdded == 0) return;
        LoadNewNode(ParsePlayerSentence() ?? Node("\nNothing to do with that word.\n\n"));
        textAdded = 0;
    }

    int Price(int index) => (int)(buyableItemsList[index].creditsWorth * (itemSalesPercentages[index] / 100f));

    /// <summary>Reads the typed words and returns the page they lead to.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public TerminalNode ParsePlayerSentence()
    {
        string text = screenText.text;
        int n = Mathf.Clamp(textAdded, 0, text.Length);
        string typed = string.Join(" ", text.Substring(text.Length - n).ToLowerInvariant()
            .Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));
        if (typed == "store") return storeNode;
        if (typed == "help") return Node("\n>STORE\nThe company store.\n\n>BUY [item]\n>INFO [item]\n\n");
        bool buy = typed.StartsWith("buy "), info = typed.StartsWith("info ");
        string noun = buy ? typed.Substring(4) : info ? typed.Substring(5) : typed;
        for (int i = 0; noun.Length >= 3 && i < buyableItemsList.Length; i++)
        {
            Item item = buyableItemsList[i];
            if (item == null || !item.itemName.ToLowerInvariant().StartsWith(noun)) continue;
            if (info || !buy) return infoNodes.TryGetValue(item, out var page) ? page : Node("\n" + item.itemName + "\n\n");
            // A match on BUY orders exactly one item on the spot, with no quantity and no CONFIRM
            // or DENY step, unlike the game's terminal, which asks for confirmation before it
            // charges.
            var node = Node("");
            node.buyItemIndex = i;
            return node;
        }
        return null;
    }

    /// <summary>Shows a page (buying its item if it is a purchase).</summary>
    public void LoadNewNode(TerminalNode node)
    {
        currentNode = node;
        string text = node.displayText;
        if (node.buyItemIndex >= 0)
        {
            Item item = buyableItemsList[node.buyItemIndex];
            int cost = Price(node.buyItemIndex);
            if (groupCredits < cost) text = "\nNot enough credits for that.\nYour balance is [playerCredits].\n\n";
            else
            {
                groupCredits -= cost;
                Deliver(item);
                SyncGroupCreditsClientRpc(groupCredits, numberOfItemsInDropship);
                text = "\nOrdered 1 " + item.itemName + ". Your new balance is [playerCredits].\nIt is waiting in the ship.\n\n";
            }
        }
        text = TextPostProcess(text, node);
        screenText.text = node.clearPreviousText ? "\n\n\n" + text : screenText.text + text;
    }

    void Deliver(Item item)
    {
        StartOfRound round = StartOfRound.Instance;
        // The item spawns in the ship at once, at a random point up to 2 units either side of the
        // elevator, unlike the game, where bought items arrive later by dropship;
        // numberOfItemsInDropship is never raised here.
        round.SpawnInShip(item, round.elevatorTransform.TransformPoint(new Vector3(UnityEngine.Random.Range(-2f, 2f), 0.5f, UnityEngine.Random.Range(-2f, 2f))));
    }

    /// <summary>Fills a page's placeholders: the store's item and vehicle lists and the credits.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string TextPostProcess(string modifiedDisplayText, TerminalNode node)
    {
        var items = new StringBuilder();
        for (int i = 0; i < buyableItemsList.Length; i++)
        {
            items.Append("\n* " + buyableItemsList[i].itemName + "  //  Price: $" + Price(i));
            if (itemSalesPercentages[i] != 100) items.Append("   (" + (100 - itemSalesPercentages[i]) + "% OFF!)");
        }
        var vehicles = new StringBuilder();
        foreach (var v in buyableVehicles) vehicles.Append("\n* " + v.vehicleDisplayName + "  //  Price: $" + v.creditsWorth);
        return modifiedDisplayText
            .Replace("[buyableItemsList]", items.Length > 0 ? items.ToString() : "[No items in stock!]")
            .Replace("[buyableVehiclesList]", vehicles.Length > 0 ? vehicles.ToString() : "[No items in stock!]")
            .Replace("[playerCredits]", "$" + groupCredits);
    }

    /// <summary>Sets the crew's credits (host and clients at once here).</summary>
    public void SyncGroupCreditsClientRpc(int newGroupCredits, int numItemsInShip)
    {
        groupCredits = newGroupCredits;
        numberOfItemsInDropship = numItemsInShip;
    }
}
