/*
 * Steers the game camera while a replay is mounted. Each frame Aplicar picks a position and
 * orthographic size from one of three sources: the author camera (directed keys, then recorded
 * samples, then the recorder's view), one player's point of view, or the free camera, which eases
 * toward _alvo/_zoomAlvo and can track the selected actor. Update turns wheel, WASD, mouse drag
 * and touch gestures into free-camera targets, and CliqueNoMundo picks an actor. Iniciar must run
 * first, because Update returns early while G is null; Restaurar puts back the camera saved at
 * that point.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace PribeTia;

/// <summary>
/// Os olhos do replay: a câmera do jogo durante o replay. Câmera livre (com seguir), a visão de
/// um jogador, ou a câmera do autor (a dirigida ou a gravada); nomes, contorno e fantasmas; o
/// clique no mundo e o zoom. Vai depois do Tocador mover os bonecos.
/// </summary>
public static class Olhos
{
    /// <summary>
    /// True for the free camera; false means the camera shows actor Pov. Autor rewrites both every
    /// frame while CameraDoAutor is on.
    /// </summary>
    public static bool Livre { get; private set; } = true;
    /// <summary>
    /// -1 means no point of view has been chosen yet.
    /// </summary>
    public static int Pov { get; private set; } = -1;
    /// <summary>
    /// -1 means nothing is selected; Selecionar only stores ids that Palco can find.
    /// </summary>
    public static int Selecionado { get; private set; } = -1;
    /// <summary>A câmera livre segue o selecionado; ligar na visão de alguém passa pra câmera livre.</summary>
    public static bool Seguir { get => _seguir; set { if (value && !_seguir && !Livre) CameraLivre(); _seguir = value; } }
    static bool _seguir;
    /// <summary>
    /// When true, Aplicar asks Autor first, so manual mode settings are overwritten for as long as
    /// the author camera has data.
    /// </summary>
    public static bool CameraDoAutor { get; set; }
    /// <summary>O tamanho da câmera na visão de um jogador (o do jogo).</summary>
    public static float ZoomDaVisao { get; private set; } = 3f;
    public static bool SemNomes { get; set; }
    public static bool SemContorno { get; set; }
    public static bool Fantasmas { get; set; }
    /// <summary>
    /// Called by CliqueNoMundo when no actor is close enough to the pointer; exceptions it throws
    /// are logged, not rethrown.
    /// </summary>
    public static Action AoClicarNoVazio { get; set; }
    /// <summary>
    /// True only while a touch that began outside the interface is still held, so a drag that
    /// starts on a button never moves the map.
    /// </summary>
    public static bool GestoDoDedoNoMundo { get; private set; }
    /// <summary>
    /// These ask LinhaECamera whether one step in the -1 or +1 direction from the target zoom stays
    /// inside ZOOM_MIN..ZOOM_MAX.
    /// </summary>
    public static bool PodeAproximar => LinhaECamera.PodeAndar(_zoomAlvo, -1, Gravacao.ZOOM_MIN, Gravacao.ZOOM_MAX);
    public static bool PodeAfastar => LinhaECamera.PodeAndar(_zoomAlvo, +1, Gravacao.ZOOM_MIN, Gravacao.ZOOM_MAX);

    /// <summary>
    /// _alvo and _zoomAlvo are where the free camera is heading; _pos and _zoom are where it is
    /// now, and Aplicar lerps the second pair toward the first.
    /// </summary>
    static Vector2 _alvo, _pos;
    static float _zoomAlvo = 5.5f, _zoom = 5.5f;
    static Vector3 _camAntes;
    /// <summary>
    /// -1 means no snapshot was taken, which makes Restaurar leave the camera alone.
    /// </summary>
    static float _ortoAntes = -1f;
    /// <summary>
    /// _ganchos stays true once the Harmony patch is in, so it is installed only once per process.
    /// </summary>
    static bool _ganchos, _arrastando;
    static Vector2 _mouseAntes;
    /// <summary>
    /// The last actor the free camera followed; a change forces one instant snap instead of a
    /// glide.
    /// </summary>
    static int _seguidoAntes = -1;

    public static void Iniciar(Gravacao g)
    {
        // Every replay starts in free mode with nothing selected, whatever the previous replay
        // left behind.
        Livre = true; Pov = -1; Selecionado = -1; _seguir = false; CameraDoAutor = false;
        SemNomes = false; SemContorno = false; GestoDoDedoNoMundo = false; _arrastando = false;
        var cam = Camera.main;
        if (cam != null)
        {
            _camAntes = cam.transform.position;
            _ortoAntes = cam.orthographicSize;
            ZoomDaVisao = Mathf.Clamp(cam.orthographicSize, Gravacao.ZOOM_MIN, Gravacao.ZOOM_MAX);
            _pos = _alvo = cam.transform.position;
            _zoom = _zoomAlvo = ZoomDaVisao;
        }
        // A failed install leaves _ganchos false, so the next Iniciar tries again.
        if (!_ganchos)
        {
            try { _ganchos = Recursos.ComSentinela("olhos", InstalarGanchos); }
            catch (Exception e) { Plugin.Avisar("[replay] ganchos dos olhos: " + e.Message); }
        }
        // Mode priority: the author camera when the stage is locked or the recording has camera
        // samples or directed keys, else the recorder's own view when that person is in Gente,
        // else a free camera framing the map. G is set inside the last branch because EncaixarMapa
        // reads it.
        if (Palco.Travado || g.Camera.Count > 0 || g.CameraDirigida.Count > 0) CameraDoAutor = true;
        else if (g.Gente.ContainsKey(g.Eu)) VerJogador(g.Eu);
        else { G = g; EncaixarMapa(); }
        // Set in every branch; Update and LateUpdate both depend on it.
        G = g;
        try { ReguaDaCamera.AoAbrirReplay(g); } catch { }
        Plugin.Registro.LogInfo("[replay] olhos: " + (CameraDoAutor ? "câmera do autor" : !Livre ? "visão de " + g.NomeDe(Pov) : "câmera livre no mapa"));
    }

    static Gravacao G;

    // A câmera do jogo que segue o jogador local fica parada enquanto o replay estiver montado.
    static void InstalarGanchos()
    {
        // The camera type is taken from the type of HudManager.PlayerCam, so the patch follows
        // that property without naming the class.
        var tipo = AccessTools.Property(typeof(HudManager), nameof(HudManager.PlayerCam)).PropertyType;
        // A missing method throws, and Iniciar catches and logs it.
        var alvo = AccessTools.Method(tipo, "LateUpdate") ?? throw new MissingMethodException(tipo.Name + ".LateUpdate");
        new Harmony(Plugin.GUID + ".olhos").Patch(alvo, prefix: new HarmonyMethod(AccessTools.Method(typeof(Olhos), nameof(AntesDaCameraDoJogo))));
        Plugin.Registro.LogInfo("[replay] gancho ok: " + tipo.Name + ".LateUpdate (a câmera do jogo não segue ninguém no replay)");
    }
    /// <summary>
    /// A Harmony prefix that returns false skips the original, so the game's follow camera stays
    /// frozen only while Palco.Montado is true.
    /// </summary>
    static bool AntesDaCameraDoJogo() => !Palco.Montado;

    public static void Restaurar()
    {
        try
        {
            var cam = Camera.main;
            // Only a camera snapshot taken in Iniciar (orthographic size above zero) is put back.
            if (cam != null && _ortoAntes > 0f) { cam.transform.position = _camAntes; cam.orthographicSize = _ortoAntes; }
            // LateUpdate may have hidden names, so every actor's name is switched back on.
            foreach (var a in Palco.Lista) if (a.Pc != null && a.Pc.cosmetics != null) a.Pc.cosmetics.ToggleNameVisible(true);
        }
        catch { }
        try { ReguaDaCamera.AoSairDoReplay(); } catch { }
        CameraDoAutor = false; G = null;
    }

    /// <summary>
    /// Six values: 0 for free or 1 for any other mode, target x, target y, target zoom, Pov,
    /// Selecionado. The author camera is not encoded separately.
    /// </summary>
    public static float[] Estado() => new[] { Livre ? 0f : 1f, _alvo.x, _alvo.y, _zoomAlvo, Pov, Selecionado };

    /// <summary>Câmera livre onde a câmera está agora.</summary>
    public static void CameraLivre()
    {
        // The live camera is copied only when leaving a point of view, so the switch does not
        // jump. In free mode the targets are already current, because Autor writes them every
        // frame even for free samples.
        if (!Livre)
        {
            var cam = Camera.main;
            if (cam != null) { _alvo = _pos = cam.transform.position; _zoomAlvo = _zoom = cam.orthographicSize; }
        }
        Livre = true;
        CameraDoAutor = false;
    }

    public static void VerJogador(int id)
    {
        // The id is not checked; if the actor is missing, Aplicar keeps the camera at _pos.
        Livre = false;
        Pov = id;
        CameraDoAutor = false;
    }

    public static void Selecionar(int id) => Selecionado = id >= 0 && Palco.Achar(id) != null ? id : -1;

    /// <summary>
    /// Sets only the free-camera target and leaves the mode as it is. A non-finite position is
    /// rejected with false; a non-finite zoom keeps the current target. For example, NaN with
    /// _zoomAlvo 5.5 stays 5.5, then the value is clamped.
    /// </summary>
    public static bool DefinirCameraLivre(Vector2 pos, float zoom)
    {
        if (!float.IsFinite(pos.x) || !float.IsFinite(pos.y)) return false;
        _alvo = pos;
        _zoomAlvo = Mathf.Clamp(float.IsFinite(zoom) ? zoom : _zoomAlvo, Gravacao.ZOOM_MIN, Gravacao.ZOOM_MAX);
        return true;
    }

    /// <summary>A câmera vai pro alvo agora, sem suavizar.</summary>
    public static void Encaixar()
    {
        _pos = _alvo; _zoom = _zoomAlvo;
        Aplicar(true);
    }

    /// <summary>O mapa inteiro da gravação na câmera livre.</summary>
    public static void EncaixarMapa()
    {
        var g = G ?? Tocador.G;
        // With no map box from the recording, the camera is left as it is.
        if (!LinhaECamera.CaixaDoMapa(g, out float x0, out float y0, out float x1, out float y1)) return;
        var cam = Camera.main;
        // Without a camera the frame is assumed to be 16:9.
        float aspecto = cam != null ? cam.aspect : 16f / 9f;
        float z = LinhaECamera.ZoomQueEncaixa(x1 - x0, y1 - y0, aspecto, LinhaECamera.FOLGA_DO_FOCO, Gravacao.ZOOM_MIN, Gravacao.ZOOM_MAX);
        // The mode switches to free and following stops before the target is set. Encaixar is not
        // called, so the camera glides to the map.
        CameraLivre();
        Seguir = false;
        DefinirCameraLivre(new Vector2((x0 + x1) / 2f, (y0 + y1) / 2f), z);
    }

    public static void ZoomPorBotao(float fator)
    {
        CameraLivre();
        // Forces free mode, then lets LinhaECamera.Aplicar scale the target zoom inside the
        // allowed range.
        _zoomAlvo = LinhaECamera.Aplicar(_zoomAlvo, fator, Gravacao.ZOOM_MIN, Gravacao.ZOOM_MAX);
    }

    /// <summary>O clique no mundo: o boneco mais perto do ponteiro fica selecionado (true); sem
    /// boneco, o replay é avisado (AoClicarNoVazio).</summary>
    public static bool CliqueNoMundo()
    {
        var cam = Camera.main;
        // Without a camera the click does nothing and the empty-click callback is not run.
        if (cam == null) return false;
        Vector2 m = cam.ScreenToWorldPoint(Entrada.Tela);
        Palco.Ator melhor = null;
        // The 0.7 starting distance is the pick radius in world units. Only strictly closer,
        // present, visible actors replace the best, so with actors at 0.5 and 0.3 the one at 0.3
        // wins.
        float dist = 0.7f;
        foreach (var a in Palco.Lista)
        {
            if (a.Pc == null || !a.Presente || !a.Pc.Visible) continue;
            float d = Vector2.Distance(m, a.Pc.transform.position);
            if (d < dist) { dist = d; melhor = a; }
        }
        if (melhor != null) { Selecionar(melhor.Id); return true; }
        try { AoClicarNoVazio?.Invoke(); } catch (Exception e) { Plugin.Avisar("[replay] clique no vazio: " + e.Message); }
        return false;
    }

    /// <summary>A mão do usuário na câmera: roda, WASD e arrastar o mapa (no celular, o dedo e a pinça).</summary>
    public static void Update()
    {
        // Input is ignored with no replay, a locked stage, the game menu open or text being typed.
        // The mouse drag is also cancelled so it does not resume with a stale anchor.
        if (G == null || Palco.Travado || Tocador.MenuDoJogoAberto() || Teclado.Digitando) { _arrastando = false; return; }
        // The frame time is capped at 0.1 s so a hitch cannot throw the camera far.
        float dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
        bool naInterface = TelaReplay.MouseNaInterface();
        if (Toque.Celular)
        {
            if (Toque.Desceu) GestoDoDedoNoMundo = !naInterface;
            if (!Toque.Segurando) GestoDoDedoNoMundo = false;
            // Either a drag or a pinch ratio that differs from 1 by more than 0.001 counts as a
            // gesture.
            if (GestoDoDedoNoMundo && (Toque.Arrastando || Mathf.Abs(Toque.Pinca - 1f) > 0.001f))
            {
                CameraLivre();
                Seguir = false;
                var cam = Camera.main;
                // The orthographic size is half the visible height, so 2·zoom/screen height gives
                // world units per pixel. Zoom 5 on a 1000 px screen is 0.01, so a 100 px swipe
                // moves 1 unit.
                float porPx = cam != null ? 2f * _zoom / Mathf.Max(1, Screen.height) : 0.01f;
                _alvo -= Toque.Delta * porPx;
                // _pos follows _alvo at once, so the map stays under the finger with no smoothing
                // lag.
                _pos = _alvo;
                // Dividing by the pinch ratio zooms in when fingers spread: ratio 2 at zoom 6
                // gives 3. The 0.01 guard avoids dividing by almost zero.
                if (Toque.Pinca > 0.01f) _zoomAlvo = _zoom = Mathf.Clamp(_zoomAlvo / Toque.Pinca, Gravacao.ZOOM_MIN, Gravacao.ZOOM_MAX);
            }
            // On touch devices the wheel, keys and mouse are never read.
            return;
        }
        float roda = Entrada.Roda;
        // The wheel works only over the world, not over interface panels; a positive value uses
        // the APROXIMAR factor.
        if (roda != 0f && !naInterface) ZoomPorBotao(roda > 0f ? LinhaECamera.APROXIMAR : LinhaECamera.AFASTAR);
        Vector2 anda = Vector2.zero;
        if (Entrada.Segura(KeyCode.W)) anda.y += 1f;
        if (Entrada.Segura(KeyCode.S)) anda.y -= 1f;
        if (Entrada.Segura(KeyCode.A)) anda.x -= 1f;
        if (Entrada.Segura(KeyCode.D)) anda.x += 1f;
        if (anda != Vector2.zero)
        {
            CameraLivre();
            Seguir = false;
            // Speed grows with zoom: 1.5·zoom units per second, normalised so diagonals are not
            // faster. At zoom 4 that is 6 units a second.
            _alvo += anda.normalized * (_zoomAlvo * 1.5f * dt);
        }
        Vector2 mouse = Entrada.Tela;
        // A drag starts only on a press outside the interface and ends as soon as the button is
        // up.
        if (Input.GetMouseButtonDown(0)) { _arrastando = !naInterface; _mouseAntes = mouse; }
        else if (!Input.GetMouseButton(0)) _arrastando = false;
        // The anchor moves only after more than 2 px (squared distance above 4), so a plain click
        // does not nudge the camera while tiny movements still add up.
        if (_arrastando && (mouse - _mouseAntes).sqrMagnitude > 4f)
        {
            CameraLivre();
            Seguir = false;
            float porPx = 2f * _zoom / Mathf.Max(1, Screen.height);
            _alvo -= (mouse - _mouseAntes) * porPx;
            _pos = _alvo;
            _mouseAntes = mouse;
        }
    }

    /// <summary>Logo depois do Tocador: a câmera cola no que ele acabou de mover.</summary>
    public static void ColarNoUpdate() => Aplicar(false);

    /// <summary>No fim do quadro: a câmera final, os nomes, o contorno e os fantasmas, e a régua.</summary>
    public static void LateUpdate()
    {
        // Runs Aplicar again so the final camera matches where everything ended up this frame.
        Aplicar(false);
        try { HudPessoa.Atualizar(); } catch (Exception e) { Plugin.Avisar("[replay] HUD da pessoa: " + e.Message); }
        foreach (var a in Palco.Lista)
        {
            var c = a.Pc != null ? a.Pc.cosmetics : null;
            if (c == null) continue;
            try
            {
                // A name shows only for a visible actor, and never with SemNomes on.
                c.ToggleNameVisible(!SemNomes && a.Pc.Visible);
                var corpo = c.currentBodySprite != null ? c.currentBodySprite.BodySprite : null;
                // Only materials that have an _Outline property are touched. The outline is 1 for
                // the selected actor unless SemContorno is set, and 0 otherwise.
                if (corpo != null && corpo.material != null && corpo.material.HasProperty("_Outline"))
                    corpo.material.SetFloat("_Outline", a.Id == Selecionado && !SemContorno ? 1f : 0f);
            }
            catch { }
        }
        try
        {
            var cam = Camera.main;
            if (cam == null) return;
            Vector2? alvo = null;
            // The ruler tracks the point-of-view actor, else the selected actor while following,
            // else nothing.
            var seguido = !Livre ? Palco.Achar(Pov) : Seguir ? Palco.Achar(Selecionado) : null;
            if (seguido != null && seguido.Pc != null) alvo = seguido.Pc.transform.position;
            ReguaDaCamera.Tick(alvo, cam.transform.position, cam.orthographicSize, Livre, CameraDoAutor, Seguir, -1);
        }
        catch { }
    }

    // Onde a câmera fica neste quadro.
    static void Aplicar(bool ja)
    {
        // Reads Tocador.G, not G, so the camera works whenever the player has a recording.
        var g = Tocador.G;
        var cam = Camera.main;
        if (g == null || cam == null) return;
        Vector2 onde; float zoom;
        // When Autor returns false the normal free or point-of-view handling runs with whatever
        // mode is current.
        if (CameraDoAutor && Autor(g, out onde, out zoom)) { }
        else if (!Livre)
        {
            var a = Palco.Achar(Pov);
            // A missing actor leaves the camera at _pos. All four free-camera values are
            // overwritten, so leaving this view later starts from here.
            onde = a != null && a.Pc != null ? (Vector2)a.Pc.transform.position : _pos;
            zoom = ZoomDaVisao;
            _alvo = _pos = onde; _zoomAlvo = _zoom = zoom;
        }
        else
        {
            if (Seguir && Selecionado >= 0)
            {
                var a = Palco.Achar(Selecionado);
                if (a != null && a.Pc != null) _alvo = a.Pc.transform.position;
                // Following a different actor than last frame snaps straight onto it.
                if (_seguidoAntes != Selecionado) { _seguidoAntes = Selecionado; ja = true; }
            }
            // Suaviza até o alvo (quase tudo em 0,15 s).
            float k = ja ? 1f : 1f - Mathf.Exp(-Mathf.Min(Time.unscaledDeltaTime, 0.1f) * 20f);
            _pos = Vector2.Lerp(_pos, _alvo, k);
            _zoom = Mathf.Lerp(_zoom, _zoomAlvo, k);
            onde = _pos; zoom = _zoom;
        }
        // The camera keeps its own z.
        cam.transform.position = new Vector3(onde.x, onde.y, cam.transform.position.z);
        cam.orthographicSize = zoom;
        // O jogador local (escondido) vai junto: a luz e os sons são dele.
        try { if (PlayerControl.LocalPlayer != null) PlayerControl.LocalPlayer.transform.position = new Vector3(onde.x, onde.y, 0f); } catch { }
    }

    // A câmera do autor: as chaves dirigidas; sem elas, a câmera gravada [t, visão, x, y, zoom, pov, sel, hud].
    static bool Autor(Gravacao g, out Vector2 onde, out float zoom)
    {
        // Defaults in case no branch below assigns them.
        onde = _pos; zoom = _zoom;
        // Directed keys win over recorded samples; Diretor gets the replay time and the view zoom
        // to build a frame.
        if (Diretor.Avaliar(g, Tocador.T, ZoomDaVisao, out QuadroDeCamera q))
        {
            HudPessoa.Ligado = q.Hud;
            // Mode flags are written here so the rest of the code sees the author camera's current
            // shot.
            if (q.Visao) { Pov = q.Pov; Livre = false; } else Livre = true;
            // In view mode the camera sits on the actor if it exists, else on the stored X,Y,
            // always at ZoomDaVisao.
            onde = q.Visao && Palco.Achar(q.Pov)?.Pc != null ? (Vector2)Palco.Achar(q.Pov).Pc.transform.position : new Vector2(q.X, q.Y);
            zoom = q.Visao ? ZoomDaVisao : q.Zoom;
        }
        else
        {
            var s = Direcao.AmostraEm(g.Camera, Tocador.T);
            // A sample needs at least seven values; the eighth, the HUD flag, is optional and
            // means off when absent.
            if (s != null && s.Length >= 7)
            {
                // Flags are stored as floats, and 0.5 or more means on.
                bool visao = s[1] >= 0.5f;
                HudPessoa.Ligado = s.Length > 7 && s[7] >= 0.5f;
                var a = visao ? Palco.Achar((int)s[5]) : null;
                if (visao) { Pov = (int)s[5]; Livre = false; } else Livre = true;
                // The recorded x,y is used when not in view mode or when the point-of-view actor
                // is missing; s[4] is the zoom for free shots.
                onde = a != null && a.Pc != null ? (Vector2)a.Pc.transform.position : new Vector2(s[2], s[3]);
                zoom = visao ? ZoomDaVisao : s[4];
            }
            else
            {
                // Sem câmera nenhuma: a visão de quem gravou.
                var eu = Palco.Achar(g.Eu);
                // Returning false lets Aplicar fall back to the current manual mode.
                if (eu == null || eu.Pc == null) return false;
                Pov = g.Eu; Livre = false;
                onde = eu.Pc.transform.position; zoom = ZoomDaVisao;
            }
        }
        // Keeping the free-camera state in sync means switching to the free camera continues from
        // the author's last shot.
        _alvo = _pos = onde; _zoomAlvo = _zoom = zoom;
        return true;
    }
}
