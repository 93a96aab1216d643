using System;
using System.Collections.Generic;
using AmongUs.GameOptions;
using HarmonyLib;
using UnityEngine;

namespace PribeTia;

public static partial class Palco
{
    public sealed class Ator
    {
        public int Id;
        /// <summary>
        /// -1 when the recording has no column for this player; PrimeiraPosicao then spawns it at
        /// the origin.
        /// </summary>
        public int Coluna = -1;
        public Pessoa P;
        public PlayerControl Pc;
        public Vector2 Pe;
        public RoleTypes Papel;
        public bool Morto;
        public bool NoDuto;
        public bool Invisivel;
        public bool Fantasma;
        public bool Presente = true;
        public Vector2 PosNoDuto;
        public int Transformado = -1;
        public nint PapelVisto;

        public int DutoId = -1;
        public float AnimandoDesde = -1f;
        public float DutoMudouEm = -100f;
        public float RevividoEm = -1000f;

        public int PapelTipoVisto = -1;
        public int MortoVisto = -1;
    }

    /// <summary>
    /// Atores and Lista hold the same actors and are filled and cleared together. A player whose
    /// puppet failed to spawn is in neither.
    /// </summary>
    public static readonly Dictionary<int, Ator> Atores = new();
    public static readonly List<Ator> Lista = new();

    public static Gravacao G;
    public static bool Montado;

    public static Salvo EditarProximo;

    public static Salvo Editando;

    public static bool DestravadoPeloUsuario;

    /// <summary>
    /// True only for a clip that is marked locked and has camera keys, while nothing is being
    /// edited and until the user unlocks it. Montar clears DestravadoPeloUsuario, so every replay
    /// opens locked.
    /// </summary>
    public static bool Travado
    {
        get { return G != null && G.EhTrecho && G.Travado && G.Camera.Count > 0 && Editando == null && !DestravadoPeloUsuario; }
    }

    public static string AvisoNaTela;

    public static Ator Achar(int id)
    {
        Ator a;
        // A negative id returns null without a lookup.
        if (id < 0 || !Atores.TryGetValue(id, out a))
        {
            return null;
        }
        return a;
    }

    /// <summary>
    /// Set by ArrumarHud; it has zero width and height until then.
    /// </summary>
    public static Rect LugarDoBotaoReplay = new Rect(-1, -1, 0, 0);

    /// <summary>
    /// Kept when MedirBotoesDoJogo finds nothing usable, so the last good measurement survives.
    /// </summary>
    public static float FundoDosBotoesDoJogo = 170f;

    public static int HudRearrumado;
    public static int EstranhosTirados;
    private static float _avisoHud = -100f;
    private static float _avisoEngrenagem = -100f;

    private static readonly List<AspectPosition> _ancoras = new();
    private static readonly List<Camera> _ancorasAntes = new();
    private static readonly HashSet<nint> _ancorados = new();
    private static int _ancAssinatura = int.MinValue;
    private static nint _ancHud;
    private static nint _ancCam;
    private static Transform _ancRaizCam;
    private static Transform _ancRaizHud;
    private static nint _ancReuniaoPtr;
    private static nint _ancExilioPtr;
    private static float _ancProxReuniao;
    private static float _ancVarridoEm = -100f;
    private static float _ancOrtoVisto = -1f;
    private static float _proxFileira;
    private static int _fileiraForaSeguidas;
    private static float _avisoFileira = -100f;

    private static int _ancVazias;
    private static int _ancReforcos;
    private static float _ancProxReforco;
    private static AspectPosition _apMapa;
    private static AspectPosition _apEngrenagem;
    private static nint _apHud;

    private static readonly HashSet<string> _estranhosAvisados = new();

    // Esconde as peças do HUD do jogo que não servem no replay; a engrenagem de configurações fica, a não ser durante a gravação de tela
    // sem o HUD da pessoa.
    public static void EsconderPecasDoFreeplay(HudManager hud, bool manterEngrenagemEMapa = true)
    {
        // The gear stays only when the caller allows it and either screen recording is off or the
        // person's HUD is active.
        bool eng = manterEngrenagemEMapa && (!GravarTela.Ativo || HudPessoa.AtivoAgora);
        // Each piece has its own try, so one failing piece does not leave the rest visible.
        // SetActive is called only when the state differs.
        try { if (hud.SettingsButton != null && hud.SettingsButton.activeSelf != eng) { hud.SettingsButton.SetActive(eng); } } catch { }
        try { if (hud.MapButton != null && hud.MapButton.gameObject.activeSelf) { hud.MapButton.gameObject.SetActive(false); } } catch { }
        try { if (hud.MatchInfoButton != null && hud.MatchInfoButton.gameObject.activeSelf) { hud.MatchInfoButton.gameObject.SetActive(false); } } catch { }
        // The task panel stays while TelaDaPessoa is showing it.
        try { if (!TelaDaPessoa.MostrandoPainelDeTarefas && hud.TaskPanel != null && hud.TaskPanel.gameObject.activeSelf) { hud.TaskPanel.gameObject.SetActive(false); } } catch { }
        // A barra de tarefas nativa: com a BarraDeTarefas no comando, ela cuida de si mesma.
        if (!BarraDeTarefas.Mandando) {
            try {
                var tt = hud.GetComponentInChildren<ProgressTracker>();
                if (tt != null && tt.gameObject.activeSelf) { tt.gameObject.SetActive(false); }
            } catch { }
        }
    }

    // A conferência: os botões do jogo têm que continuar escondidos quando o HUD da pessoa não está no comando; se teimarem em
    // aparecer, o HUD é rearrumado.
    private static void ConferirHud()
    {
        try
        {
            if (!DestroyableSingleton<HudManager>.InstanceExists || ShipStatus.Instance == null) { return; }
            if (HudPessoa.AtivoAgora) { return; }                                  // HUD da pessoa no comando: ela decide o que pinta
            if (GravarTela.Ativo) { return; }                                      // gravando: o HUD fica como ele é
            if (Tocador.MenuDoJogoAberto()) { return; }
            if (ReuniaoNativa.TelaAberta || TelaDaPessoa.TelaAberta) { return; }
            // Reunião, exílio ou mapa do jogo abertos: não mexe
            try { if (MeetingHud.Instance != null || ExileController.Instance != null) { return; } } catch { }
            try { if (MapBehaviour.Instance != null && MapBehaviour.Instance.IsOpen) { return; } } catch { }
            var hud = DestroyableSingleton<HudManager>.Instance;
            if (!TelaReplay.CapturaLimpa)
            {
                // Fora da captura limpa a engrenagem do jogo tem que estar à mostra.
                bool engr = false;
                // Read before HudPessoa.EsconderPecas runs, so the warning reports the state that
                // was found, not the state left behind.
                try { engr = hud.SettingsButton != null && !hud.SettingsButton.activeSelf; } catch { }
                HudPessoa.EsconderPecas(hud);
                // This warning fires at most once every 10 s.
                if (engr && Time.unscaledTime - _avisoEngrenagem > 10f)
                {
                    _avisoEngrenagem = Time.unscaledTime;
                    Plugin.Registro.LogWarning("[replay] a engrenagem do jogo estava escondida fora da captura limpa e do GRAVAR TELA — de volta");
                }
            }
            string acesos = "";
            void Conferir(string nome, MonoBehaviour g)
            {
                try { if (g != null && g.gameObject.activeInHierarchy) { acesos += (acesos.Length > 0 ? ", " : "") + nome; } } catch { }
            }
            Conferir("USAR", hud.UseButton);
            Conferir("DENUNCIAR", hud.ReportButton);
            Conferir("MATAR", hud.KillButton);
            Conferir("SABOTAR", hud.SabotageButton);
            Conferir("DUTO", hud.ImpostorVentButton);
            Conferir("HABILIDADE", hud.AbilityButton);
            Conferir("BICHO", hud.PetButton);
            // A clean check resets the streak, which is what lets ArrumarHud run again after it
            // gave up.
            if (acesos.Length == 0) { _hudTeimoso = 0; return; }
            if (_hudTeimoso >= 3) { return; }                                      // 3 recaídas seguidas: a gente para de brigar até o HUD ficar certo sozinho (aí zera)
            _hudTeimoso++;
            // The third relapse in a row always logs, even inside the 10 s window.
            if (Time.unscaledTime - _avisoHud > 10f || _hudTeimoso >= 3)
            {
                _avisoHud = Time.unscaledTime;
                Plugin.Registro.LogWarning("[replay] HUD do jogo aceso sem o HUD da pessoa (" + acesos + ", " + (Olhos.Livre ? "câmera livre" : "visão") + ") — rearrumado" + (_hudTeimoso >= 3 ? " (3ª vez seguida: paro de insistir até o HUD ficar certo)" : ""));
            }
            ArrumarHud();
        }
        catch (Exception e) { Plugin.Avisar("[replay] conferir HUD: " + e.Message); }
    }

    private static int _hudTeimoso;

    // Mede até onde descem a engrenagem e o mapa do jogo, em pixels do replay a partir do topo da tela. Se não achar, mantém o que tiver.
    private static void MedirBotoesDoJogo(HudManager hud)
    {
        try
        {
            Camera cam = CameraDoHud(hud);
            if (cam == null) { return; }
            // Keeps the lowest edge among sprites in the top 40% of the screen, so anything
            // further down does not count. Example: with Camada.H 720 and Screen.height 1080, a
            // bottom edge at scr.y 972 gives (1 - 0.9) * 720 = 72 px, which is accepted because it
            // is under 288.
            float maisAlto = -1f;
            GameObject[] sets = { hud.SettingsButton, hud.MapButton != null ? hud.MapButton.gameObject : null };
            foreach (GameObject go in sets)
            {
                if (go == null) { continue; }
                foreach (SpriteRenderer sr in go.GetComponentsInChildren<SpriteRenderer>(true))
                {
                    if (sr == null || !sr.enabled) { continue; }
                    Vector3 scr = cam.WorldToScreenPoint(sr.bounds.min);          // canto de baixo do desenho do botão
                    // Mathf.Max(1, ...) avoids dividing by zero when the screen height reads 0.
                    float topo = (1f - scr.y / Mathf.Max(1, Screen.height)) * Camada.H; // altura a partir do topo da tela, em pixels do replay
                    if (topo > maisAlto && topo < Camada.H * 0.4f) { maisAlto = topo; }
                }
            }
            if (maisAlto > 0f) { FundoDosBotoesDoJogo = maisAlto; }
        }
        catch { }
    }

    /// <summary>
    /// Falls back to Camera.main when the HUD has no UI camera or reading it throws.
    /// </summary>
    public static Camera CameraDoHud(HudManager hud)
    {
        Camera c = null;
        try { c = hud != null ? hud.UICamera : null; } catch { c = null; }
        return c != null ? c : Camera.main;
    }

    /// <summary>
    /// Prende à câmera da UI os AspectPosition do HUD que só ela desenha, quando o HUD, a câmera
    /// principal ou o tamanho dela mudaram desde a última vez (ou sempre, com reforço).
    /// </summary>
    static void AncorarSeMudou(HudManager hud, Camera principal, string porque, bool reforco)
    {
        if (hud == null || principal == null) return;
        Camera ui = CameraDoHud(hud);
        if (ui == null || ui == principal) return;
        int assinatura = HashCode.Combine(hud.Pointer, principal.Pointer, ui.Pointer);
        if (!reforco && assinatura == _ancAssinatura && Mathf.Abs(principal.orthographicSize - _ancOrtoVisto) < 0.001f) return;
        _ancAssinatura = assinatura; _ancHud = hud.Pointer; _ancCam = principal.Pointer;
        _ancOrtoVisto = principal.orthographicSize; _ancVarridoEm = Time.unscaledTime;
        string nomes = "";
        int n = AncorarEmbaixo(hud.transform, ui, ui.cullingMask, principal.cullingMask, ref nomes);
        if (n > 0) Plugin.Registro.LogInfo("[replay] HUD (" + porque + "): " + n + " AspectPosition presos à câmera da UI — " + nomes);
    }

    // Passa os AspectPosition da camada de UI debaixo de `raiz` para a câmera `ui`, guardando a câmera de antes pra devolver no
    // desmonte. Devolve quantos mudou e junta os nomes deles em `nomes`.
    private static int AncorarEmbaixo(Transform raiz, Camera ui, int mascaraUi, int mascaraPrincipal, ref string nomes)
    {
        if (raiz == null) { return 0; }
        int n = 0;
        Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<AspectPosition> aps = raiz.GetComponentsInChildren<AspectPosition>(true);
        if ((object)aps == null) { return 0; }
        for (int i = 0; i < aps.Length; i++)
        {
            AspectPosition ap = aps[i];
            if (ap == null) { continue; }
            try
            {
                int lay = 1 << ap.gameObject.layer;
                // Only objects on a layer the UI camera draws and the main camera does not.
                if ((mascaraUi & lay) == 0 || (mascaraPrincipal & lay) != 0) { continue; }
                Camera antes = ap.parentCam;
                // já preso à câmera da UI: nada a fazer
                if (antes != null && antes.Pointer == ui.Pointer) { continue; }
                // _ancoras and _ancorasAntes are parallel lists that share an index. The set
                // records each AspectPosition only once, so anchoring it again keeps its first
                // camera rather than the UI camera it now has.
                if (_ancorados.Add(ap.Pointer)) { _ancoras.Add(ap); _ancorasAntes.Add(antes); }
                ap.parentCam = ui;
                if (ap.isActiveAndEnabled) { ap.AdjustPosition(); }
                n++;
                // Names stop being appended once the string reaches 240 characters; n still counts
                // every change.
                if (nomes.Length < 240) { nomes += (nomes.Length > 0 ? ", " : "") + ap.name; }
            }
            catch { }
        }
        return n;
    }

    /// <summary>
    /// Returns each anchored AspectPosition to its saved camera, then forgets all anchoring state.
    /// </summary>
    private static void DesancorarHud()
    {
        int n = 0;
        bool vivo = false;
        try { vivo = ShipStatus.Instance != null && DestroyableSingleton<HudManager>.InstanceExists; } catch { }
        // Cameras are put back only while the ship and HUD still exist. The lists and pointers
        // below are cleared either way, so nothing is restored later.
        if (vivo)
        {
            for (int i = 0; i < _ancoras.Count; i++)
            {
                try
                {
                    AspectPosition ap = _ancoras[i];
                    if (ap == null) { continue; }
                    ap.parentCam = _ancorasAntes[i];
                    // AdjustPosition is skipped when there was no camera before.
                    if (_ancorasAntes[i] != null && ap.isActiveAndEnabled) { ap.AdjustPosition(); }
                    n++;
                }
                catch { }
            }
        }
        if (n > 0) { Plugin.Registro.LogInfo("[replay] HUD: " + n + " AspectPosition devolvido(s) à câmera de antes"); }
        _ancoras.Clear(); _ancorasAntes.Clear(); _ancorados.Clear();
        _ancHud = IntPtr.Zero; _ancCam = IntPtr.Zero; _ancRaizCam = null; _ancRaizHud = null;
        _ancAssinatura = int.MinValue;
        _ancReuniaoPtr = IntPtr.Zero; _ancExilioPtr = IntPtr.Zero;
        _apHud = IntPtr.Zero; _apMapa = null; _apEngrenagem = null;
        _fileiraForaSeguidas = 0; _ancVazias = 0; _ancReforcos = 0;
    }

    /// <summary>
    /// Turns the puppet's body, hat, visor, name and name mask back on; the pet only when one was
    /// recorded.
    /// </summary>
    public static void RoupaVisivel(Ator a)
    {
        CosmeticsLayer c = a != null && a.Pc != null ? a.Pc.cosmetics : null;
        if (c == null) { return; }
        try { c.SetBodyCosmeticsVisible(true); } catch { }
        try { c.SetHatVisorVisible(true); } catch { }
        try { if (!string.IsNullOrEmpty(a.P.Pet)) { c.TogglePet(true); } } catch { }
        try { c.SetNameMask(true); } catch { }
        try { c.ToggleNameVisible(true); } catch { }
    }

    // A cada quadro com o palco montado: a guarda do Freeplay, o HUD do jogo, bonecos do replay destruídos pelo jogo e bonecos
    // estranhos (que não são do replay), que são tirados.
    public static void Vigiar()
    {
        // Nothing runs until Montar sets Montado, and that includes after a failed mount.
        if (!Montado) { return; }
        GuardaDoFreeplay.Conferir();
        ConferirHud();
        PlayerControl eu = PlayerControl.LocalPlayer;
        var nossos = new HashSet<nint>();
        var nossosIds = new HashSet<byte>();
        foreach (Ator a in Lista)
        {
            // Unity's == reports a destroyed object as null while the managed reference still
            // exists, so this pair of tests singles out puppets the game destroyed.
            if ((object)a.Pc != null && a.Pc == null)
            {
                Plugin.Registro.LogWarning("[replay] ⚠\uFE0F o jogo DESTRUIU o boneco do replay de " + a.P.Nome + " (id " + a.Id + ") — ele some do replay até reabrir (estranhos tirados até agora: " + EstranhosTirados + ", tentativas do Freeplay seguradas: " + GuardaDoFreeplay.Segurados + ")");
                // Cleared and marked absent so later frames skip it; it is never rebuilt.
                a.Pc = null;
                a.Presente = false;
            }
            else if (a.Pc != null)
            {
                nossos.Add(a.Pc.Pointer);
                try { nossosIds.Add(a.Pc.PlayerId); } catch { }
            }
        }
        // Strangers are gathered first and removed after the loop, so the game's player list is
        // not changed while it is being walked.
        var estranhos = new List<PlayerControl>();
        try
        {
            Il2CppSystem.Collections.Generic.List<PlayerControl> todos = PlayerControl.AllPlayerControls;
            for (int i = 0; i < todos.Count; i++)
            {
                PlayerControl q = todos[i];
                if (q == null) { continue; }
                // The local player is the viewer's camera and is never removed.
                if (eu != null && q.Pointer == eu.Pointer) { continue; }
                if (!nossos.Contains(q.Pointer)) { estranhos.Add(q); }
            }
        }
        catch { }
        foreach (PlayerControl q in estranhos)
        {
            string nome = "?";
            byte id = 255;
            bool doFreeplay = false;
            try
            {
                id = q.PlayerId;
                nome = q.Data != null ? q.Data.PlayerName : q.name;
            }
            catch { }
            try { doFreeplay = q.GetComponent<DummyBehaviour>() != null; } catch { }
            // Counts every removal. The warning below fires only once per name and id per mount,
            // because _estranhosAvisados is cleared in Montar.
            EstranhosTirados++;
            if (_estranhosAvisados.Add(nome + "#" + id))
            {
                Plugin.Registro.LogWarning("[replay] ⚠\uFE0F apareceu um boneco que não é do replay: \"" + nome + "\" (id " + id + ", " + (doFreeplay ? "boneco do Freeplay" : "PlayerControl") + ") — tirei (" + EstranhosTirados + " no total)");
            }
            // o id só sai dos dados do jogo se nenhum boneco do replay o usa
            try { if (!nossosIds.Contains(id) && GameData.Instance != null) { GameData.Instance.RemovePlayer(id); } } catch { }
            try { UnityEngine.Object.Destroy(q.gameObject); } catch { }
        }
    }
}
