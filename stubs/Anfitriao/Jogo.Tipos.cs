// Stand-in de Assembly-CSharp.dll (o jogo), Hazel.dll, InnerNet e PowerTools: os tipos e membros
// que o mod usa, como dados simples. Os métodos em que o mod põe ganchos Harmony são métodos de
// verdade, sem inline. Quem monta as cenas e joga a partida é Anfitriao.Jogo.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using AmongUs.GameOptions;
using Anfitriao;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using InnerNet;
using TMPro;
using UnityEngine;

public class DestroyableSingleton<T> : MonoBehaviour where T : MonoBehaviour
{
    static T _instancia;
    public static T Instance { get { if (_instancia == null) _instancia = UnityEngine.Object.FindObjectOfType<T>(); return _instancia; } }
    public static bool InstanceExists => Instance != null;
}

public enum DisconnectReasons { ExitGame }
public enum NetworkModes { LocalGame, OnlineGame, FreePlay }
public enum U_GameState { NotJoined, Joined, Started, Ended }
public enum StringNames { Victory, Defeat }
public enum TaskTypes { ClearAsteroids, SubmitScan, FixWiring, UploadData, EmptyGarbage }
public enum TaskBarMode { Normal, MeetingOnly, Invisible }

public class AmongUsClient : MonoBehaviour
{
    public static AmongUsClient Instance;
    public bool AmConnected;
    public bool AmHost;
    public Il2CppSystem.Object connection;
    public int TutorialMapId = -1;
    public NetworkModes NetworkMode = NetworkModes.OnlineGame;
    public PlayerControl PlayerPrefab;
    public U_GameState GameState;
    public int HostId = -1;
    void Awake() => Instance = this;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ExitGame(DisconnectReasons a) => Jogo.SairDoJogo(a);
    /// <summary>
    /// Spawn ignores b and c and only activates the object. InnerNet's Spawn also sets the owner
    /// and sends the object to the other clients.
    /// </summary>
    public void Spawn(PlayerControl a, int b, SpawnFlags c) { a.gameObject.SetActive(true); }
}

public class CosmeticsCache : Il2CppSystem.Object
{
    public int Limpezas;
    /// <summary>
    /// CoPopulateFromOutfit ignores the outfit and returns an enumerator that ends at once, so no
    /// cosmetic is ever loaded into the cache. The game's coroutine loads the outfit's cosmetics
    /// before it finishes.
    /// </summary>
    public Il2CppSystem.Collections.IEnumerator CoPopulateFromOutfit(NetworkedPlayerInfo.PlayerOutfit a) => new Il2CppSystem.Collections.IEnumerator(Vazio());
    static IEnumerator Vazio() { yield break; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ClearUnusedCosmetics() => Limpezas++;
}

public class HatData : Il2CppSystem.Object { public bool BlocksVisors; public bool InFront; public string ProductId = ""; }
public class HatParent : Il2CppSystem.Object { public bool IsLoaded = true; public HatData Hat; public SpriteRenderer BackLayer; public SpriteRenderer FrontLayer; }
public class VisorData : Il2CppSystem.Object { public bool BehindHats; }
public class VisorLayer : Il2CppSystem.Object
{
    public static float BackZLayer = 0.0005f, FrontZLayer = -0.0005f;
    public bool IsLoaded = true; public float DesiredLocalZPosition; public SpriteRenderer Image; public VisorData visorData;
}
public class U_SkinLayer : Il2CppSystem.Object { public bool IsLoaded = true; public Il2CppSystem.Object skin; public SpriteRenderer layer; }
public class PlayerBodySprite : Il2CppSystem.Object { public SpriteRenderer BodySprite; }

public class CosmeticsLayer : MonoBehaviour
{
    public const string EMPTY_HAT_ID = "hat_NoHat", EMPTY_PET_ID = "pet_EmptyPet", EMPTY_SKIN_ID = "skin_None", EMPTY_VISOR_ID = "visor_EmptyVisor";
    public bool FlipX;
    public float zIndexSpacing = 0.0001f;
    public HatParent hat;
    public int ColorId;
    public PetBehaviour currentPet;
    public PlayerBodySprite currentBodySprite;
    public TextMeshPro nameText;
    public U_SkinLayer skin;
    public GameObject nameTextContainer;
    public VisorLayer visor;
    public bool NomeVisivel = true, PetVisivel = true, ChapeuVisivel = true, CorpoVisivel = true, NomeMascarado;
    public string HatId = EMPTY_HAT_ID, SkinId = EMPTY_SKIN_ID, VisorId = EMPTY_VISOR_ID, PetId = EMPTY_PET_ID;
    public bool HasPetEquipped() => PetId != EMPTY_PET_ID && currentPet != null;
    public void GetAllLoadedAssets() { }
    public void SetBodyCosmeticsVisible(bool a) => CorpoVisivel = a;
    public void SetHatVisorVisible(bool a) => ChapeuVisivel = a;
    public void SetNameMask(bool a) => NomeMascarado = a;
    public void ToggleNameVisible(bool a) { NomeVisivel = a; if (nameTextContainer != null) nameTextContainer.SetActive(a); }
    public void TogglePet(bool a) { PetVisivel = a; if (currentPet != null) currentPet.gameObject.SetActive(a); }
}

// O pet: um objeto à parte (Jogo.NovoPet) que anda ao lado do dono e some com ele.
public class PetBehaviour : MonoBehaviour
{
    public Il2CppReferenceArray<SpriteRenderer> shadows = new Il2CppReferenceArray<SpriteRenderer>(0);
    internal PlayerControl Dono;
    void LateUpdate()
    {
        if (Dono == null) { Destroy(gameObject); return; }
        transform.position = Dono.transform.position + Jogo.AoLadoDoDono;
    }
}
public class DeadBody : MonoBehaviour { public byte ParentId; }
public class Vent : MonoBehaviour { public int Id; }
public class ViperDeadBody : DeadBody { public AudioClip acidSplashSFX; }
public class DummyBehaviour : MonoBehaviour { }
public class IntroCutscene : MonoBehaviour { }
public class SystemConsole : MonoBehaviour { public bool FreeplayOnly; }
public class OpenableDoor : MonoBehaviour
{
    internal bool Aberta = true;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetDoorway(bool open) => Aberta = open;
}
public class PlainDoor : OpenableDoor { public AudioClip CloseSound; public AudioClip OpenSound; }
public class MushroomWallDoor : OpenableDoor { public AudioClip closeSound; public AudioClip openSound; }

public class DialogueBox : MonoBehaviour
{
    public TextMeshPro target;
    public void Hide() => gameObject.SetActive(false);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(string dialogue) { if (target != null) target.text = dialogue; gameObject.SetActive(true); }
}

public class EOSManager : DestroyableSingleton<EOSManager> { public string UserIDToken; }
public class ExileController : MonoBehaviour
{
    public static ExileController Instance;
    public byte Exiled = 255;
    void Awake() => Instance = this;
    void OnDestroy() { if (Instance == this) Instance = null; }
}

public class NetworkedPlayerInfo : Il2CppSystem.Object
{
    public class PlayerOutfit : Il2CppSystem.Object
    {
        public int ColorId;
        public string HatId = CosmeticsLayer.EMPTY_HAT_ID, NamePlateId = "", PetId = CosmeticsLayer.EMPTY_PET_ID, PlayerName = "",
            SkinId = CosmeticsLayer.EMPTY_SKIN_ID, VisorId = CosmeticsLayer.EMPTY_VISOR_ID;
    }
    public byte PlayerId;
    public RoleTypes RoleType;
    public PlayerOutfit DefaultOutfit = new PlayerOutfit();
    public RoleBehaviour Role;
    public string PlayerName = "";
    public uint PlayerLevel;
    public bool IsDead, Disconnected;
    public readonly Il2CppSystem.Collections.Generic.List<U_TaskInfo> Tasks = new Il2CppSystem.Collections.Generic.List<U_TaskInfo>();
    public int Sujo;
    // O nome que a tela mostra: o da roupa vestida.
    public string NomeNaTela => !string.IsNullOrEmpty(DefaultOutfit?.PlayerName) ? DefaultOutfit.PlayerName : PlayerName;
    /// <summary>
    /// MarkDirty only counts calls in Sujo, and nothing is sent anywhere. In the game it flags the
    /// player data to be synced to the other clients over the network.
    /// </summary>
    public void MarkDirty() => Sujo++;
}

public class GameData : MonoBehaviour
{
    public static GameData Instance;
    public readonly List<NetworkedPlayerInfo> AllPlayers = new List<NetworkedPlayerInfo>();
    void Awake() => Instance = this;
    public int GetAvailableId() { for (int i = 0; i < 255; i++) if (AllPlayers.All(p => p.PlayerId != i)) return i; return -1; }
    public void AddDummy(PlayerControl a)
    {
        var info = new NetworkedPlayerInfo { PlayerId = a.PlayerId, PlayerName = "Dummy " + a.PlayerId };
        AllPlayers.Add(info);
        a.Data = info;
    }
    public void RemovePlayer(byte a) => AllPlayers.RemoveAll(p => p.PlayerId == a);
}

public class U_TaskInfo : Il2CppSystem.Object { public uint Id; public TaskTypes TaskType; public bool Complete; }

public class LogicOptions : Il2CppSystem.Object { public IGameOptions currentGameOptions; }

public class GameManager : MonoBehaviour
{
    public static GameManager Instance;
    public bool ShouldCheckForGameEnd = true;
    public string EndReason;
    public byte[] Winners;
    public LogicOptions LogicOptions = new LogicOptions();
    public DeadBody DeadBodyPrefab;
    public int Revividos;
    void Awake() => Instance = this;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CheckTaskCompletion() => Jogo.TarefasCompletas();
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EndGame(string reason, byte[] winners)
    {
        EndReason = reason; Winners = winners;
        if (AmongUsClient.Instance != null) AmongUsClient.Instance.GameState = U_GameState.Ended;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReviveEveryoneFreeplay() { Revividos++; foreach (var p in PlayerControl.AllPlayerControls) if (p.Data != null) p.Data.IsDead = false; }
}

public class U_OptionsFactory : Il2CppSystem.Object
{
    public IGameOptions FromBytes(Il2CppStructArray<byte> a) => IGameOptions.Ler((byte[])a);
    public Il2CppStructArray<byte> ToBytes(IGameOptions a, bool b) => a.Gravar();
}

public class GameOptionsManager : Il2CppSystem.Object
{
    public static GameOptionsManager Instance = new GameOptionsManager();
    public IGameOptions CurrentGameOptions = IGameOptions.Padrao();
    public Il2CppSystem.Object normalGameHostOptions = IGameOptions.Padrao();
    public U_OptionsFactory gameOptionsFactory = new U_OptionsFactory();
    public Il2CppSystem.Object MigrateHideNSeekGameOptions(IGameOptions a) => a;
    public Il2CppSystem.Object MigrateNormalGameOptions(IGameOptions a) => a;
}

public class AspectPosition : Behaviour
{
    public Camera parentCam;
    public int Ajustes;
    /// <summary>
    /// AdjustPosition only counts calls in Ajustes and never moves the object. The game's
    /// AspectPosition repositions the object against the edges of parentCam's view.
    /// </summary>
    public void AdjustPosition() => Ajustes++;
}

public class ActionButton : MonoBehaviour { public TextMeshPro buttonLabelText; public SpriteRenderer graphic; }

public class PassiveButton : Behaviour
{
    public Il2CppReferenceArray<Collider2D> Colliders = new Il2CppReferenceArray<Collider2D>(0);
    public AudioClip ClickSound;
    public AudioClip HoverSound;
    public UnityEngine.UI.Button.ButtonClickedEvent OnClick = new UnityEngine.UI.Button.ButtonClickedEvent();
}

public class TaskPanelBehaviour : MonoBehaviour { public TextMeshPro taskText; public SpriteRenderer background; public SpriteRenderer tab; }
public class TextBoxTMP : Il2CppSystem.Object { public bool hasFocus; }
public class U_FreeChatField : Il2CppSystem.Object { public TextBoxTMP textArea = new TextBoxTMP(); }
public class U_GameMenu : Il2CppSystem.Object { public bool IsOpen; public void Close() => IsOpen = false; }
public class U_HudChat : Il2CppSystem.Object
{
    public bool IsOpenOrOpening; public U_FreeChatField freeChatField = new U_FreeChatField(); public Component chatButton;
    internal readonly List<string> Linhas = new List<string>();
    public void Toggle() => IsOpenOrOpening = !IsOpenOrOpening;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddChat(PlayerControl sourcePlayer, string chatText) => Linhas.Add((sourcePlayer?.Data?.NomeNaTela ?? "?") + ": " + chatText);
}
public class U_Notifier : Il2CppSystem.Object
{
    public readonly List<string> Mensagens = new List<string>();
    public void AddDisconnectMessage(string a) { Mensagens.Add(a); Console.WriteLine("[jogo] aviso: " + a); }
}
public class U_LightSource : MonoBehaviour { public float viewDistance = 3f; }
public class U_Mixer : Il2CppSystem.Object { }
// A câmera do jogo que segue o jogador local.
public class U_FollowerCamera : MonoBehaviour
{
    public MonoBehaviour Target;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LateUpdate()
    {
        if (Target == null) return;
        var p = Target.transform.position;
        transform.position = new Vector3(p.x, p.y, transform.position.z);
    }
}
public class U_NetTransform : Behaviour { public int Paradas; public void Halt() => Paradas++; }
/// <summary>
/// The region name is fixed here. In the game CurrentRegion follows the server region the player
/// picked.
/// </summary>
public class U_Region : Il2CppSystem.Object { public string Name = "North America"; }

public class HudManager : DestroyableSingleton<HudManager>
{
    public ActionButton AbilityButton, AdminButton, ImpostorVentButton, KillButton, PetButton, ReportButton, SabotageButton, SecondaryAbilityButton, UseButton;
    public bool IsIntroDisplayed;
    public DialogueBox Dialogue;
    public PassiveButton MapButton, MatchInfoButton;
    public TaskPanelBehaviour TaskPanel;
    public U_GameMenu GameMenu = new U_GameMenu();
    public U_HudChat Chat { get; set; } = new U_HudChat();
    public U_Notifier Notifier = new U_Notifier();
    public AudioClip TaskCompleteSound;
    public Camera UICamera;
    public U_FollowerCamera PlayerCam { get; set; }
    public GameObject SettingsButton;
    public bool HudAtivo = true;
    public readonly List<string> Avisos = new List<string>();
    public void SetHudActive(bool a) => HudAtivo = a;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowPopUp(string text) { Avisos.Add(text); Console.WriteLine("[jogo] aviso na tela: " + text); }
}

public class MainMenuManager : MonoBehaviour
{
    public int Acordou;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() => Acordou++;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() { }
    // O Freeplay do menu: abre no mapa de AmongUsClient.TutorialMapId.
    public void PlayMap() => Jogo.PedirFreeplay();
}

public class MapBehaviour : MonoBehaviour { public static MapBehaviour Instance; public bool IsOpen; void Awake() => Instance = this; }
public class MeetingHud : MonoBehaviour
{
    public static MeetingHud Instance;
    public byte Caller = 255, ReportedBody = 255;
    public bool Emergency;
    internal readonly Dictionary<byte, byte> Votos = new Dictionary<byte, byte>();
    public byte Exiled = 255;
    public bool Tie, Concluded;
    public float TimeLeft = 60f;
    void Awake() => Instance = this;
    // O relógio da votação: no fim, sem resultado, ninguém sai.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (Concluded) return;
        TimeLeft -= Time.deltaTime;
        if (TimeLeft <= 0f) Conclude(255, false);
    }
    void OnDestroy() { if (Instance == this) Instance = null; }
    public const byte SKIP = 253;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CastVote(byte srcPlayerId, byte suspectPlayerId) => Votos[srcPlayerId] = suspectPlayerId;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Conclude(byte exiledPlayerId, bool tie) { Exiled = exiledPlayerId; Tie = tie; Concluded = true; }
    public void Close() => UnityEngine.Object.Destroy(gameObject);

    // A tela da reunião: os jogadores com o voto de cada um, o resultado e o chat.
    TextMeshPro _painel;
    void LateUpdate()
    {
        if (_painel == null)
        {
            var go = new GameObject("MeetingPanel") { layer = 5 };
            go.transform.SetParent(transform, false);
            _painel = go.AddComponent<TextMeshPro>();
            _painel.font = (TMP_FontAsset)Resources.Carregaveis["Fonts & Materials/" + Jogo.FONTE];
            _painel.fontSize = 2f;
            _painel.rectTransform.sizeDelta = new Vector2(8f, 5f);
        }
        string Nome(byte id) => id == SKIP ? "pulou" : PlayerControl.AllPlayerControls.Itens.FirstOrDefault(p => p.PlayerId == id)?.Data?.NomeNaTela ?? "?";
        var linhas = new List<string> { "REUNIÃO — chamada por " + Nome(Caller) };
        foreach (var v in Votos) linhas.Add(Nome(v.Key) + " votou em " + Nome(v.Value));
        if (Concluded) linhas.Add(Tie ? "EMPATE" : Exiled == 255 ? "NINGUÉM SAIU" : Nome(Exiled) + " foi ejetado");
        if (DestroyableSingleton<HudManager>.InstanceExists) linhas.AddRange(DestroyableSingleton<HudManager>.Instance.Chat.Linhas);
        _painel.text = string.Join("\n", linhas);
    }
}

public class Minigame : MonoBehaviour
{
    public static Minigame Instance;
    void Awake() => Instance = this;
    public void Close() => UnityEngine.Object.Destroy(gameObject);
}
public class MedScanMinigame : Minigame { public float ScanDuration = 10f; }

public class MeetingCalledAnimation : Il2CppSystem.Object { public float StingerVolume = 1f; public AudioClip Stinger; }

public class ModManager : DestroyableSingleton<ModManager>
{
    public SpriteRenderer ModStamp;
    public void ShowModStamp() { if (ModStamp != null) ModStamp.enabled = true; }
}

public class NormalPlayerTask : Il2CppSystem.Object { public int MaxStep = 1; public Minigame MinigamePrefab; public TaskTypes TaskType; }

public static class Palette
{
    public static Color CrewmateBlue = new Color32(140, 255, 255, 255);
    public static Color ImpostorRed = new Color32(255, 25, 25, 255);
}

public class PlayerAnimations : Il2CppSystem.Object
{
    public string Tocando = "idle";
    public bool IsPlayingAnyLadderAnimation() => Tocando == "escada";
    public bool IsPlayingClimbAnimation() => Tocando == "subir";
    public bool IsPlayingEnterVentAnimation() => Tocando == "duto";
    public bool IsPlayingRunAnimation() => Tocando == "correr";
    public bool IsPlayingSpawnAnimation() => Tocando == "nascer";
}

public class PlayerPhysics : MonoBehaviour
{
    public PlayerAnimations Animations = new PlayerAnimations();
    public Rigidbody2D body;
    public void ExitAllVents() { var pc = GetComponent<PlayerControl>(); if (pc != null) pc.inVent = false; }
    public void ResetAnimState() => Animations.Tocando = "idle";
    public void ResetMoveState(bool a) { if (body != null) body.velocity = Vector2.zero; }
}

public class PlayerControl : MonoBehaviour
{
    public static readonly Il2CppSystem.Collections.Generic.List<PlayerControl> AllPlayerControls = new Il2CppSystem.Collections.Generic.List<PlayerControl>();
    public static PlayerControl LocalPlayer;
    public bool inVent, moveable = true, shapeshifting;
    bool _visible = true;
    // Invisível, o boneco não desenha (a roupa e o nome somem).
    public bool Visible { get => _visible; set { _visible = value; if (cosmetics != null && cosmetics.gameObject.activeSelf != value) cosmetics.gameObject.SetActive(value); } }
    public byte PlayerId;
    public byte scannerCount;
    public CosmeticsLayer cosmetics;
    public NetworkedPlayerInfo Data;
    public PlayerPhysics MyPhysics;
    public U_LightSource lightSource;
    public U_NetTransform NetTransform;
    public AudioClip KillSfx;
    public Collider2D Collider;
    public bool Escaneando;
    public float killTimer;
    public int shapeshiftTargetId = -1;
    public int ventId = -1;
    public bool protectedByGuardian;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool KillTarget(PlayerControl target)
    {
        if (target == null || target.Data == null || target.Data.IsDead) return false;
        if (target.protectedByGuardian) { BlockedKill(target); return false; }
        target.Data.IsDead = true;
        var corpo = new GameObject("DeadBody").AddComponent<DeadBody>();
        corpo.ParentId = target.PlayerId;
        corpo.transform.position = target.transform.position;
        killTimer = GameOptionsManager.Instance.CurrentGameOptions.GetFloat(FloatOptionNames.KillCooldown);
        return true;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BlockedKill(PlayerControl target) => target.protectedByGuardian = false;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shapeshift(PlayerControl target)
    {
        bool volta = target == null || target == this;
        shapeshifting = !volta;
        shapeshiftTargetId = volta ? -1 : target.PlayerId;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EnterVent(int id) { inVent = true; ventId = id; Visible = false; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ExitVent(int id) { inVent = false; ventId = -1; Visible = true; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CompleteTask(uint id) { if (Data != null) foreach (var t in Data.Tasks) if (t.Id == id) t.Complete = true; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HauntPlayer(PlayerControl target) { }
    void Awake() { if (!AllPlayerControls.Contains(this)) AllPlayerControls.Add(this); }
    void OnDestroy() { AllPlayerControls.Remove(this); if (LocalPlayer == this) LocalPlayer = null; }
    public Vector2 GetTruePosition() => (Vector2)transform.position;
    // Como o material do jogador no jogo, a cor pinta o corpo.
    static readonly Color[] CoresDoCorpo = { new Color32(198, 17, 17, 255), new Color32(19, 46, 210, 255), new Color32(17, 128, 45, 255),
        new Color32(238, 84, 187, 255), new Color32(240, 125, 13, 255), new Color32(246, 246, 87, 255), new Color32(63, 71, 78, 255), new Color32(215, 225, 241, 255),
        new Color32(107, 47, 188, 255), new Color32(113, 73, 30, 255), new Color32(56, 255, 221, 255), new Color32(80, 240, 57, 255),
        new Color32(95, 29, 46, 255), new Color32(236, 192, 211, 255), new Color32(240, 231, 168, 255), new Color32(117, 133, 147, 255),
        new Color32(145, 136, 119, 255), new Color32(215, 100, 100, 255) };
    public void RawSetColor(int a)
    {
        if (cosmetics == null) return;
        cosmetics.ColorId = a;
        if (cosmetics.currentBodySprite?.BodySprite != null) cosmetics.currentBodySprite.BodySprite.Tinta = CoresDoCorpo[((a % CoresDoCorpo.Length) + CoresDoCorpo.Length) % CoresDoCorpo.Length];
    }
    public void RawSetHat(string a, int b) { if (cosmetics != null) cosmetics.HatId = a; }
    public void RawSetName(string a) { if (cosmetics?.nameText != null) cosmetics.nameText.text = a; }
    // Como no jogo, um pet que não é o vazio nasce ao lado do jogador; o vazio tira o que havia.
    public void RawSetPet(string a, int b)
    {
        if (cosmetics == null) return;
        cosmetics.PetId = a;
        if (cosmetics.currentPet != null) Destroy(cosmetics.currentPet.gameObject);
        cosmetics.currentPet = string.IsNullOrEmpty(a) || a == CosmeticsLayer.EMPTY_PET_ID ? null : Jogo.NovoPet(this);
    }
    public void RawSetSkin(string a, int b) { if (cosmetics != null) cosmetics.SkinId = a; }
    public void RawSetVisor(string a, int b) { if (cosmetics != null) cosmetics.VisorId = a; }
    public void SetColor(int a) { RawSetColor(a); if (Data != null) Data.DefaultOutfit.ColorId = a; }
    public void SetName(string a) { RawSetName(a); if (Data != null) { Data.PlayerName = a; Data.DefaultOutfit.PlayerName = a; } }
    public void SetScanner(bool a, byte b) { Escaneando = a; scannerCount = b; }
}

public class ProgressTracker : Behaviour { public float curValue; public MeshRenderer TileParent; }

public class RoleBehaviour : MonoBehaviour
{
    public RoleTypes Role;
    public AudioClip UseSound;
    public Sprite RoleIconColor, RoleIconSolid, RoleIconWhite;
    public bool IsImpostor;
    public float AbilityCooldown;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseAbility(PlayerControl user, PlayerControl target, string action) { }
}
public class PhantomRole : RoleBehaviour { public AudioClip appearSound; }

public class RoleEffectAnimation : MonoBehaviour { public AudioClip UseSound; public AudioSource AudioSource; }

public class RoleManager : DestroyableSingleton<RoleManager>
{
    public Il2CppReferenceArray<RoleBehaviour> AllRoles = new Il2CppReferenceArray<RoleBehaviour>(0);
    public void SetRole(PlayerControl a, RoleTypes b)
    {
        if (a == null || a.Data == null) return;
        a.Data.RoleType = b;
        var modelo = AllRoles.FirstOrDefault(r => r != null && r.Role == b);
        a.Data.Role = modelo;
    }
}

public class ServerManager : DestroyableSingleton<ServerManager> { public U_Region CurrentRegion = new U_Region(); }

public class ShipStatus : MonoBehaviour
{
    public enum MapType { Ship, Hq, Pb, Fungle }
    public static ShipStatus Instance;
    public CosmeticsCache CosmeticsCache = new CosmeticsCache();
    public float MaxLightRadius = 5f;
    public Il2CppReferenceArray<NormalPlayerTask> CommonTasks = new Il2CppReferenceArray<NormalPlayerTask>(0),
        LongTasks = new Il2CppReferenceArray<NormalPlayerTask>(0), ShortTasks = new Il2CppReferenceArray<NormalPlayerTask>(0);
    public Il2CppReferenceArray<OpenableDoor> AllDoors = new Il2CppReferenceArray<OpenableDoor>(0);
    public Il2CppReferenceArray<PowerTools.SpriteAnim> ShieldsImages = new Il2CppReferenceArray<PowerTools.SpriteAnim>(0);
    public Il2CppReferenceArray<AnimationClip> WeaponFires = new Il2CppReferenceArray<AnimationClip>(0);
    public Il2CppReferenceArray<AudioClip> VentMoveSounds = new Il2CppReferenceArray<AudioClip>(0);
    public Il2CppSystem.Object Hatch, HatchParticles, WeaponsImage;
    public MeetingCalledAnimation EmergencyOverlay = new MeetingCalledAnimation(), ReportOverlay = new MeetingCalledAnimation();
    public MapType Type;
    public AudioClip SabotageSound, VentEnterSound, VentExitSound;
    public Sprite ShieldBorderOn;
    public SpriteRenderer ShieldBorder;
    public int Comecou, Tiros, Escotilhas, Escudos;
    public Il2CppReferenceArray<Vent> AllVents = new Il2CppReferenceArray<Vent>(0);
    internal readonly List<string> Sabotados = new List<string>();
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Sabotage(PlayerControl source, string system) { if (!Sabotados.Contains(system)) Sabotados.Add(system); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Repair(string system) => Sabotados.Remove(system);
    void Awake() => Instance = this;
    void OnDestroy() { if (Instance == this) Instance = null; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Begin() => Comecou++;
    public void FireWeapon() => Tiros++;
    public void OpenHatch() => Escotilhas++;
    public void StartShields() => Escudos++;
}
public class AirshipStatus : ShipStatus { }

public class SoundManager : Il2CppSystem.Object
{
    public static SoundManager Instance = new SoundManager();
    public U_Mixer sfxMixer = new U_Mixer();
    readonly HashSet<AudioClip> _tocando = new HashSet<AudioClip>();
    public readonly List<string> Tocados = new List<string>();
    public bool SoundIsPlaying(AudioClip a) => a != null && _tocando.Contains(a);
    /// <summary>
    /// PlaySound ignores the loop flag, the volume and the mixer, and it plays nothing. It only
    /// marks the clip, so SoundIsPlaying stays true for that clip until StopSound, even for a clip
    /// that would already have ended. In the game, a clip that has finished playing stops counting
    /// as playing.
    /// </summary>
    public void PlaySound(AudioClip a, bool b, float c, U_Mixer d) { if (a == null) return; _tocando.Add(a); lock (Tocados) Tocados.Add(a.name); }
    public void StopSound(AudioClip a) { if (a != null) _tocando.Remove(a); }
}

public class TranslationController : DestroyableSingleton<TranslationController>
{
    /// <summary>
    /// GetString ignores the format arguments and the language. It answers "Victory" for
    /// StringNames.Victory and "Defeat" for every other name. The game's controller looks the text
    /// up in the current language.
    /// </summary>
    public string GetString(StringNames a, Il2CppReferenceArray<Il2CppSystem.Object> b) => a == StringNames.Victory ? "Victory" : "Defeat";
}

namespace AmongUs.GameOptions
{
    public enum BoolOptionNames { VisualTasks, AnonymousVotes, ConfirmImpostor }
    public enum FloatOptionNames { Invalid, KillCooldown, CrewLightMod, ImpostorLightMod, PlayerSpeedMod, DiscussionTime, VotingTime }
    public enum GameModes { None, Normal, HideNSeek, NormalFools, SeekFools }
    public enum Int32OptionNames { NumImpostors, TaskBarMode, NumEmergencyMeetings, KillDistance }
    public enum RoleTypes : ushort { Crewmate, Impostor, Scientist, Engineer, GuardianAngel, Shapeshifter, CrewmateGhost, ImpostorGhost, Noisemaker, Phantom, Tracker }

    // As opções da partida como dados: floats, inteiros e booleanos por nome, em bytes de formato próprio.
    public class IGameOptions : Il2CppSystem.Object
    {
        public GameModes GameMode = GameModes.Normal;
        public byte Version = 9;
        public byte MapId;
        readonly Dictionary<int, float> _floats = new Dictionary<int, float>();
        readonly Dictionary<int, int> _ints = new Dictionary<int, int>();
        readonly Dictionary<int, bool> _bools = new Dictionary<int, bool>();
        public static IGameOptions Padrao()
        {
            var o = new IGameOptions();
            o._floats[(int)FloatOptionNames.KillCooldown] = 25f; o._floats[(int)FloatOptionNames.CrewLightMod] = 1f;
            o._floats[(int)FloatOptionNames.ImpostorLightMod] = 1.5f; o._floats[(int)FloatOptionNames.PlayerSpeedMod] = 1f;
            o._ints[(int)Int32OptionNames.NumImpostors] = 1; o._ints[(int)Int32OptionNames.TaskBarMode] = (int)TaskBarMode.Normal;
            o._bools[(int)BoolOptionNames.VisualTasks] = true;
            return o;
        }
        public bool GetBool(BoolOptionNames a) => _bools.TryGetValue((int)a, out var v) && v;
        public float GetFloat(FloatOptionNames a) => _floats.TryGetValue((int)a, out var v) ? v : throw new KeyNotFoundException(a.ToString());
        public void SetFloat(FloatOptionNames a, float b) => _floats[(int)a] = b;
        public int GetInt(Int32OptionNames a) => _ints.TryGetValue((int)a, out var v) ? v : throw new KeyNotFoundException(a.ToString());
        public bool TryGetInt(Int32OptionNames a, ref int b) { if (!_ints.TryGetValue((int)a, out var v)) return false; b = v; return true; }

        public byte[] Gravar()
        {
            using var ms = new System.IO.MemoryStream();
            using var w = new System.IO.BinaryWriter(ms);
            w.Write(Version); w.Write((byte)GameMode); w.Write(MapId);
            w.Write(_floats.Count); foreach (var p in _floats) { w.Write(p.Key); w.Write(p.Value); }
            w.Write(_ints.Count); foreach (var p in _ints) { w.Write(p.Key); w.Write(p.Value); }
            w.Write(_bools.Count); foreach (var p in _bools) { w.Write(p.Key); w.Write(p.Value); }
            return ms.ToArray();
        }
        public static IGameOptions Ler(byte[] b)
        {
            using var r = new System.IO.BinaryReader(new System.IO.MemoryStream(b));
            var o = new IGameOptions { Version = r.ReadByte(), GameMode = (GameModes)r.ReadByte(), MapId = r.ReadByte() };
            for (int n = r.ReadInt32(); n > 0; n--) o._floats[r.ReadInt32()] = r.ReadSingle();
            for (int n = r.ReadInt32(); n > 0; n--) o._ints[r.ReadInt32()] = r.ReadInt32();
            for (int n = r.ReadInt32(); n > 0; n--) o._bools[r.ReadInt32()] = r.ReadBoolean();
            return o;
        }
    }
}

namespace AmongUs.Data
{
    public class U_Customization : Il2CppSystem.Object { public byte Color; public string Name = ""; }
    public class U_PlayerData : Il2CppSystem.Object { public U_Customization Customization = new U_Customization(); }
    public static class DataManager { public static U_PlayerData Player = new U_PlayerData(); }
}

namespace InnerNet { public enum SpawnFlags { None = 0 } }
namespace Hazel { internal static class Vazio { } }
namespace PowerTools { public class SpriteAnim : MonoBehaviour { public bool Tocando; public void Stop() => Tocando = false; } }
