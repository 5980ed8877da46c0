// Stand-in for the game's own classes: players and their models, the player registry, the game
// manager and its UI, the game state with its state machine, the preview camera and the outfit
// textures. Every method that the plug-in patches exists with the parameter names its patches use
// and is kept out of line so that it can be patched. The host sets what the network would.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Fusion;
using TMPro;
using UnityEngine;

/// <summary>Networked strings read as empty until set.</summary>
public struct NetworkPlayerData
{
    private readonly string _id;
    private readonly string _username;

    public NetworkPlayerData(string id, string username)
    {
        _id = id;
        _username = username;
    }

    public string ID => _id ?? string.Empty;
    public string Username => _username ?? string.Empty;
}

public sealed class LocalCameraHandler
{
    public PlayerController PovPlayer { get; set; }
}

public sealed class PlayerEffectManager
{
    public bool NightVision { get; set; }
}

public class PlayerController : NetworkBehaviour
{
    private SkinnedMeshRenderer villagerMeshRenderer;
    private GameObject wolfModel;

    public static PlayerController Local { get; set; }

    public PlayerRef Ref { get; set; }
    public int Index { get; set; }
    public bool IsWolf { get; set; }
    public NetworkPlayerData PlayerData { get; private set; }
    public LocalCameraHandler LocalCameraHandler { get; } = new LocalCameraHandler();
    public PlayerEffectManager PlayerEffectManager { get; } = new PlayerEffectManager();

    /// <summary>The prefab's two models: the villager with its own material, and the hidden wolf.</summary>
    private void Awake()
    {
        var villager = new GameObject("Villager", typeof(SkinnedMeshRenderer));
        villager.transform.SetParent(transform, false);
        villagerMeshRenderer = villager.GetComponent<SkinnedMeshRenderer>();
        villagerMeshRenderer.sharedMaterial = new Material(Shader.Find("Villager"));
        wolfModel = new GameObject("Wolf", typeof(SkinnedMeshRenderer));
        wolfModel.transform.SetParent(transform, false);
        wolfModel.SetActive(false);
    }

    public bool IsWolfMeshEnabled() => wolfModel.activeSelf;

    /// <summary>Stores the data and raises OnPlayerDataChanged, as the network would on every client.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Rpc_DefinePlayerData(NetworkPlayerData networkPlayerData)
    {
        PlayerData = networkPlayerData;
        OnPlayerDataChanged(new Changed<PlayerController>(this));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void OnPlayerDataChanged(Changed<PlayerController> changed)
    {
    }

    /// <summary>Shows the villager or the wolf model; the villager is dressed in the player's outfit.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateModel(bool isWolf)
    {
        wolfModel.SetActive(isWolf);
        villagerMeshRenderer.gameObject.SetActive(!isWolf);
        villagerMeshRenderer.material.mainTexture = ColorManager.GetTexture(Index);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Despawned()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
    }
}

public static class PlayerRegistry
{
    public static PlayerController GetPlayer(PlayerRef playerRef) =>
        UnityEngine.Object.FindObjectsOfType<PlayerController>().FirstOrDefault(p => p.Ref == playerRef);
}

/// <summary>The outfit textures, one a colour index, that the host gives.</summary>
public static class ColorManager
{
    public static Texture[] Textures { get; set; } = Array.Empty<Texture>();

    public static Texture GetTexture(int index) => Textures[index];
}

public class GameManager : MonoBehaviour
{
    public GameUI gameUI;

    public static GameManager Instance { get; private set; }
    public static GameState.EGameState LocalGameState { get; set; }

    private void Awake() => Instance = this;
}

public class GameUI : MonoBehaviour
{
    private TextMeshProUGUI pgmShortcutSkinText;

    public bool IsGameSettingMenuOpen { get; set; }
    public bool IsSettingMenuOpen { get; set; }
    /// <summary>The last value the game's cursor was set to.</summary>
    public bool CursorActive { get; private set; }

    /// <summary>The "Canvas" child and the pregame skin preview's text under it.</summary>
    private void Awake()
    {
        var canvas = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas));
        canvas.transform.SetParent(transform, false);
        var text = new GameObject("PgmShortcutSkinText", typeof(RectTransform), typeof(TextMeshProUGUI));
        text.transform.SetParent(canvas.transform, false);
        pgmShortcutSkinText = text.GetComponent<TextMeshProUGUI>();
        text.SetActive(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowPregameShortcutSkin(bool active)
    {
        pgmShortcutSkinText.gameObject.SetActive(active);
    }

    public void UpdateCursor(bool active)
    {
        CursorActive = active;
        Cursor.lockState = active ? CursorLockMode.None : CursorLockMode.Locked;
        Cursor.visible = active;
    }
}

public sealed class StateMachine<T> where T : struct, Enum
{
    private readonly Dictionary<T, State> _states = new Dictionary<T, State>();

    public sealed class State
    {
        /// <summary>Called with the state that was left.</summary>
        public Action<T> onEnter;
    }

    public T Current { get; private set; }

    public State this[T state] => _states.TryGetValue(state, out State s) ? s : _states[state] = new State();

    public void Enter(T state)
    {
        T previous = Current;
        Current = state;
        this[state].onEnter?.Invoke(previous);
    }
}

public class GameState : NetworkBehaviour
{
    public enum EGameState { MainMenu, Lobby, InGame, Debrief }

    private StateMachine<EGameState> StateMachine;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Spawned()
    {
        StateMachine = new StateMachine<EGameState>();
    }

    /// <summary>Moves every client to the state.</summary>
    public void ChangeState(EGameState state)
    {
        GameManager.LocalGameState = state;
        StateMachine.Enter(state);
    }
}

public class PreviewCamera : MonoBehaviour
{
    public bool IsPreviewCameraActive { get; private set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DisplayPreviewCamera(bool active)
    {
        IsPreviewCameraActive = active;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DisableCamera()
    {
        IsPreviewCameraActive = false;
    }
}
