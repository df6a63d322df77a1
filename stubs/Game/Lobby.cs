// Stand-in for the game's own classes, which can't be had here: the lobby (the players of this
// machine, kept across scenes), the game settings, and a player's stand-in in a level.
using System.Linq;
using Controller;
using UnityEngine;

public class LobbyManager : MonoBehaviour
{
    public static LobbyManager instance;

    public LobbyPlayer[] lobbySlots = new LobbyPlayer[0];
    public GameControl CurrentGameController;
    // This machine plays alone: it is host and server, and no game is online.
    public bool IsInOnlineGame;

    void Awake() { instance = this; }

    void OnDestroy() { if (instance == this) instance = null; }

    public ZoomCamera GetCurrentZoomCamera()
    {
        return CurrentGameController != null ? CurrentGameController.MainCamera : null;
    }
}

public class LobbyPlayer : MonoBehaviour
{
    public Character.Animals PickedAnimal = Character.Animals.NONE;

    // 1 to 4, the slot's number.
    internal int PlayerNumber;

    // The player takes a free character, and lets go of the one picked before.
    public void RequestPickCharacter(Character character)
    {
        if (character == null || (character.Picked && character.Player != this)) return;
        foreach (var c in Character.AllCharacters.Where(c => c != null && c.Player == this && c != character).ToList())
        {
            c.Picked = false;
            c.Player = null;
        }
        character.Picked = true;
        character.Player = this;
        PickedAnimal = character.CharacterSprite;
        Debug.Log("[Game] Player " + PlayerNumber + " picks " + PickedAnimal);
    }
}

// A player in a level, with the character it plays.
public class GamePlayer : MonoBehaviour
{
    public Character CharacterInstance;
    internal LobbyPlayer LobbyPlayer;
}

public class GameSettings : MonoBehaviour
{
    public enum GameModes { Party, Challenge, Creative }

    static GameSettings instance;

    public GameModes GameMode = GameModes.Party;

    public static GameSettings GetInstance() { return instance; }

    void Awake() { instance = this; }

    void OnDestroy() { if (instance == this) instance = null; }
}
