// Stand-in for the game's UI sprite atlases: a texture cut into named 64x64 cells. The game makes
// "ItemIconAtlas" (one icon per item) and "UIAtlas" (its own UI sprites) when it starts.
// Not the real game; written from the mod's calls.
using System.Collections.Generic;
using UnityEngine;

/// <summary>A named cell of an atlas texture, in pixels, y measured from the top.</summary>
public class UIAtlasSprite
{
    public string name;
    public int x, y, width, height;
}

public class UIAtlas : UnityEngine.Object
{
    private const int Cell = 64, Columns = 16;
    // The game's own UI sprites in the "UIAtlas" atlas.
    private static readonly string[] GameUiSprites = { "ui_game_panel_header", "ui_game_symbol_hand", "ui_game_symbol_book" };
    private static UIAtlas itemAtlas, uiAtlas;

    private readonly Dictionary<string, UIAtlasSprite> sprites = new Dictionary<string, UIAtlasSprite>();
    public Texture2D texture;

    public UIAtlasSprite GetSprite(string _name)
    {
        UIAtlasSprite s;
        return _name != null && sprites.TryGetValue(_name, out s) ? s : null;
    }
    public List<string> GetSpriteNames() { return new List<string>(sprites.Keys); }

    /// <summary>Lays the sprites out in rows of 16 cells on a texture just large enough.</summary>
    private void Fill(List<string> _names)
    {
        sprites.Clear();
        foreach (string n in _names)
        {
            if (string.IsNullOrEmpty(n) || sprites.ContainsKey(n)) continue;
            int i = sprites.Count;
            sprites[n] = new UIAtlasSprite { name = n, x = i % Columns * Cell, y = i / Columns * Cell, width = Cell, height = Cell };
        }
        int rows = System.Math.Max(1, (sprites.Count + Columns - 1) / Columns);
        texture = new Texture2D(Columns * Cell, rows * Cell);
        texture.name = name + "_texture";
    }

    private static UIAtlas Make(string _name, List<string> _sprites)
    {
        UIAtlas atlas = new UIAtlas();
        atlas.name = _name;
        atlas.Fill(_sprites);
        StandIn.KeepAcrossReset(atlas);
        StandIn.KeepAcrossReset(atlas.texture);
        return atlas;
    }

    /// <summary>
    /// Builds the item icon atlas from the registered items and the UI atlas once per process, as the
    /// game loads them at its start; they live on across worlds.
    /// </summary>
    public static void MakeGameAtlases()
    {
        if (itemAtlas != null && uiAtlas != null) return;
        List<string> icons = new List<string>();
        foreach (ItemClass ic in ItemClass.GetAll()) icons.Add(ic.GetIconName());
        itemAtlas = Make("ItemIconAtlas", icons);
        uiAtlas = Make("UIAtlas", new List<string>(GameUiSprites));
    }
}
