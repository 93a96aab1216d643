/*
 * Keeps the replay clock T, in match seconds, inside the clip's cuts and poses the whole scene
 * from it. Update advances T in clip time (ParaClipe/DoClipe), so gaps between cuts are skipped,
 * then Aplicar places every actor, body, door and sabotage from the Instantes state at T. A short
 * forward step plays the sounds of events it crossed through per-list cursors; a jump or a
 * backward move only rebuilds the cursors. Iniciar must run before Update, and Esquecer resets
 * everything, including Time.timeScale.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PribeTia;

/// <summary>
/// O tocador do replay: o tempo (T, em segundos da partida), tocar e pausar, a velocidade, os
/// pulos, o passo de quadro e o arrasto ao vivo. A cada quadro põe cada boneco onde a gravação
/// manda e no estado dela (Instantes), os corpos, as portas e as sabotagens, toca os sons dos
/// acontecimentos que o tempo atravessou e roda as entradas do replay (Palco.Vigiar, sons,
/// tarefas visuais, barra de tarefas).
/// </summary>
public static class Tocador
{
    public static Gravacao G { get; private set; }
    /// <summary>O tempo do replay, em segundos da partida.</summary>
    public static float T { get; private set; }
    public static bool Tocando { get; set; }
    public static float Vel { get; set; } = 1f;
    /// <summary>
    /// TrocarVelocidade moves through this list; other speeds can still be set directly through
    /// Vel.
    /// </summary>
    public static readonly float[] VELOCIDADES = { 0.25f, 0.5f, 1f, 2f, 3f, 4f, 6f, 8f };

    /// <summary>
    /// Read as [start, end] pairs in match seconds. Inicio is the first start and Fim the last end;
    /// with no cuts both are 0.
    /// </summary>
    static List<float[]> _cortes = new List<float[]>();
    public static float Inicio => _cortes.Count > 0 ? _cortes[0][0] : 0f;
    public static float Fim => _cortes.Count > 0 ? _cortes[_cortes.Count - 1][1] : 0f;
    public static float DuracaoClipe => Trecho.DuracaoDosCortes(_cortes);

    /// <summary>O replay está saindo: os sons param e ninguém começa nada novo.</summary>
    public static bool Saindo { get; private set; }
    /// <summary>
    /// True while a drag rests inside a meeting; cleared on release.
    /// </summary>
    public static bool ReuniaoEsperandoSoltar { get; private set; }
    /// <summary>As sabotagens ativas na cena agora.</summary>
    public static string[] SabotagensAgora { get; private set; } = new string[0];
    /// <summary>
    /// Indexes of doors this class has closed; Nave compares against it to change only doors whose
    /// state differs.
    /// </summary>
    static readonly HashSet<int> _portasFechadas = new HashSet<int>();
    /// <summary>Pelos quadros: quando cada um ficou invisível ou foi pro duto (t, ligado).</summary>
    public static Dictionary<int, List<KeyValuePair<float, bool>>> Invisivel { get; } = new Dictionary<int, List<KeyValuePair<float, bool>>>();
    /// <summary>
    /// Same shape as Invisivel, built from the vent flag.
    /// </summary>
    public static Dictionary<int, List<KeyValuePair<float, bool>>> Duto { get; } = new Dictionary<int, List<KeyValuePair<float, bool>>>();
    public static Instantes InstantesDaPartida => G != null ? Instantes.Obter(G) : null;

    /// <summary>
    /// The state applied last; ReuniaoAgora reads its meeting.
    /// </summary>
    static EstadoDoInstante _estado;
    /// <summary>
    /// Unscaled time until which the game runs at normal speed to settle; -1 means none.
    /// </summary>
    static float _assentarAte = -1f;
    static bool _arrastando, _tocavaAntes;
    /// <summary>
    /// Carried between PassoQuadro calls so Instantes can continue a run of steps.
    /// </summary>
    static readonly Instantes.MemoriaDoPasso _memPasso = new Instantes.MemoriaDoPasso();
    static readonly object _donoDoPasso = new object();
    /// <summary>
    /// Bodies spawned by this class, keyed by victim id, and destroyed when the state no longer
    /// holds them.
    /// </summary>
    static readonly Dictionary<int, DeadBody> _corpos = new Dictionary<int, DeadBody>();
    // Os próximos de cada lista de acontecimentos a tocar.
    static int _pAto, _pDuto, _pHab, _pTarefa, _pSab, _pEscudo;

    public static void Iniciar(Gravacao g)
    {
        G = g;
        // The cuts come from JanelaAutomatica.Origem for this recording.
        _cortes = JanelaAutomatica.Origem(g);
        Saindo = false; _arrastando = false; ReuniaoEsperandoSoltar = false; _assentarAte = -1f;
        Vel = 1f;
        // Must run before the first Aplicar, which reads Invisivel and Duto through the actors.
        Historicos();
        try { TarefasVisuais.Iniciar(g); } catch (Exception e) { Plugin.Avisar("[replay] tarefas visuais: " + e.Message); }
        try { Recargas.Esquecer(); } catch { }
        try { Diretor.AoIniciar(g); } catch { }
        Sons.ArmarCenso("começo");
        T = Inicio;
        // Cursors are set before Aplicar so no past event plays; Aplicar runs as a jump, so doors
        // make no sound.
        Reposicionar();
        Aplicar(T, true);
        Tocando = true;
        AplicarTempo();
        Plugin.Registro.LogInfo("[replay] tocador: " + Gravacao.Relogio(DuracaoClipe) + " em " + _cortes.Count + " trecho(s), de "
            + Gravacao.Relogio(Inicio) + " a " + Gravacao.Relogio(Fim));
    }

    public static void Esquecer()
    {
        // Set while tearing down so sounds cannot restart; cleared again at the end.
        Saindo = true;
        foreach (var c in _corpos.Values) try { if (c != null) UnityEngine.Object.Destroy(c.gameObject); } catch { }
        _corpos.Clear();
        try { Sons.Esquecer(); } catch { }
        try { Instantes.Esquecer(); } catch { }
        G = null; _estado = null; Tocando = false; Vel = 1f; T = 0f; _cortes = new List<float[]>();
        _arrastando = false; ReuniaoEsperandoSoltar = false; _assentarAte = -1f;
        Invisivel.Clear(); Duto.Clear();
        SabotagensAgora = new string[0];
        _portasFechadas.Clear();
        // Restores the game's normal speed, which AplicarTempo may have changed.
        Time.timeScale = 1f;
        Saindo = false;
    }

    // As mudanças de invisível e de duto, tiradas dos quadros (255 é ausente).
    static void Historicos()
    {
        Invisivel.Clear(); Duto.Clear();
        foreach (var (id, col) in G.Coluna)
        {
            var inv = new List<KeyValuePair<float, bool>>();
            var dut = new List<KeyValuePair<float, bool>>();
            // Both states start off, so the first frame with a flag set already records a change.
            // Invisible at 3 s and 4 s, visible at 5 s gives [(3, true), (5, false)].
            bool i0 = false, d0 = false;
            for (int q = 0; q < G.T.Length; q++)
            {
                byte f = G.F[q, col];
                // Absent frames are skipped and do not count as a change.
                if (f == Gravacao.AUSENTE) continue;
                bool i1 = (f & Gravacao.F_INVISIVEL) != 0, d1 = (f & Gravacao.F_DUTO) != 0;
                if (i1 != i0) { inv.Add(new KeyValuePair<float, bool>(G.T[q], i1)); i0 = i1; }
                if (d1 != d0) { dut.Add(new KeyValuePair<float, bool>(G.T[q], d1)); d0 = d1; }
            }
            Invisivel[id] = inv; Duto[id] = dut;
        }
    }

    public static void Update()
    {
        if (G == null) return;
        try { Palco.Vigiar(); } catch (Exception e) { Plugin.Avisar("[replay] vigiar: " + e.Message); }
        try { Palco.GuardaDoFreeplay.RegraDeFimPorQuadro(); } catch { }
        float antes = T;
        // Frozen while the game menu is open, while dragging or while settling.
        bool congelado = MenuDoJogoAberto() || _arrastando || Time.unscaledTime < _assentarAte;
        if (Tocando && !congelado)
        {
            float c = ParaClipe(T);
            // A negative clip time, as between cuts, is treated as the clip start.
            if (c < 0f) c = 0f;
            c += Time.unscaledDeltaTime * Vel;
            // Reaching the end clamps to it and stops playing.
            if (c >= DuracaoClipe) { c = DuracaoClipe; Tocando = false; }
            T = DoClipe(c);
            // Pular reuniões: a reunião em que o tempo entrou vai direto pro fim dela.
            if (TelaReplay.PularReunioes || ReuniaoNativa.PularForcado)
            {
                var r = G.ReuniaoEm(T);
                // Jumps only when the meeting ends inside (T, Fim); 0.05 s past the end lands T
                // just after it.
                if (r != null) { float fim = G.FimDaReuniao(r); if (fim > T && fim < Fim) Pular(fim + 0.05f); }
            }
        }
        // A forward move under one second counts as playing. At 60 fps and speed 8 a frame moves
        // about 0.13 s and plays sounds; a 5 s jump or any backward move only rebuilds the
        // cursors.
        bool andou = T > antes && T - antes < 1f;
        Aplicar(T, !andou);
        if (andou) TocarEventos(T);
        else if (T != antes) Reposicionar();
        // The second argument is true once every 60 frames.
        try { TarefasVisuais.Avancar(T); TarefasVisuais.Estado(T, Time.frameCount % 60 == 0); } catch { }
        try { ReuniaoNativa.Atualizar(); } catch (Exception e) { Plugin.Avisar("[replay] reunião nativa: " + e.Message); }
        try { PecasDePapel.Vigiar(); } catch { }
        try { Sons.Tick(); } catch { }
        try { BarraDeTarefas.Tick(DestroyableSingleton<HudManager>.InstanceExists ? DestroyableSingleton<HudManager>.Instance : null, HudPessoa.AtivoAgora); } catch { }
        AplicarTempo();
    }

    /// <summary>O Time.timeScale do jogo: 1 assentando, a velocidade tocando, 0 parado.</summary>
    public static void AplicarTempo()
    {
        // Settling wins and gives 1 even when paused. Playing uses Vel clamped to 0.05..16, so Vel
        // 8 gives 8; paused gives 0, which freezes game animations.
        try { Time.timeScale = Time.unscaledTime < _assentarAte ? 1f : Tocando ? Mathf.Clamp(Vel, 0.05f, 16f) : 0f; }
        catch { }
    }

    public static void AlternarPlay()
    {
        Tocando = !Tocando;
        AplicarTempo();
        Plugin.Registro.LogInfo("[replay] " + (Tocando ? "play" : "pausa") + " em " + Gravacao.Relogio(Math.Max(0f, ParaClipe(T))));
    }

    public static void TrocarVelocidade(int passos)
    {
        // A speed not in the list (exact float match) restarts from 1x. From 2x one step up gives
        // 3x; the ends clamp, so 8x plus one stays 8x.
        int i = Array.IndexOf(VELOCIDADES, Vel);
        if (i < 0) i = Array.IndexOf(VELOCIDADES, 1f);
        Vel = VELOCIDADES[Mathf.Clamp(i + passos, 0, VELOCIDADES.Length - 1)];
        AplicarTempo();
    }

    /// <summary>Vai pro tempo t (da partida), dentro dos cortes, sem tocar o que ficou no caminho.</summary>
    public static void Pular(float t)
    {
        if (G == null) return;
        if (!float.IsFinite(t)) return;
        t = Mathf.Clamp(t, Inicio, Fim);
        // Cuts [10, 20] and [30, 40] with t = 25: the time is in the gap, so it moves to 30.
        if (ParaClipe(t) < 0f)
        {
            // Entre dois cortes: o começo do próximo.
            var prox = _cortes.FirstOrDefault(c => c[0] >= t);
            t = prox != null ? prox[0] : Fim;
        }
        T = t;
        // Sounds stop and a census is armed; errors here never block the jump.
        try { Sons.PararTudo(); Sons.ArmarCenso("pulo"); } catch { }
        try { BarraDeTarefas.AoPular(); } catch { }
        try { TarefasVisuais.Reposicionar(t); } catch { }
        // Rebuilding the cursors means events skipped over never play.
        Reposicionar();
        Aplicar(T, true);
    }

    public static float ParaClipe(float t) => Direcao.ParaClipe(_cortes, t);
    public static float DoClipe(float c) => Direcao.DoClipe(_cortes, c);

    /// <summary>Passos de 0,1 s na grade do clipe; pausa e devolve o tempo em que caiu.</summary>
    public static float PassoQuadro(int passos)
    {
        if (G == null) return T;
        // Stepping always pauses first.
        if (Tocando) { Tocando = false; AplicarTempo(); }
        double clipe = Instantes.ClipeDoPasso(T, passos, DuracaoClipe, _cortes.Count, _donoDoPasso, ParaClipe, _memPasso,
            out _, out double origem, out int saldo);
        Pular(DoClipe((float)clipe));
        // Must come after Pular, so the memory records the T where the step actually landed.
        Instantes.Lembrar(_memPasso, _donoDoPasso, T, clipe, DuracaoClipe, _cortes.Count, origem, saldo);
        return T;
    }

    public static void ComecarArrasto()
    {
        // Repeated calls keep the first remembered play state.
        if (_arrastando) return;
        _arrastando = true;
        _tocavaAntes = Tocando;
        Tocando = false;
        try { Sons.PararTudo(); } catch { }
        AplicarTempo();
    }

    /// <summary>O mundo anda junto com a agulha, sem sons e sem abrir reunião.</summary>
    public static void Arrastar(float t)
    {
        if (G == null) return;
        if (!_arrastando) ComecarArrasto();
        // Only clamped to Inicio..Fim, not to the cuts, so a drag can rest in a gap. The cursors
        // stay stale until SoltarArrasto calls Pular.
        T = Mathf.Clamp(t, Inicio, Fim);
        ReuniaoEsperandoSoltar = G.ReuniaoEm(T) != null;
        Aplicar(T, true);
    }

    public static void SoltarArrasto(float t)
    {
        // Restores the play state from before the drag; without a drag the current state is kept.
        bool tocava = _arrastando ? _tocavaAntes : Tocando;
        _arrastando = false;
        ReuniaoEsperandoSoltar = false;
        Pular(t);
        Tocando = tocava;
        AplicarTempo();
    }

    /// <summary>Deixa o jogo rodar (animações, bichos, roupas) por uns segundos com o tempo parado.</summary>
    public static void AssentarPor(float segundos)
    {
        // Max means a shorter request never cuts a longer settle short.
        _assentarAte = Mathf.Max(_assentarAte, Time.unscaledTime + segundos);
        AplicarTempo();
    }

    /// <summary>O menu de pausa do jogo (Esc) está aberto.</summary>
    public static bool MenuDoJogoAberto()
    {
        // Any failure reading the HUD counts as the menu being closed.
        try { return DestroyableSingleton<HudManager>.InstanceExists && DestroyableSingleton<HudManager>.Instance.GameMenu.IsOpen; }
        catch { return false; }
    }

    /// <summary>A reunião que está na cena agora; null fora dela.</summary>
    public static Ato ReuniaoAgora() => _estado?.Reuniao;

    // ---- a cena em t ----

    static void Aplicar(float t, bool pulo)
    {
        var inst = InstantesDaPartida;
        EstadoDoInstante e = null;
        // If the state cannot be built it is logged and e stays null, so actors get only position,
        // flip and visibility from the frame data.
        try { e = inst?.EstadoEm(t); } catch (Exception ex) { Plugin.Avisar("[replay] estado em " + t + ": " + ex.Message); }
        _estado = e;
        int q = G.Quadro(t);
        // Collects the ids whose body must exist this frame; any other body is destroyed below.
        var vivos = new HashSet<int>();
        foreach (var a in Palco.Lista)
        {
            if (a.Pc == null) continue;
            try { Boneco(a, e, q, t, pulo, vivos); }
            catch (Exception ex) { Plugin.Avisar("[replay] boneco " + a.Id + ": " + ex.Message); }
        }
        // ToList copies the keys because _corpos changes inside the loop.
        foreach (var id in _corpos.Keys.Where(k => !vivos.Contains(k)).ToList())
        {
            try { if (_corpos[id] != null) UnityEngine.Object.Destroy(_corpos[id].gameObject); } catch { }
            _corpos.Remove(id);
        }
        if (e != null) Nave(e, pulo);
    }

    static void Boneco(Palco.Ator a, EstadoDoInstante e, int q, float t, bool pulo, HashSet<int> corpos)
    {
        var pc = a.Pc;
        // -1 when there is no state or the actor has no slot in it.
        int s = e != null ? e.Slot(a.Id) : -1;
        // Present needs a recorded position at t and, when a slot exists, the state's presence
        // flag.
        bool presente = G.PosicaoEm(a.Id, t, out float x, out float y) && (s < 0 || e.Presente[s]);
        a.Presente = presente;
        if (presente)
        {
            Vector2 p = new Vector2(x, y) - (G.PosicaoDoPe ? a.Pe : Vector2.zero);
            // z = y/1000 for depth ordering: an actor at y 5 gets z 0.005.
            pc.transform.position = new Vector3(p.x, p.y, p.y / 1000f);
        }
        // Flip comes from the frame's F_VIRADO bit; absent frames leave the current flip.
        if (q >= 0 && a.Coluna >= 0 && G.F[q, a.Coluna] != Gravacao.AUSENTE && pc.cosmetics != null)
            pc.cosmetics.FlipX = (G.F[q, a.Coluna] & Gravacao.F_VIRADO) != 0;
        if (s >= 0)
        {
            bool morto = e.Morte[s] != Instantes.VIVO;
            // Records the frame where death status changed.
            if (morto != a.Morto) a.MortoVisto = Time.frameCount;
            a.Morto = morto;
            a.Fantasma = morto;
            bool duto = e.NoDuto[s];
            // Marks when the actor entered, left or changed vents; the position is captured on
            // entering.
            if (duto != a.NoDuto || e.DutoId[s] != a.DutoId) a.DutoMudouEm = t;
            if (duto && !a.NoDuto) a.PosNoDuto = pc.transform.position;
            a.NoDuto = duto;
            a.DutoId = e.DutoId[s];
            a.Invisivel = e.Invisivel[s];
            a.RevividoEm = e.RevividoEm[s];
            // Cosmetics are reapplied only when the transformation changes.
            if (e.Transformado[s] != a.Transformado) { a.Transformado = e.Transformado[s]; Aparencia(a); }
            // A body needs a valid index of its death act. A null entry is created again, so a
            // missing prefab is retried every frame.
            if (e.Corpo[s] && e.AtoDaMorte[s] >= 0 && e.AtoDaMorte[s] < G.Atos.Count)
            {
                corpos.Add(a.Id);
                if (!_corpos.TryGetValue(a.Id, out var c) || c == null) _corpos[a.Id] = Corpo(a, G.Atos[e.AtoDaMorte[s]]);
            }
        }
        if (pc.Data != null) pc.Data.IsDead = a.Morto;
        pc.inVent = a.NoDuto;
        pc.shapeshifting = a.Transformado >= 0;
        pc.shapeshiftTargetId = a.Transformado;
        // Visible only when present, outside vents, not invisible, and alive unless
        // Olhos.Fantasmas shows the dead.
        pc.Visible = a.Presente && !a.NoDuto && !a.Invisivel && (!a.Morto || Olhos.Fantasmas);
        if (pc.gameObject.activeSelf != a.Presente) pc.gameObject.SetActive(a.Presente);
    }

    // O metamorfo com a roupa e o nome de quem ele virou (ou os dele de volta).
    static void Aparencia(Palco.Ator a)
    {
        // Uses the target's look when transformed into a known person, otherwise the actor's own;
        // empty cosmetic ids become the game's empty ids.
        var quem = a.Transformado >= 0 && G.Gente.TryGetValue(a.Transformado, out var alvo) ? alvo : a.P;
        var pc = a.Pc;
        try
        {
            pc.RawSetColor(quem.Cor);
            pc.RawSetName(quem.Nome);
            pc.RawSetHat(string.IsNullOrEmpty(quem.Chapeu) ? CosmeticsLayer.EMPTY_HAT_ID : quem.Chapeu, quem.Cor);
            pc.RawSetSkin(string.IsNullOrEmpty(quem.Pele) ? CosmeticsLayer.EMPTY_SKIN_ID : quem.Pele, quem.Cor);
            pc.RawSetVisor(string.IsNullOrEmpty(quem.Visor) ? CosmeticsLayer.EMPTY_VISOR_ID : quem.Visor, quem.Cor);
        }
        catch (Exception e) { Plugin.Avisar("[replay] metamorfo " + a.Id + ": " + e.Message); }
    }

    static DeadBody Corpo(Palco.Ator vitima, Ato kill)
    {
        var molde = GameManager.Instance != null ? GameManager.Instance.DeadBodyPrefab : null;
        if (molde == null) return null;
        var corpo = UnityEngine.Object.Instantiate(molde);
        // Placed where the kill act puts it, not where the victim stands now.
        JanelaAutomatica.PosicaoDaKill(G, kill, out float x, out float y);
        corpo.transform.position = new Vector3(x, y, y / 1000f);
        corpo.ParentId = vitima.Pc.PlayerId;
        corpo.gameObject.SetActive(true);
        return corpo;
    }

    // Portas e sabotagens da cena, do estado do instante; tocando, cada porta que mexe faz barulho.
    static void Nave(EstadoDoInstante e, bool pulo)
    {
        var nave = ShipStatus.Instance;
        if (nave == null) return;
        var fechadas = new HashSet<int>(e.PortasFechadas ?? new int[0]);
        for (int i = 0; i < nave.AllDoors.Length; i++)
        {
            var porta = nave.AllDoors[i];
            if (porta == null) continue;
            // As portas começam abertas; o estado de cada uma é o que o replay pôs por último.
            bool aberta = !fechadas.Contains(i);
            // Doors whose state already matches are skipped. All doors start open and the set
            // starts empty, so only real changes call SetDoorway.
            if (_portasFechadas.Contains(i) != aberta) continue;
            porta.SetDoorway(aberta);
            if (aberta) _portasFechadas.Remove(i); else _portasFechadas.Add(i);
            // Door sounds only during normal playback, never on jumps.
            if (!pulo) try { Sons.Porta(porta, aberta); } catch { }
        }
        var sis = e.Sistemas ?? new string[0];
        // The old and new sabotage lists are compared: ones no longer active are repaired and new
        // ones started.
        foreach (var s in SabotagensAgora) if (!sis.Contains(s)) nave.Repair(s);
        foreach (var s in sis) if (!SabotagensAgora.Contains(s)) nave.Sabotage(null, s);
        SabotagensAgora = sis;
    }

    // Os próximos acontecimentos a tocar, a partir de T.
    static void Reposicionar()
    {
        // Events at exactly T count as past; with none later the cursor is the list length.
        _pAto = G.Atos.FindIndex(a => a.T > T); if (_pAto < 0) _pAto = G.Atos.Count;
        _pDuto = Primeiro(G.Dutos); _pHab = Primeiro(G.Habilidades); _pTarefa = Primeiro(G.TarefasFeitas);
        _pSab = Primeiro(G.Sabotagens); _pEscudo = Primeiro(G.KillsBloqueadas);
    }
    static int Primeiro(List<Ato> l) { int i = l.FindIndex(a => a.T > T); return i < 0 ? l.Count : i; }

    // Os sons do que aconteceu entre o quadro anterior e t.
    static void TocarEventos(float t)
    {
        if (Saindo) return;
        try
        {
            // Each loop plays the events with time up to t and advances its cursor, so each event
            // sounds once.
            for (; _pAto < G.Atos.Count && G.Atos[_pAto].T <= t; _pAto++)
            {
                var a = G.Atos[_pAto];
                switch (a.Tipo)
                {
                    case TipoAto.Kill: Sons.Kill(Palco.Achar(a.A), Palco.Achar(a.B)); break;
                    case TipoAto.Metamorfo: if (Palco.Achar(a.A) != null) Sons.Metamorfo(Palco.Achar(a.A)); break;
                    case TipoAto.ReuniaoOn: Sons.Reuniao(a.B >= 0); break;
                }
            }
            for (; _pDuto < G.Dutos.Count && G.Dutos[_pDuto].T <= t; _pDuto++)
            {
                var d = G.Dutos[_pDuto];
                var a = Palco.Achar(d.A);
                if (a == null) continue;
                // A set flag with the "mover" text means switching vents; otherwise the flag picks
                // entering or leaving.
                if (d.Flag && d.Texto == "mover") Sons.TrocouDeDuto(a); else Sons.Duto(a, d.Flag);
            }
            for (; _pHab < G.Habilidades.Count && G.Habilidades[_pHab].T <= t; _pHab++)
            {
                var h = G.Habilidades[_pHab];
                var a = Palco.Achar(h.A);
                // Only abilities with the "Phantom:" prefix make a sound; an ending of "sumir"
                // picks the variant.
                if (a != null && h.Texto != null && h.Texto.StartsWith("Phantom:", StringComparison.Ordinal)) Sons.Espectro(a, h.Texto.EndsWith("sumir", StringComparison.Ordinal));
            }
            for (; _pTarefa < G.TarefasFeitas.Count && G.TarefasFeitas[_pTarefa].T <= t; _pTarefa++)
            {
                var a = Palco.Achar(G.TarefasFeitas[_pTarefa].A);
                if (a != null) Sons.Tarefa(a);
            }
            for (; _pSab < G.Sabotagens.Count && G.Sabotagens[_pSab].T <= t; _pSab++) Sons.Sabotagem(G.Sabotagens[_pSab].Texto);
            for (; _pEscudo < G.KillsBloqueadas.Count && G.KillsBloqueadas[_pEscudo].T <= t; _pEscudo++)
            {
                var k = G.KillsBloqueadas[_pEscudo];
                var v = Palco.Achar(k.B);
                // The shield sound plays at the victim's current position.
                if (v != null && v.Pc != null) Sons.EscudoDoJogo(v, v.Pc.transform.position);
            }
        }
        catch (Exception e) { Plugin.Avisar("[replay] sons dos acontecimentos: " + e.Message); }
    }
}
