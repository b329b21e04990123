/*
 * Tells the HUD whether a menu is open, so nothing is drawn over it.
 */
using UnityEngine;

namespace SpawnMenu;

public static class Esp
{
    /// <summary>
    /// True while a menu has the mouse: the game frees and shows the cursor whenever a menu is open
    /// and hides it again in play.
    /// </summary>
    public static bool MenuOpen() => Cursor.visible;
}
