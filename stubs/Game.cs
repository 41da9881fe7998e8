// Stand-in for the game's lobby types (MenuPageLobby, MenuPage, MenuPlayerListed, PlayerAvatar,
// MenuManager, SemiFunc), with the field names that the plugin reads by reflection. The example
// builds the lobby from them.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class MenuPage : MonoBehaviour
{
    public bool pageActive;
}

public class MenuPageLobby : MonoBehaviour
{
    public static MenuPageLobby instance;
    public MenuPage menuPage;
    public List<MenuPlayerListed> menuPlayerListedList = new List<MenuPlayerListed>();

    /// <summary>The Start button: starts the game, which here is printed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ButtonStart()
    {
        Console.WriteLine("The game starts.");
    }
}

public class MenuPlayerListed : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public TextMeshProUGUI pingText;
}

/// <summary>A player's avatar; its GameObject holds the PhotonView of its player.</summary>
public class PlayerAvatar : MonoBehaviour { }

public class MenuManager : MonoBehaviour
{
    public static MenuManager instance;

    /// <summary>Shows the game's popup, which here is printed.</summary>
    public void PagePopUp(string headerText, Color headerColor, string bodyText, string buttonText, bool richText)
    {
        Console.WriteLine("== " + headerText + " ==\n" + bodyText + "\n[" + buttonText + "]");
    }
}

public static class SemiFunc
{
    public static bool UIMouseHover(MenuPage page, RectTransform rectTransform)
    {
        Rect area = rectTransform.rect;
        Vector2 position = UIGetRectTransformPositionOnScreen(rectTransform, false);
        return new Rect(position.x + area.xMin, position.y + area.yMin, area.width, area.height).Contains(UIMousePosToUIPos());
    }

    public static Vector2 UIMousePosToUIPos() { return Input.mousePosition; }

    public static Vector2 UIGetRectTransformPositionOnScreen(RectTransform rectTransform, bool withOffset)
    {
        return rectTransform.ScreenPosition;
    }
}
