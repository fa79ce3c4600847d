// Stand-in for the game's helper functions (SemiFunc): players, their names, the game's input and run kinds.
using System.Collections.Generic;
using UnityEngine;

public static class SemiFunc
{
    public static List<PlayerAvatar> PlayerGetAll() => PlayerAvatar.All.FindAll(a => a != null);

    public static PlayerAvatar PlayerGetFromSteamID(string steamID) =>
        PlayerAvatar.All.Find(a => a != null && a.SteamId == steamID);

    public static string PlayerGetName(PlayerAvatar player) =>
        player != null && player.photonView != null && player.photonView.Owner != null ? player.photonView.Owner.NickName : "Player";

    public static bool InputDown(InputKey key) => key == InputKey.Interact && Input.GetKeyDown(KeyCode.E);
    /// <summary>
    /// Always 0 in this stub, where the game returns the mouse movement of the frame.
    /// </summary>
    public static float InputMouseX() => 0f;
    public static float InputMouseY() => 0f;

    public static bool RunIsLevel() => GameDriver.Run == "Level";
    public static bool RunIsLobby() => GameDriver.Run == "Lobby";
    public static bool RunIsShop() => GameDriver.Run == "Shop";
    public static bool RunIsLobbyMenu() => GameDriver.Run == "LobbyMenu";
}
