// O jogo simulado: monta as cenas (menu, Freeplay) com os tipos do stand-in e faz a parte do jogo
// que o mod não faz: clicar nos botões do menu, trocar de cena, abrir o Freeplay pedido.
// Não vem de nenhum assembly do jogo: é a parte do jogo que o exemplo e os testes dirigem.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AmongUs.GameOptions;
using BepInEx;
using TMPro;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Anfitriao
{
    public static partial class Jogo
    {
        public const string FONTE = "Barlow-SemiBold SDF", FONTE_TITULO = "Barlow-Bold SDF", FONTE_HUD = "LiberationSans SDF";
        static GameObject _raiz;
        static int _freeplayPedido = -1;
        static Action _proximaCena;
        public static Action<DisconnectReasons> AoSair;
        public static readonly List<string> Registro = new List<string>();

        internal static void Anotar(string s) { Registro.Add(s); Console.WriteLine("[jogo] " + s); }

        // O jogo liga: objetos que duram a sessão toda, a conta entrada (cada nome com o seu token), as
        // fontes; depois o menu.
        public static void Iniciar(string pastaDoJogo, string nomeDaConta = "Você", string tokenDaConta = null, bool android = false)
        {
            Paths.Definir(pastaDoJogo);
            // Unity's Application.platform and Application.persistentDataPath have only getters,
            // but the Application used here lets both be set, so the caller picks the platform and
            // the data folder instead of the runtime reporting them.
            if (android) Application.platform = RuntimePlatform.Android;
            Application.persistentDataPath = Path.Combine(pastaDoJogo, "dados");
            Directory.CreateDirectory(Application.persistentDataPath);
            if (android) Java.Aparelho = new Aparelho(Application.persistentDataPath);
            Motor.AntesDoQuadro -= AntesDoQuadro;
            Motor.AntesDoQuadro += AntesDoQuadro;
            // Unity's Resources.Load reads assets built into Resources folders, while this
            // Resources is a dictionary filled by hand: the three fonts exist only after these
            // lines run, so anything that casts Carregaveis entries before Iniciar (Botao,
            // MontarHud, CriarJogador) fails on a missing key.
            Resources.Carregaveis["Fonts & Materials/" + FONTE] = new TMP_FontAsset(FONTE);
            Resources.Carregaveis["Fonts & Materials/" + FONTE_TITULO] = new TMP_FontAsset(FONTE_TITULO);
            Resources.Carregaveis["Fonts & Materials/" + FONTE_HUD] = new TMP_FontAsset(FONTE_HUD);
            AmongUs.Data.DataManager.Player.Customization.Name = nomeDaConta;

            _raiz = new GameObject("Jogo");
            Object.DontDestroyOnLoad(_raiz);
            _raiz.AddComponent<U_Controlador>();
            var cliente = _raiz.AddComponent<AmongUsClient>();
            _raiz.AddComponent<EOSManager>().UserIDToken = tokenDaConta ?? "token-de-" + nomeDaConta;
            _raiz.AddComponent<ServerManager>();
            _raiz.AddComponent<TranslationController>();
            var papeis = _raiz.AddComponent<RoleManager>();
            papeis.AllRoles = Enum.GetValues(typeof(RoleTypes)).Cast<RoleTypes>().Select(CriarPapel).ToArray();
            var selo = _raiz.AddComponent<ModManager>();
            selo.ModStamp = Filho(_raiz, "ModStamp").AddComponent<SpriteRenderer>();
            selo.ModStamp.enabled = false;
            // O molde dos jogadores nunca acende: não acorda nem entra na lista dos jogadores.
            cliente.PlayerPrefab = CriarJogador(molde: true);
            cliente.PlayerPrefab.transform.SetParent(_raiz.transform, false);
            AbrirMenu();
        }

        static RoleBehaviour CriarPapel(RoleTypes tipo)
        {
            var go = Filho(_raiz, "Papel " + tipo);
            RoleBehaviour r;
            if (tipo == RoleTypes.Phantom) { var f = go.AddComponent<PhantomRole>(); f.appearSound = new AudioClip { name = "espectro aparece" }; r = f; }
            else r = go.AddComponent<RoleBehaviour>();
            r.Role = tipo;
            r.IsImpostor = tipo == RoleTypes.Impostor || tipo == RoleTypes.Shapeshifter || tipo == RoleTypes.Phantom || tipo == RoleTypes.ImpostorGhost;
            r.UseSound = new AudioClip { name = "som de " + tipo };
            r.RoleIconWhite = Sprite.Create(TexturaLisa(32, 32), new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f), 100f);
            return r;
        }

        // As trocas de cena acontecem entre quadros, como o carregamento do jogo.
        static void AntesDoQuadro()
        {
            if (_proximaCena != null) { var c = _proximaCena; _proximaCena = null; c(); }
            if (_freeplayPedido >= 0) { int m = _freeplayPedido; _freeplayPedido = -1; AbrirFreeplay(m); }
            PassoDasCenas();
        }

        internal static void PedirFreeplay()
        {
            var c = AmongUsClient.Instance;
            int mapa = c != null && c.TutorialMapId >= 0 ? c.TutorialMapId : 0;
            Anotar("Freeplay pedido no mapa " + mapa);
            _freeplayPedido = mapa;
        }

        internal static void SairDoJogo(DisconnectReasons motivo)
        {
            Anotar("saiu do jogo (" + motivo + ")");
            AoSair?.Invoke(motivo);
            _proximaCena = AbrirMenu;
        }

        internal static bool TarefasCompletas() => false;

        // ---- menu ----

        public static void AbrirMenu() => Cena.Carregar("MainMenu", () =>
        {
            var c = AmongUsClient.Instance;
            if (c != null) { c.NetworkMode = NetworkModes.OnlineGame; c.GameState = U_GameState.NotJoined; c.TutorialMapId = -1; }
            CriarCamera(new Vector3(0, 0, -10), 3f);
            var menu = new GameObject("MainMenuManager");
            var janela = Filho(menu, "Janela");
            janela.transform.localPosition = new Vector3(1.6f, 0, 0);
            var sr = janela.AddComponent<SpriteRenderer>();
            sr.sprite = SpriteLisa(); sr.drawMode = SpriteDrawMode.Sliced; sr.size = new Vector2(6f, 5f);
            sr.color = new Color(0.1f, 0.1f, 0.15f, 1f);
            var coluna = Filho(menu, "Coluna");
            coluna.transform.localPosition = new Vector3(-3.6f, 0, 0);
            Botao(coluna, "PlayButton", "JOGAR", 1.2f, () => Anotar("JOGAR clicado"));
            Botao(coluna, "FreePlayButton", "FREEPLAY", 0.5f, () => menu.GetComponent<MainMenuManager>().PlayMap());
            Botao(coluna, "SettingsButton", "OPÇÕES", -0.2f, () => Anotar("OPÇÕES clicado"));
            Botao(coluna, "QuitButton", "SAIR", -0.9f, () => Application.Quit());
            menu.AddComponent<MainMenuManager>();
            Anotar("menu principal");
        });

        public static PassiveButton Botao(GameObject pai, string nome, string texto, float y, Action clique)
        {
            var go = Filho(pai, nome);
            go.transform.localPosition = new Vector3(0, y, 0);
            var fundo = Filho(go, "Inactive").AddComponent<SpriteRenderer>();
            fundo.sprite = SpriteLisa(); fundo.drawMode = SpriteDrawMode.Sliced; fundo.size = new Vector2(2.2f, 0.55f);
            fundo.color = new Color(0.2f, 0.25f, 0.3f, 1f);
            var aceso = Filho(go, "Highlight");
            var fa = aceso.AddComponent<SpriteRenderer>();
            fa.sprite = SpriteLisa(); fa.drawMode = SpriteDrawMode.Sliced; fa.size = fundo.size; fa.color = new Color(0.3f, 0.6f, 0.5f, 1f);
            aceso.SetActive(false);
            var rotulo = Filho(go, "Text_TMP").AddComponent<TextMeshPro>();
            rotulo.font = (TMP_FontAsset)Resources.Carregaveis["Fonts & Materials/" + FONTE];
            rotulo.fontSize = 3f; rotulo.text = texto; rotulo.alignment = TextAlignmentOptions.Center;
            rotulo.rectTransform.sizeDelta = new Vector2(2.2f, 0.55f);
            // Unity's Collider2D is abstract and cannot be added with AddComponent, while the
            // Collider2D here is a concrete component whose hit box is the size set in Tamanho.
            var col = go.AddComponent<Collider2D>();
            col.Tamanho = new Vector2(2.2f, 0.55f);
            var b = go.AddComponent<PassiveButton>();
            b.Colliders = new[] { col };
            b.ClickSound = new AudioClip { name = "clique" };
            b.HoverSound = new AudioClip { name = "passar" };
            b.OnClick.AddListener(() => clique());
            return b;
        }

        // ---- Freeplay ----

        public static void AbrirFreeplay(int mapa) => Cena.Carregar("Tutorial", () =>
        {
            var c = AmongUsClient.Instance;
            c.NetworkMode = NetworkModes.FreePlay;
            c.GameState = U_GameState.Joined;
            c.TutorialMapId = mapa;
            MontarNave(mapa);
            MontarPortasEDutos();
            var eu = Object.Instantiate(c.PlayerPrefab);
            eu.transform.SetParent(null, false);
            eu.gameObject.SetActive(true);
            eu.PlayerId = (byte)GameData.Instance.GetAvailableId();
            GameData.Instance.AddDummy(eu);
            eu.Data.PlayerName = AmongUs.Data.DataManager.Player.Customization.Name;
            eu.SetName(eu.Data.PlayerName);
            PlayerControl.LocalPlayer = eu;
            DestroyableSingleton<HudManager>.Instance.PlayerCam.Target = eu;
            Anotar("Freeplay aberto no mapa " + mapa);
        });

        static readonly ShipStatus.MapType[] TIPOS = { ShipStatus.MapType.Ship, ShipStatus.MapType.Hq, ShipStatus.MapType.Pb, ShipStatus.MapType.Ship, ShipStatus.MapType.Ship, ShipStatus.MapType.Fungle };

        static void MontarNave(int mapa)
        {
            CriarCamera(new Vector3(0, 0, -10), 3f);
            var nave = new GameObject("Ship");
            var ship = mapa == 4 ? nave.AddComponent<AirshipStatus>() : nave.AddComponent<ShipStatus>();
            ship.Type = TIPOS[Math.Clamp(mapa, 0, TIPOS.Length - 1)];
            ship.ShieldBorder = Filho(nave, "ShieldBorder").AddComponent<SpriteRenderer>();
            // Os sons da nave: clipes do jogo (o som é inerte no stand-in).
            ship.SabotageSound = new AudioClip { name = "sabotagem" };
            ship.VentEnterSound = new AudioClip { name = "duto entra" };
            ship.VentExitSound = new AudioClip { name = "duto sai" };
            ship.VentMoveSounds = new[] { new AudioClip { name = "duto anda" } };
            ship.EmergencyOverlay.Stinger = new AudioClip { name = "emergência" };
            ship.ReportOverlay.Stinger = new AudioClip { name = "corpo achado" };
            var gm = nave.AddComponent<GameManager>();
            gm.LogicOptions.currentGameOptions = GameOptionsManager.Instance.CurrentGameOptions;
            var corpo = Filho(nave, "DeadBodyPrefab");
            corpo.SetActive(false);
            var sr = Filho(corpo, "Body").AddComponent<SpriteRenderer>();
            sr.sprite = SpriteLisa(); sr.drawMode = SpriteDrawMode.Sliced; sr.size = new Vector2(0.6f, 0.4f);
            gm.DeadBodyPrefab = corpo.AddComponent<DeadBody>();
            nave.AddComponent<GameData>();
            // As tarefas da nave, cada uma com o molde do minigame dela.
            ship.CommonTasks = Enum.GetValues(typeof(TaskTypes)).Cast<TaskTypes>().Select(t =>
            {
                var molde = Filho(nave, "Minigame " + t);
                molde.SetActive(false);
                return new NormalPlayerTask { TaskType = t, MinigamePrefab = molde.AddComponent<Minigame>() };
            }).ToArray();
            MontarHud();
            ship.Begin();
        }

        static void MontarHud()
        {
            Camera.main.gameObject.AddComponent<U_FollowerCamera>();
            var cam = CriarCamera(new Vector3(0, 0, -100), 3f, "UI Camera", principal: false);
            cam.cullingMask = 1 << 5; cam.depth = 10; cam.clearFlags = CameraClearFlags.Depth;
            var go = new GameObject("Hud") { layer = 5 };
            var hud = go.AddComponent<HudManager>();
            hud.UICamera = cam;
            hud.PlayerCam = Camera.main.GetComponent<U_FollowerCamera>();
            string[] nomes = { "UseButton", "ReportButton", "KillButton", "SabotageButton", "ImpostorVentButton", "AbilityButton", "SecondaryAbilityButton", "PetButton", "AdminButton" };
            for (int i = 0; i < nomes.Length; i++)
            {
                var b = Filho(go, nomes[i]);
                b.transform.localPosition = new Vector3(4.5f - (i % 3) * 0.9f, -2.4f + (i / 3) * 0.9f, 0);
                var ab = b.AddComponent<ActionButton>();
                ab.graphic = b.AddComponent<SpriteRenderer>();
                ab.graphic.sprite = SpriteLisa();
                ab.buttonLabelText = Filho(b, "Text_TMP").AddComponent<TextMeshPro>();
                ab.buttonLabelText.font = (TMP_FontAsset)Resources.Carregaveis["Fonts & Materials/" + FONTE_HUD];
                typeof(HudManager).GetField(nomes[i]).SetValue(hud, ab);
                b.SetActive(i < 2);
            }
            hud.MapButton = Botao(go, "MapButton", "MAPA", 2.4f, () => Anotar("MAPA clicado"));
            hud.MapButton.transform.localPosition = new Vector3(4.8f, 2.4f, 0);
            hud.MatchInfoButton = Botao(go, "MatchInfoButton", "INFO", 2.4f, () => Anotar("INFO clicado"));
            hud.MatchInfoButton.transform.localPosition = new Vector3(3.6f, 2.4f, 0);
            hud.SettingsButton = Filho(go, "SettingsButton");
            hud.SettingsButton.transform.localPosition = new Vector3(5.2f, 2.4f, 0);
            hud.TaskPanel = Filho(go, "TaskPanel").AddComponent<TaskPanelBehaviour>();
            hud.TaskPanel.taskText = Filho(hud.TaskPanel.gameObject, "TaskText").AddComponent<TextMeshPro>();
            hud.TaskPanel.taskText.font = (TMP_FontAsset)Resources.Carregaveis["Fonts & Materials/" + FONTE_HUD];
            hud.TaskPanel.background = hud.TaskPanel.gameObject.AddComponent<SpriteRenderer>();
            hud.TaskPanel.tab = Filho(hud.TaskPanel.gameObject, "Tab").AddComponent<SpriteRenderer>();
            hud.Dialogue = Filho(go, "Dialogue").AddComponent<DialogueBox>();
            hud.Dialogue.target = Filho(hud.Dialogue.gameObject, "Text").AddComponent<TextMeshPro>();
            hud.Dialogue.gameObject.SetActive(false);
            hud.Chat.chatButton = Filho(go, "ChatButton").AddComponent<SpriteRenderer>();
            hud.TaskCompleteSound = new AudioClip { name = "tarefa feita" };
            var barra = Filho(go, "ProgressTracker").AddComponent<ProgressTracker>();
            barra.TileParent = Filho(barra.gameObject, "Tiles").AddComponent<MeshRenderer>();
            barra.TileParent.material = new Material("ProgressBar", "_Buckets", "_FullBuckets");
            Filho(go, "Map").AddComponent<MapBehaviour>();
            foreach (var t in go.transform.Descendentes(true)) t.gameObject.layer = 5;
        }

        // ---- jogadores ----

        public static PlayerControl CriarJogador(bool molde = false)
        {
            var go = new GameObject("Player") { layer = 8 };
            if (molde) go.SetActive(false);
            var pc = go.AddComponent<PlayerControl>();
            var cos = Filho(go, "Cosmetics").AddComponent<CosmeticsLayer>();
            var corpo = Filho(cos.gameObject, "BodySprite").AddComponent<SpriteRenderer>();
            corpo.sprite = SpriteLisa(); corpo.drawMode = SpriteDrawMode.Sliced; corpo.size = new Vector2(0.6f, 0.8f);
            cos.currentBodySprite = new PlayerBodySprite { BodySprite = corpo };
            cos.nameTextContainer = Filho(cos.gameObject, "Names");
            cos.nameTextContainer.transform.localPosition = new Vector3(0, 0.6f, 0);
            cos.nameText = Filho(cos.nameTextContainer, "NameText").AddComponent<TextMeshPro>();
            cos.nameText.font = (TMP_FontAsset)Resources.Carregaveis["Fonts & Materials/" + FONTE];
            cos.nameText.fontSize = 2f;
            cos.nameText.alignment = TextAlignmentOptions.Center;
            cos.nameText.rectTransform.sizeDelta = new Vector2(2f, 0.4f);
            cos.hat = new HatParent { BackLayer = Filho(cos.gameObject, "HatBack").AddComponent<SpriteRenderer>(), FrontLayer = Filho(cos.gameObject, "HatFront").AddComponent<SpriteRenderer>(), Hat = new HatData() };
            cos.visor = new VisorLayer { Image = Filho(cos.gameObject, "Visor").AddComponent<SpriteRenderer>(), visorData = new VisorData() };
            cos.skin = new U_SkinLayer { layer = Filho(cos.gameObject, "Skin").AddComponent<SpriteRenderer>() };
            pc.cosmetics = cos;
            pc.MyPhysics = go.AddComponent<PlayerPhysics>();
            pc.MyPhysics.body = go.AddComponent<Rigidbody2D>();
            pc.NetTransform = go.AddComponent<U_NetTransform>();
            pc.Collider = go.AddComponent<Collider2D>();
            pc.Collider.Tamanho = new Vector2(0.6f, 0.8f);
            pc.lightSource = go.AddComponent<U_LightSource>();
            pc.KillSfx = new AudioClip { name = "kill" };
            return pc;
        }

        // O pet: o desenho e a sombra embaixo dele, na camada dos jogadores, ao lado do dono.
        internal static readonly Vector3 AoLadoDoDono = new Vector3(0.5f, -0.25f, 0f);
        internal static PetBehaviour NovoPet(PlayerControl dono)
        {
            var go = new GameObject("Pet") { layer = dono.gameObject.layer };
            go.transform.position = dono.transform.position + AoLadoDoDono;
            var pet = go.AddComponent<PetBehaviour>();
            pet.Dono = dono;
            var desenho = Filho(go, "Sprite").AddComponent<SpriteRenderer>();
            desenho.sprite = SpriteLisa(); desenho.drawMode = SpriteDrawMode.Sliced; desenho.size = new Vector2(0.3f, 0.3f);
            desenho.color = new Color(0.85f, 0.8f, 0.7f, 1f);
            var sombra = Filho(go, "Shadow").AddComponent<SpriteRenderer>();
            sombra.sprite = SpriteLisa(); sombra.drawMode = SpriteDrawMode.Sliced; sombra.size = new Vector2(0.3f, 0.08f);
            sombra.transform.localPosition = new Vector3(0f, -0.17f, 0.001f);
            sombra.color = new Color(0f, 0f, 0f, 0.4f);
            pet.shadows = new[] { sombra };
            return pet;
        }

        // ---- peças ----

        static Camera CriarCamera(Vector3 onde, float tamanho, string nome = "Main Camera", bool principal = true)
        {
            var go = new GameObject(nome) { tag = principal ? "MainCamera" : "Untagged" };
            go.transform.position = onde;
            var cam = go.AddComponent<Camera>();
            cam.orthographic = true; cam.orthographicSize = tamanho;
            cam.backgroundColor = new Color(0.05f, 0.05f, 0.1f, 1f);
            cam.cullingMask = ~(1 << 5);
            if (principal) go.AddComponent<AudioListener>();
            return cam;
        }

        internal static GameObject Filho(GameObject pai, string nome)
        {
            var go = new GameObject(nome) { layer = pai.layer };
            go.transform.SetParent(pai.transform, false);
            return go;
        }

        static Texture2D TexturaLisa(int w, int h)
        {
            var t = new Texture2D(w, h, TextureFormat.RGBA32, false) { name = "lisa" };
            var px = new Color32[w * h];
            for (int i = 0; i < px.Length; i++) px[i] = new Color32(255, 255, 255, 255);
            t.SetPixels32(px);
            return t;
        }
        static Sprite _lisa;
        static Sprite SpriteLisa() => _lisa ??= Sprite.Create(TexturaLisa(64, 16), new Rect(0, 0, 64, 16), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, new Vector4(4, 4, 4, 4));
    }

    // A parte do jogo que lê o mouse: um clique num botão do jogo (PassiveButton com colisor
    // ligado debaixo do ponteiro) dispara o OnClick dele.
    public class U_Controlador : MonoBehaviour
    {
        void Update()
        {
            // Esc abre e fecha o menu do jogo na nave.
            if (Input.GetKeyDown(KeyCode.Escape) && ShipStatus.Instance != null && DestroyableSingleton<HudManager>.InstanceExists)
            {
                var menu = DestroyableSingleton<HudManager>.Instance.GameMenu;
                menu.IsOpen = !menu.IsOpen;
            }
            if (!Input.GetMouseButtonDown(0)) return;
            foreach (var b in Cena.Todos<PassiveButton>(false).ToArray())
            {
                if (!b || !b.isActiveAndEnabled || b.Colliders == null) continue;
                var cam = Tela.CameraDe(b.gameObject.layer);
                if (cam == null) continue;
                Vector3 m = cam.ScreenToWorldPoint(Input.mousePosition);
                if (!b.Colliders.Any(c => c && c.enabled && c.bounds.Contains(new Vector3(m.x, m.y, c.transform.position.z)))) continue;
                b.OnClick.Invoke();
                return;
            }
        }
    }
}
