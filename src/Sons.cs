using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using UnityEngine;

namespace PribeTia;

/// <summary>
/// <b>Efeitos sonoros dos atores reproduzidos.</b> O jogo toca alguns efeitos pelo
/// <c>SoundManager.PlaySound(clipe, false, vol)</c> — sem localização —, e o replay recria
/// essas chamadas: <see cref="Kill"/>, <see cref="Duto"/>, <see cref="Metamorfo"/>,
/// <see cref="Espectro"/>, <see cref="Porta"/>, <see cref="Tarefa"/>...
/// <para>Regra: se o jogo <b>já está tocando o mesmo clipe</b> quando chega a vez,
/// <b>não</b> recria.</para>
/// <para>E <b>só toca se o som chegaria ao seu ouvido</b>: o que a distância cala no jogo
/// cala aqui também.</para>
/// <para><b>O volume que o som chega ao seu ouvido é o volume que toca aqui</b>: o que o som
/// perde com a distância é descontado na hora de tocar. As fontes do jogo nos próprios
/// bonecos também são abaixadas ou caladas pela distância.</para>
/// <para>Som global (reunião, sabotagem, tarefa) não depende da distância.</para>
/// </summary>
public static class Sons
{
    /// <summary>
    /// Compared with unscaledTime, so the silence lasts real seconds regardless of Time.timeScale.
    /// </summary>
    private static float _silencioAte;
    private static int _tocou, _pulouInvisivel, _pulouJogo, _pulouRajada;

    /// <summary>Resumo periódico de quantos sons o replay recriou e por quê pulou.</summary>
    private static float _proximoResumo;
    private static int _killsNoLog;
    private static int _killConferidaNoLog;
    /// <summary>Quantas fontes do jogo nos bonecos o replay CALOU no
    /// <see cref="PararTudo"/>.</summary>
    private static int _caladosDoJogo;

    /// <summary>Meia altura máxima da tela usada para o raio de escuta da câmera livre.</summary>
    public const float ZOOM_DA_ESCUTA = 5.5f;
    private const int VARRER_POR_QUADRO = 4;
    private static int _varrerIdx;
    private static int _fontesAbaixadas;
    private static int _fontesCaladas;
    private static double _custoSomaMs;
    private static double _custoPiorMs;
    private static int _custoQuadros;
    private static int _custoMaisFontes;
    private static bool _censoLido;
    private static bool _censoLigado;
    private static float _censoProx;
    private static int _censoLinhas;
    private const int CENSO_MAX_LINHAS = 150;

    private static readonly List<Pendente> _pendentes = new List<Pendente>();
    private static readonly Dictionary<IntPtr, float> _ultimaVez = new Dictionary<IntPtr, float>();
    private static readonly List<AudioClip> _tocados = new List<AudioClip>();
    private static readonly Dictionary<IntPtr, Fonte> _fontes = new Dictionary<IntPtr, Fonte>();
    private static readonly List<Fonte> _listaFontes = new List<Fonte>();
    private static readonly Stopwatch _relogioFontes = new Stopwatch();
    /// <summary>
    /// A negative value means the first call only schedules the first cost log 60 s ahead.
    /// </summary>
    private static float _custoLogarEm = -1f;
    private static readonly List<Calar> _calar = new List<Calar>();
    private static float _censoAte = -1f;
    private static HashSet<IntPtr> _censoTocando = new HashSet<IntPtr>();

    /// <summary>Toca o som de uma sequência de mortes: o <c>KillSfx</c> de quem matou
    /// (ou o da vítima, sem matador).</summary>
    public static void Kill(Palco.Ator matador, Palco.Ator vitima)
    {
        if (vitima == null || vitima.Pc == null) return;
        try
        {
            AudioClip clip = null;
            try
            {
                // Reading KillSfx can throw. The clip then stays null, and Tocar warns and plays
                // nothing.
                if (matador != null && matador.Pc != null)
                    clip = matador.Pc.KillSfx;
                else
                    clip = vitima.Pc.KillSfx;
            }
            catch { }
            // Only the first five kills per session are logged (reset in Esquecer). Audibility
            // here is for the log only; Tocar checks again.
            if (_killsNoLog < 5)
            {
                _killsNoLog++;
                bool ouve = Ouve(vitima.Pc.transform.position, out _);
                string por = clip == null ? "SEM clipe (KillSfx nulo)"
                    : Tocador.Saindo ? "saindo"
                    : Time.unscaledTime < _silencioAte ? "silêncio do pulo (" + (_silencioAte - Time.unscaledTime).ToString("0.00") + " s)"
                    : ouve ? "na visão → toca em 1 quadro (se o jogo não tocar o mesmo clipe)"
                    : "fora da visão/enquadramento → não toca";
                Plugin.Registro.LogInfo("[replay] som da kill "
                    + (matador != null ? matador.P.Nome : "?") + " → " + vitima.P.Nome + ": " + por);
            }
            // The victim's position decides audibility, with a base volume of 0.8.
            Tocar("kill", clip, vitima.Pc.transform.position, 0.8f, false, true);
        }
        catch (Exception e)
        {
            Plugin.Avisar("[replay] som kill: " + e.Message);
        }
    }

    /// <summary>O <b>ácido da víbora</b>: o <c>acidSplashSFX</c> do <c>ViperDeadBody</c>,
    /// na posição do corpo.</summary>
    public static void AcidoDaVibora(ViperDeadBody corpo)
    {
        if (corpo == null) return;
        try
        {
            Tocar("víbora", corpo.acidSplashSFX, corpo.transform.position, 1f, false, true);
        }
        catch (Exception e)
        {
            Plugin.Avisar("[replay] som víbora: " + e.Message);
        }
    }

    /// <summary>Som de <b>entrar/sair de duto</b>: o <c>VentEnterSound</c> /
    /// <c>VentExitSound</c> da nave, na posição do ator.</summary>
    public static void Duto(Palco.Ator a, bool entrou)
    {
        if (a == null || a.Pc == null) return;
        try
        {
            ShipStatus nave = ShipStatus.Instance;
            if (nave == null) return;
            Tocar(entrou ? "duto entra" : "duto sai",
                entrou ? nave.VentEnterSound : nave.VentExitSound,
                a.Pc.transform.position, 1f, false, true);
        }
        catch (Exception e)
        {
            Plugin.Avisar("[replay] som duto: " + e.Message);
        }
    }

    /// <summary>O som do <b>trocar de duto</b>: um clipe aleatório de
    /// <c>ShipStatus.VentMoveSounds</c>.</summary>
    public static void TrocouDeDuto(Palco.Ator a)
    {
        if (a == null || a.Pc == null) return;
        try
        {
            ShipStatus nave = ShipStatus.Instance;
            if (nave == null || nave.VentMoveSounds == null || nave.VentMoveSounds.Length == 0) return;
            // The integer Random.Range excludes its max, so any index 0..Length-1 can be chosen.
            AudioClip clipe = nave.VentMoveSounds[UnityEngine.Random.Range(0, nave.VentMoveSounds.Length)];
            Tocar("duto troca", clipe, a.Pc.transform.position, 1f, false, true);
        }
        catch (Exception e)
        {
            Plugin.Avisar("[replay] som troca de duto: " + e.Message);
        }
    }

    /// <summary>Som do Metamorfo se transformando. Primeiro registra as fontes do boneco;
    /// se o som não chegaria ao ouvido, cala o efeito do jogo por alguns quadros. Senão,
    /// agenda para o quadro seguinte: se alguma <c>RoleEffectAnimation</c> do boneco já
    /// estiver tocando, não recria.</summary>
    public static void Metamorfo(Palco.Ator a)
    {
        float vol;
        if (a == null || a.Pc == null) return;
        PlayerControl pc = a.Pc;
        Vector2 onde = pc.transform.position;
        // The sources are registered first, so the volume pass can scale the game's own effect on
        // this character.
        VarrerBoneco(a);
        // Pode already counts the skip. The muting below handles the game's own copy of the
        // effect.
        if (!Pode("metamorfo", onde, out vol))
        {
            try { CalarEfeitoSeLonge(a, onde, "metamorfo", 4); } catch { }
            return;
        }
        _pendentes.Add(new Pendente
        {
            Quadro = Time.frameCount + 1,
            Nome = "metamorfo",
            JogoJaTocou = () =>
            {
                try
                {
                    // O efeito pode estar numa filha do boneco: testa cada uma, pela
                    // fonte tocando ou pelo clipe já tocando no mundo.
                    foreach (var fonte in pc.GetComponentsInChildren<RoleEffectAnimation>(true))
                    {
                        if (fonte == null) continue;
                        if (fonte.AudioSource != null && fonte.AudioSource.isPlaying) return true;
                        if (JogoTocando(fonte.UseSound)) return true;
                    }
                }
                catch { }
                return false;
            },
            Tocar = () =>
            {
                // O clipe do efeito no boneco; sem ele, o UseSound do papel.
                AudioClip clip = null;
                try
                {
                    foreach (var fonte in pc.GetComponentsInChildren<RoleEffectAnimation>(true))
                        if (fonte != null && fonte.UseSound != null) { clip = fonte.UseSound; break; }
                }
                catch { }
                try
                {
                    if (clip == null && pc.Data != null && pc.Data.Role != null)
                        clip = pc.Data.Role.UseSound;
                }
                catch { }
                // vol is the distance factor captured when the sound was scheduled, not when it
                // plays.
                TocarJa("metamorfo", clip, vol);
            },
        });
    }

    /// <summary>Som do Espectro <b>sumindo/voltando</b>: ao sumir, o <c>UseSound</c> do
    /// papel; ao voltar, o <c>appearSound</c> do <c>PhantomRole</c>. Na posição do
    /// Espectro.</summary>
    public static void Espectro(Palco.Ator a, bool sumiu)
    {
        if (a == null || a.Pc == null) return;
        try
        {
            AudioClip clip = null;
            RoleBehaviour role = a.Pc.Data != null ? a.Pc.Data.Role : null;
            if (role != null)
            {
                // A non-Phantom role leaves the clip null on return; Tocar then warns and plays
                // nothing.
                if (sumiu) clip = role.UseSound;                            // some
                else
                {
                    var ph = role.TryCast<PhantomRole>();
                    if (ph != null) clip = ph.appearSound;                   // volta
                }
            }
            VarrerBoneco(a);
            // When far away, the game's effect is muted for 14 frames. When near, the recreation
            // waits 12 frames and is dropped if the game's clip is playing by then.
            try { CalarEfeitoSeLonge(a, a.Pc.transform.position, sumiu ? "espectro some" : "espectro volta", 14); }
            catch { }
            Tocar(sumiu ? "espectro some" : "espectro volta", clip, a.Pc.transform.position,
                1f, false, true, 12);
        }
        catch (Exception e)
        {
            Plugin.Avisar("[replay] som espectro: " + e.Message);
        }
    }

    /// <summary>O stinger de <b>chamar reunião</b> (corpo = relatório, botão = emergência).
    /// Som global, com o volume do próprio stinger.</summary>
    public static void Reuniao(bool corpo)
    {
        try
        {
            ShipStatus nave = ShipStatus.Instance;
            if (nave == null) return;
            MeetingCalledAnimation ovl = corpo ? nave.ReportOverlay : nave.EmergencyOverlay;
            if (ovl == null) return;
            Tocar(corpo ? "reunião (corpo)" : "reunião (botão)", ovl.Stinger,
                Vector2.zero, Mathf.Clamp01(ovl.StingerVolume > 0.01f ? ovl.StingerVolume : 1f),
                true, true);
        }
        catch (Exception e)
        {
            Plugin.Avisar("[replay] som reunião: " + e.Message);
        }
    }

    /// <summary>O som da porta <b>abrindo/fechando</b> (<c>PlainDoor</c> ou
    /// <c>MushroomWallDoor</c>), na posição da porta.</summary>
    public static void Porta(OpenableDoor porta, bool abriu)
    {
        if (porta == null) return;
        try
        {
            AudioClip clip = null;
            var p = porta.TryCast<PlainDoor>();
            if (p != null) clip = abriu ? p.OpenSound : p.CloseSound;
            else
            {
                var m = porta.TryCast<MushroomWallDoor>();
                if (m != null) clip = abriu ? m.openSound : m.closeSound;
            }
            // Doors of neither type return without the warning Tocar would give.
            if (clip == null) return;
            Tocar(abriu ? "porta abre" : "porta fecha", clip, porta.transform.position, 1f, false, true);
        }
        catch (Exception e)
        {
            Plugin.Avisar("[replay] som porta: " + e.Message);
        }
    }

    /// <summary>O som da <b>sabotagem</b>: o <c>SabotageSound</c> da nave, global.</summary>
    public static void Sabotagem(string sistema)
    {
        try
        {
            ShipStatus nave = ShipStatus.Instance;
            if (nave == null) return;
            Tocar("sabotagem " + sistema, nave.SabotageSound, Vector2.zero,
                1f, true, true);
        }
        catch (Exception e)
        {
            Plugin.Avisar("[replay] som sabotagem: " + e.Message);
        }
    }

    /// <summary>O som de <b>tarefa concluída</b>: o <c>TaskCompleteSound</c> do
    /// <c>HudManager</c>, global. Só quando a visão é a do próprio ator, e sem checar se o
    /// jogo já tocou.</summary>
    public static void Tarefa(Palco.Ator a)
    {
        // Plays only while following this actor's own view, never with the free camera. It is not
        // deduplicated against the game.
        if (a == null || Olhos.Livre || Olhos.Pov != a.Id) return;
        try
        {
            if (!HudManager.InstanceExists) return;
            Tocar("tarefa", HudManager.Instance.TaskCompleteSound, Vector2.zero, 1f, true, false);
        }
        catch (Exception e)
        {
            Plugin.Avisar("[replay] som tarefa: " + e.Message);
        }
    }

    /// <summary>Calar tudo — seek/fim/troca de partida. Cancela o que estava agendado,
    /// silencia a recriação por <paramref name="silencio"/> segundos e para os sons que o
    /// replay tocou, os do jogo e os das portas.</summary>
    public static void PararTudo(float silencio = 0.35f)
    {
        // Pending sounds are cleared first, so nothing queued before a seek plays after it.
        _pendentes.Clear();
        // The silence window is set even if SoundManager is missing and the method returns early.
        _silencioAte = Time.unscaledTime + silencio;
        try
        {
            SoundManager sm = SoundManager.Instance;
            if (sm == null) return;
            // Todo som que o replay tocou na sessão.
            foreach (AudioClip c in _tocados) try { if (c != null) sm.StopSound(c); } catch { }
            CalarDoJogo(sm);
            ShipStatus nave = ShipStatus.Instance;
            if (nave != null && nave.AllDoors != null)
            {
                // Clips shared by many doors are stopped once.
                var feitos = new HashSet<IntPtr>();
                foreach (OpenableDoor porta in nave.AllDoors)
                {
                    if (porta == null) continue;
                    try
                    {
                        var pd = porta.TryCast<PlainDoor>();
                        if (pd != null)
                        {
                            Parar(sm, pd.OpenSound, feitos);
                            Parar(sm, pd.CloseSound, feitos);
                            continue;
                        }
                        var md = porta.TryCast<MushroomWallDoor>();
                        if (md != null)
                        {
                            Parar(sm, md.openSound, feitos);
                            Parar(sm, md.closeSound, feitos);
                        }
                    }
                    catch { }
                }
            }
        }
        catch (Exception e) { Plugin.Avisar("[replay] calar sons: " + e.Message); }
    }

    /// <summary>Para o clipe no <c>SoundManager</c>, uma vez só por clipe.</summary>
    private static void Parar(SoundManager sm, AudioClip c, HashSet<IntPtr> feitos)
    {
        // HashSet.Add returns false for a clip already stopped in this pass.
        if (c == null || !feitos.Add(c.Pointer)) return;
        try { sm.StopSound(c); } catch { }
    }

    /// <summary>Para os clipes que o jogo toca (duto, sabotagem, reunião, tarefa, víbora,
    /// kill e papéis) e as fontes tocando nos bonecos.</summary>
    private static void CalarDoJogo(SoundManager sm)
    {
        var feitos = new HashSet<IntPtr>();
        try
        {
            ShipStatus nave = ShipStatus.Instance;
            if (nave != null)
            {
                Parar(sm, nave.VentEnterSound, feitos);
                Parar(sm, nave.VentExitSound, feitos);
                try
                {
                    if (nave.VentMoveSounds != null)
                        foreach (AudioClip c in nave.VentMoveSounds) Parar(sm, c, feitos);
                }
                catch { }
                Parar(sm, nave.SabotageSound, feitos);
                try { if (nave.ReportOverlay != null) Parar(sm, nave.ReportOverlay.Stinger, feitos); } catch { }
                try { if (nave.EmergencyOverlay != null) Parar(sm, nave.EmergencyOverlay.Stinger, feitos); } catch { }
            }
        }
        catch { }
        try
        {
            if (HudManager.InstanceExists) Parar(sm, HudManager.Instance.TaskCompleteSound, feitos);
        }
        catch { }
        try { ReuniaoNativa.CalarSons(sm); } catch { }
        try
        {
            foreach (ViperDeadBody v in UnityEngine.Object.FindObjectsOfType<ViperDeadBody>(true))
                if (v != null) Parar(sm, v.acidSplashSFX, feitos);
        }
        catch { }
        foreach (Palco.Ator ator in Palco.Lista)
        {
            PlayerControl pc = ator.Pc;
            if (pc == null) continue;
            try { Parar(sm, pc.KillSfx, feitos); } catch { }
            try
            {
                RoleBehaviour role = pc.Data != null ? pc.Data.Role : null;
                if (role != null)
                {
                    Parar(sm, role.UseSound, feitos);
                    var ph = role.TryCast<PhantomRole>();
                    if (ph != null) Parar(sm, ph.appearSound, feitos);
                }
            }
            catch { }
            try
            {
                foreach (AudioSource fonte in pc.GetComponentsInChildren<AudioSource>(true))
                {
                    if (fonte != null && fonte.isPlaying)
                    {
                        // Any playing source under a character is stopped, not only known effect
                        // clips.
                        fonte.Stop();
                        _caladosDoJogo++;
                    }
                }
            }
            catch { }
        }
    }

    /// <summary>Por quadro: toca os pendentes que chegaram na vez (se o jogo não tocou),
    /// ajusta o volume das fontes dos bonecos, mantém calados os efeitos de longe, roda o
    /// censo e a cada 30 s registra o resumo.</summary>
    public static void Tick()
    {
        if (_pendentes.Count > 0)
        {
            // The loop iterates backwards because entries are removed in place.
            for (int i = _pendentes.Count - 1; i >= 0; i--)
            {
                Pendente p = _pendentes[i];
                if (Time.frameCount < p.Quadro) continue;
                // The entry is removed before it runs, so each pending sound is attempted at most
                // once, even if Tocar throws.
                _pendentes.RemoveAt(i);
                bool jogoTocou = false;
                // A check that throws counts as "not played", so the sound is recreated.
                try { jogoTocou = p.JogoJaTocou != null && p.JogoJaTocou(); } catch { }
                if (jogoTocou)
                {
                    _pulouJogo++;
                    if (p.Nome == "kill" && _killConferidaNoLog < 5)
                    {
                        _killConferidaNoLog++;
                        Plugin.Registro.LogInfo("[replay] som da kill NÃO tocado por mim: o KillSfx já estava tocando na cena (o jogo tocou ou era a kill anterior)");
                    }
                }
                else
                {
                    try { p.Tocar(); }
                    catch (Exception e) { Plugin.Avisar("[replay] som " + p.Nome + ": " + e.Message); }
                }
            }
        }
        try { CuidarDasFontes(); }
        catch (Exception e) { Plugin.Avisar("[replay] volume dos bonecos: " + e.Message); }
        if (_calar.Count > 0)
        {
            try { CuidarDosCalados(); } catch { }
        }
        try { Censo(); } catch { }
        if (Time.unscaledTime >= _proximoResumo)
        {
            _proximoResumo = Time.unscaledTime + 30f;
            // Logs only if some counter moved. The counters reset every 30 s either way.
            if (_tocou + _pulouJogo + _pulouInvisivel + _pulouRajada + _caladosDoJogo + _fontesAbaixadas + _fontesCaladas > 0)
            {
                Plugin.Registro.LogInfo("[replay] sons (30 s): toquei " + _tocou.ToString()
                    + " · o jogo já tocava " + _pulouJogo.ToString()
                    + " · fora da visão " + _pulouInvisivel.ToString()
                    + " · rajada/pulo " + _pulouRajada.ToString()
                    + " · fontes do jogo caladas nos bonecos no pulo " + _caladosDoJogo.ToString()
                    + " · sons do jogo nos bonecos: " + _fontesAbaixadas.ToString() + " abaixado(s), "
                    + _fontesCaladas.ToString() + " mudo(s) por distância ("
                    + _listaFontes.Count.ToString() + " fonte(s) conhecida(s))");
            }
            _tocou = _pulouJogo = _pulouInvisivel = _pulouRajada = _caladosDoJogo = _fontesAbaixadas = _fontesCaladas = 0;
        }
    }

    /// <summary>Esquece o estado da sessão e devolve o volume original às fontes.</summary>
    public static void Esquecer()
    {
        _pendentes.Clear();
        _ultimaVez.Clear();
        _tocados.Clear();
        _killsNoLog = 0;
        _killConferidaNoLog = 0;
        DevolverFontes();
        _calar.Clear();
        _censoAte = -1f;
    }

    private static bool Pode(string nome, Vector2 onde, out float volume, bool global = false)
    {
        volume = 0f;
        if (Tocador.Saindo) return false;
        // Sounds during the post-seek silence count as burst skips; exiting counts nothing.
        if (Time.unscaledTime < _silencioAte)
        {
            _pulouRajada++;
            return false;
        }
        // Global sounds ignore distance and play at factor 1.
        if (global)
        {
            volume = 1f;
            return true;
        }
        if (!Ouve(onde, out volume))
        {
            _pulouInvisivel++;
            return false;
        }
        return true;
    }

    /// <summary>Toca já (sem conferir) ou agenda para daqui a <paramref name="esperaQuadros"/>
    /// quadros, pulando se o jogo já estiver tocando o mesmo clipe.</summary>
    private static void Tocar(string nome, AudioClip clip, Vector2 onde, float volumeBase, bool global, bool conferirJogo, int esperaQuadros = 1)
    {
        float vol;
        if (clip == null)
        {
            Plugin.Avisar("[replay] som " + nome + ": o jogo não tem o clipe aqui");
            return;
        }
        if (!Pode(nome, onde, out vol, global)) return;
        vol *= volumeBase;
        // Without the game check, the sound plays at once and no frame delay applies.
        if (!conferirJogo)
        {
            TocarJa(nome, clip, vol);
            return;
        }
        AudioClip c = clip;
        _pendentes.Add(new Pendente
        {
            Quadro = Time.frameCount + Mathf.Max(1, esperaQuadros),
            Nome = nome,
            JogoJaTocou = () => JogoTocando(c),
            Tocar = () => TocarJa(nome, c, vol),
        });
    }

    /// <summary>O clipe está tocando no <c>SoundManager</c> ou em alguma fonte da cena?</summary>
    private static bool JogoTocando(AudioClip clip)
    {
        // A null clip counts as not playing.
        if (clip == null) return false;
        try
        {
            SoundManager sm = SoundManager.Instance;
            if (sm != null && sm.SoundIsPlaying(clip)) return true;
        }
        catch { }
        try
        {
            IntPtr alvo = clip.Pointer;
            // Clips are compared by native pointer, because separate wrappers can refer to the
            // same clip. Only active objects are scanned, and every playing source in the scene is
            // walked on each check.
            foreach (AudioSource fonte in UnityEngine.Object.FindObjectsOfType<AudioSource>())
            {
                if (fonte == null || !fonte.isPlaying) continue;
                AudioClip tocando = fonte.clip;
                if (tocando != null && tocando.Pointer == alvo) return true;
            }
        }
        catch { }
        return false;
    }

    /// <summary>Toca pelo canal de efeitos do jogo; o mesmo clipe não repete em menos de
    /// 0,15 s.</summary>
    private static void TocarJa(string nome, AudioClip clip, float volume)
    {
        if (clip == null) return;
        SoundManager sm = SoundManager.Instance;
        if (sm == null) return;
        float agora = Time.unscaledTime;
        // Each clip is throttled by its native pointer. Two kills with the same clip at 10.00 s
        // and 10.10 s play once, and the second counts as a burst skip. Entries persist until
        // Esquecer.
        if (_ultimaVez.TryGetValue(clip.Pointer, out float ultima) && agora - ultima < 0.15f)
        {
            _pulouRajada++;
            return;
        }
        _ultimaVez[clip.Pointer] = agora;
        // The volume is the base times the distance factor, clamped to 0..1. Example: a kill at
        // factor 0.58 times 0.8 plays at about 0.46.
        sm.PlaySound(clip, false, Mathf.Clamp01(volume), sm.sfxMixer);
        if (nome == "kill" && _killConferidaNoLog < 5)
        {
            _killConferidaNoLog++;
            Plugin.Registro.LogInfo("[replay] som da kill TOCADO (clipe " + clip.name + ", volume "
                + Mathf.Clamp01(volume).ToString("0.00") + ", canal de efeitos do jogo)");
        }
        // At most 64 distinct clips are remembered, oldest dropped first, so PararTudo stops only
        // those.
        if (!_tocados.Contains(clip))
        {
            _tocados.Add(clip);
            if (_tocados.Count > 64) _tocados.RemoveAt(0);
        }
        _tocou++;
    }

    /// <summary>O som em <paramref name="onde"/> chega ao ouvido? E com que volume.</summary>
    public static bool Ouve(Vector2 onde, out float volume)
    {
        volume = 1f;
        try
        {
            if (!Escuta(out Vector2 centro, out float raio, out _)) return true;
            return PelaDistancia(Vector2.Distance(onde, centro), raio, out volume);
        }
        catch
        {
            return true;
        }
    }

    /// <summary>Inteiro até meio raio, cai até 0,45 na borda e some além de 1,15 raio.</summary>
    private static bool PelaDistancia(float d, float raio, out float volume)
    {
        volume = 1f;
        if (d > raio * 1.15f)
        {
            volume = 0f;
            return false;
        }
        // The ramp runs from half the radius to 1.15 radii, so the volume reaches 0.45 only at the
        // cutoff, not at the radius itself. With radius 4: up to 2 the volume is 1; at 4 it is 1 -
        // 0.55 × (2 / 2.6) ≈ 0.58; at 4.6 it is 0.45; beyond 4.6 the sound is silent.
        volume = d <= raio * 0.5f ? 1f : Mathf.Lerp(1f, 0.45f, (d - raio * 0.5f) / (raio * 0.65f));
        return true;
    }

    /// <summary>Onde está o ouvido e qual o raio: a visão do ator seguido (de fantasma, a da
    /// nave inteira) ou, na câmera livre, o centro da câmera.</summary>
    private static bool Escuta(out Vector2 centro, out float raio, out string modo)
    {
        centro = Vector2.zero;
        raio = 3.5f;
        modo = "?";
        Palco.Ator pov = Olhos.Livre ? null : Palco.Achar(Olhos.Pov);
        if (pov != null && pov.Pc != null)
        {
            try
            {
                PlayerControl local = PlayerControl.LocalPlayer;
                // The radius comes from the local player's light view distance when it exceeds
                // 0.1; otherwise it is 3.5.
                if (local != null && local.lightSource != null && local.lightSource.viewDistance > 0.1f)
                    raio = local.lightSource.viewDistance;
            }
            catch { }
            // A dead viewpoint hears at least the ship's maximum light radius, then at least 3.
            if (pov.Morto) raio = Mathf.Max(raio, MaxDaNave());
            raio = Mathf.Max(raio, 3f);
            centro = pov.Pc.transform.position;
            modo = pov.Morto ? "visão de fantasma" : "visão";
            return true;
        }
        Camera cam;
        try { cam = CameraDoMundo.Atual; }
        catch { cam = null; }
        // If CameraDoMundo has no camera or throws, Camera.main is used. If neither exists, there
        // is no ear.
        if (cam == null) cam = Camera.main;
        if (cam == null) return false;
        centro = cam.transform.position;
        raio = Mathf.Max(RaioDaPartida(), RaioDaTela(cam), 3f);
        modo = "câmera livre";
        return true;
    }

    private static float RaioDaTela(Camera cam)
    {
        try
        {
            float meiaAltura = cam.orthographic ? cam.orthographicSize : ZOOM_DA_ESCUTA;
            // Aspects outside 0.1..10 are replaced by 16/9.
            float aspecto = cam.aspect > 0.1f && cam.aspect < 10f ? cam.aspect : 16f / 9f;
            // Half-height times sqrt(1 + aspect²) is half the screen diagonal. Dividing by 1.15
            // puts the silence cutoff in PelaDistancia at the screen corner. Example:
            // orthographicSize 3 at 16:9 gives 3 × 2.04 / 1.15 ≈ 5.32.
            return Mathf.Min(meiaAltura, ZOOM_DA_ESCUTA) * Mathf.Sqrt(1f + aspecto * aspecto) / 1.15f;
        }
        catch
        {
            return 0f;
        }
    }

    private static float MaxDaNave()
    {
        float raio = 5f;
        try
        {
            ShipStatus nave = ShipStatus.Instance;
            // MaxLightRadius is used only inside 0.1..100; otherwise it is 5.
            if (nave != null && nave.MaxLightRadius > 0.1f && nave.MaxLightRadius < 100f)
                raio = nave.MaxLightRadius;
        }
        catch { }
        return raio;
    }

    private static float RaioDaPartida()
    {
        float mult = 1f;
        try
        {
            Gravacao g = Tocador.G;
            if (g != null) mult = g.Opcao("CrewLightMod", 1f);
        }
        catch { }
        // The negated comparison also rejects NaN. Multipliers outside 0.01..10 fall back to 1.
        if (!(mult > 0.01f) || mult > 10f) mult = 1f;
        return MaxDaNave() * mult;
    }

    /// <summary>Registra as fontes de áudio do boneco que ainda não conhecia.</summary>
    private static void VarrerBoneco(Palco.Ator a)
    {
        if (a == null || a.Pc == null) return;
        try
        {
            foreach (AudioSource src in a.Pc.GetComponentsInChildren<AudioSource>(true))
            {
                if (src == null) continue;
                IntPtr chave = src.Pointer;
                if (_fontes.ContainsKey(chave)) continue;
                var fonte = new Fonte { Src = src, Dono = a, Base = src.volume };
                _fontes[chave] = fonte;
                _listaFontes.Add(fonte);
            }
        }
        catch { }
    }

    /// <summary>Roda <see cref="CuidarDasFontesAgora"/> medindo o custo; a cada 60 s
    /// registra a média e o pior quadro.</summary>
    private static void CuidarDasFontes()
    {
        _relogioFontes.Restart();
        try
        {
            CuidarDasFontesAgora();
        }
        finally
        {
            _relogioFontes.Stop();
            double ms = _relogioFontes.Elapsed.TotalMilliseconds;
            _custoSomaMs += ms;
            _custoQuadros++;
            if (ms > _custoPiorMs) _custoPiorMs = ms;
            if (_listaFontes.Count > _custoMaisFontes) _custoMaisFontes = _listaFontes.Count;
            float agora = Time.unscaledTime;
            if (_custoLogarEm < 0f)
            {
                _custoLogarEm = agora + 60f;
            }
            else if (agora >= _custoLogarEm)
            {
                _custoLogarEm = agora + 60f;
                if (_custoMaisFontes > 0)
                {
                    Plugin.Registro.LogInfo("[replay] som por distância: custo médio "
                        + (_custoSomaMs / Math.Max(1, _custoQuadros)).ToString("0.000", CultureInfo.InvariantCulture)
                        + " ms/quadro, pior " + _custoPiorMs.ToString("0.00", CultureInfo.InvariantCulture)
                        + " ms, até " + _custoMaisFontes.ToString() + " fontes, "
                        + Palco.Lista.Count.ToString() + " bonecos (" + _custoQuadros.ToString() + " quadros)");
                }
                _custoSomaMs = 0d;
                _custoPiorMs = 0d;
                _custoQuadros = 0;
                _custoMaisFontes = 0;
            }
        }
    }

    /// <summary>Varre alguns bonecos por quadro e ajusta o volume de cada fonte tocando pela
    /// distância até o ouvido. Se o próprio jogo mudou o volume, ele vira a nova base.</summary>
    private static void CuidarDasFontesAgora()
    {
        List<Palco.Ator> atores = Palco.Lista;
        // With more than 30 actors, one is scanned per frame; otherwise four. Example: 10 actors
        // at four per frame are each rescanned every 3 frames.
        int porQuadro = atores.Count > 30 ? 1 : VARRER_POR_QUADRO;
        if (atores.Count > 0)
        {
            for (int i = 0; i < porQuadro && i < atores.Count; i++)
            {
                // The index wraps here, which also covers a list that shrank since the last frame.
                if (_varrerIdx >= atores.Count) _varrerIdx = 0;
                VarrerBoneco(atores[_varrerIdx++]);
            }
        }
        if (_listaFontes.Count == 0) return;
        bool temOuvido;
        Vector2 centro;
        float raio;
        try
        {
            temOuvido = Escuta(out centro, out raio, out _);
        }
        catch
        {
            return;
        }
        // The loop runs backwards because Tirar removes index i.
        for (int i = _listaFontes.Count - 1; i >= 0; i--)
        {
            Fonte f = _listaFontes[i];
            bool tocando;
            try
            {
                if (f.Src == null || f.Dono == null || f.Dono.Pc == null)
                {
                    Tirar(i);
                    continue;
                }
                tocando = f.Src.isPlaying;
            }
            catch
            {
                Tirar(i);
                continue;
            }
            if (!tocando) continue;
            try
            {
                float atual = f.Src.volume;
                // If the volume no longer matches what the replay last wrote, the game changed it,
                // and that value becomes the new base. On the first visit (Escrito < 0), the
                // current volume is taken as the base.
                if (f.Escrito < 0f || Mathf.Abs(atual - f.Escrito) > 0.001f) f.Base = atual;
                float fator = 1f;
                // Without an ear, PelaDistancia is never called, so the factor stays 1 and the
                // source keeps its base volume. Out of range, the source is muted to 0.
                float alvo = !temOuvido
                    || PelaDistancia(Vector2.Distance(f.Dono.Pc.transform.position, centro), raio, out fator)
                    ? f.Base * fator : 0f;
                // Writes and counters happen only on a change larger than 0.001, the same
                // tolerance used at 820.
                if (Mathf.Abs(atual - alvo) > 0.001f)
                {
                    f.Src.volume = alvo;
                    if (alvo <= 0f) _fontesCaladas++;
                    else if (alvo < f.Base - 0.001f) _fontesAbaixadas++;
                }
                // Escrito is recorded even when nothing was written, so the comparison at the top
                // of the next pass holds while the volume is already on target.
                f.Escrito = alvo;
            }
            catch { }
        }
    }

    private static void Tirar(int i)
    {
        Fonte f = _listaFontes[i];
        _listaFontes.RemoveAt(i);
        try
        {
            if (f.Src != null) _fontes.Remove(f.Src.Pointer);
        }
        catch { }
    }

    /// <summary>Devolve o volume original às fontes que ainda estão com o volume escrito
    /// pelo replay.</summary>
    private static void DevolverFontes()
    {
        foreach (Fonte f in _listaFontes)
        {
            try
            {
                // A source is restored only while it still holds the volume the replay wrote. If
                // the game has changed it since, the game's value is kept.
                if (f.Src != null && f.Escrito >= 0f && Mathf.Abs(f.Src.volume - f.Escrito) < 0.001f)
                    f.Src.volume = f.Base;
            }
            catch { }
        }
        // The maps are cleared, so the next session registers sources from scratch.
        _listaFontes.Clear();
        _fontes.Clear();
        _varrerIdx = 0;
    }

    /// <summary>Se o som em <paramref name="onde"/> não chega ao ouvido, cala os efeitos do
    /// boneco agora e pelos próximos <paramref name="quadros"/> quadros. Devolve se ouve.</summary>
    private static bool CalarEfeitoSeLonge(Palco.Ator a, Vector2 onde, string nome, int quadros)
    {
        // The sources are registered whether or not the sound is heard, so the per-frame volume
        // pass covers them.
        bool ouve = Ouve(onde, out _);
        VarrerBoneco(a);
        if (ouve) return true;
        CalarEfeitosDe(a);
        // Muting lasts through frame AteQuadro inclusive, because removal uses ">". Called at
        // frame 100 with 4 frames, frames 101 to 104 are still checked.
        _calar.Add(new Calar { Dono = a, Onde = onde, AteQuadro = Time.frameCount + quadros, Nome = nome });
        return false;
    }

    private static void CalarEfeitosDe(Palco.Ator a)
    {
        if (a == null || a.Pc == null) return;
        SoundManager sm = null;
        try { sm = SoundManager.Instance; } catch { }
        try
        {
            foreach (RoleEffectAnimation efeito in a.Pc.GetComponentsInChildren<RoleEffectAnimation>(true))
            {
                if (efeito == null) continue;
                try
                {
                    if (efeito.AudioSource != null && efeito.AudioSource.isPlaying)
                    {
                        efeito.AudioSource.Stop();
                        _fontesCaladas++;
                    }
                }
                catch { }
                try
                {
                    if (sm != null && efeito.UseSound != null && sm.SoundIsPlaying(efeito.UseSound))
                    {
                        sm.StopSound(efeito.UseSound);
                        _fontesCaladas++;
                    }
                }
                catch { }
            }
        }
        catch { }
    }

    private static void CuidarDosCalados()
    {
        for (int i = _calar.Count - 1; i >= 0; i--)
        {
            Calar c = _calar[i];
            if (Time.frameCount > c.AteQuadro)
            {
                _calar.RemoveAt(i);
                continue;
            }
            // Audibility is re-evaluated at the stored position each frame. If the ear has come
            // close, muting stops, but the entry stays until it expires.
            if (!Ouve(c.Onde, out _)) CalarEfeitosDe(c.Dono);
        }
    }

    /// <summary>O escudo que o jogo toca na vítima: cala se longe. Devolve se ouve.</summary>
    public static bool EscudoDoJogo(Palco.Ator vitima, Vector2 onde)
    {
        if (vitima == null || vitima.Pc == null) return false;
        try
        {
            return CalarEfeitoSeLonge(vitima, onde, "escudo", 4);
        }
        catch (Exception e)
        {
            Plugin.Avisar("[replay] som do escudo: " + e.Message);
            // On an exception, the shield is treated as audible, so nothing is muted.
            return true;
        }
    }

    private static string N1(float v) => v.ToString("0.0", CultureInfo.InvariantCulture);

    private static string N2(float v) => v.ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>Lê uma vez a opção <c>[Replay] CensoDeSons</c> da configuração do plugin.</summary>
    private static void LerCensoCfg()
    {
        // The config is read once per run. _censoLido is set before the try, so a failed read
        // leaves the census off for good.
        if (_censoLido) return;
        _censoLido = true;
        try
        {
            var plugins = IL2CPPChainloader.Instance != null ? IL2CPPChainloader.Instance.Plugins : null;
            BasePlugin plugin = plugins != null && plugins.TryGetValue("com.belreren.replay", out PluginInfo info) && info != null
                ? info.Instance as BasePlugin : null;
            if (plugin == null || plugin.Config == null) return;
            _censoLigado = plugin.Config.Bind("Replay", "CensoDeSons", false,
                "true = por 30 s a partir do começo do replay e de cada pulo da linha do tempo, o log (LogOutput.log) lista cada som que começou a tocar: clipe, posição, distância até a sua visão e se ele foi ouvido. Pra descobrir qual som escapa de longe. Desligado não custa nada.").Value;
            if (_censoLigado)
                Plugin.Registro.LogInfo("[replay] censo de sons LIGADO ([Replay] CensoDeSons): 30 s de log a cada começo/pulo");
        }
        catch (Exception e)
        {
            Plugin.Registro.LogWarning("[replay] censo de sons, config: " + e.Message + " — fica desligado");
        }
    }

    /// <summary>Abre (ou estica) a janela de 30 s do censo, se ligado.</summary>
    public static void ArmarCenso(string porque)
    {
        LerCensoCfg();
        if (!_censoLigado) return;
        // A running window is extended to 30 s from now without resetting its line count or seen
        // set.
        bool nova = Time.unscaledTime > _censoAte;
        _censoAte = Time.unscaledTime + 30f;
        if (nova)
        {
            _censoLinhas = 0;
            _censoTocando.Clear();
            Plugin.Registro.LogInfo("[replay] censo de sons: 30 s a partir de agora (" + porque + ")");
        }
    }

    /// <summary>A cada 0,1 s, registra cada fonte da cena que começou a tocar.</summary>
    private static void Censo()
    {
        // A value of -1 means no census window is open.
        if (_censoAte < 0f) return;
        float agora = Time.unscaledTime;
        if (agora > _censoAte)
        {
            Plugin.Registro.LogInfo("[replay] censo de sons: janela fechada (" + _censoLinhas.ToString() + " som(ns) listado(s))");
            _censoAte = -1f;
            return;
        }
        // Sampling is throttled to every 0.1 s.
        if (agora < _censoProx) return;
        _censoProx = agora + 0.1f;
        bool temOuvido = Escuta(out Vector2 ouvido, out float raio, out string modo);
        var tocandoAgora = new HashSet<IntPtr>();
        try
        {
            foreach (AudioSource src in UnityEngine.Object.FindObjectsOfType<AudioSource>())
            {
                if (src == null || !src.isPlaying) continue;
                IntPtr chave = src.Pointer;
                tocandoAgora.Add(chave);
                // A source still playing since the last sample is not listed again. A window lists
                // at most 150 sounds.
                if (_censoTocando.Contains(chave) || _censoLinhas >= CENSO_MAX_LINHAS) continue;
                _censoLinhas++;
                Vector2 pos = src.transform.position;
                // An owner is known only for sources already registered in _fontes.
                string dono = _fontes.TryGetValue(chave, out Fonte f) && f.Dono != null && f.Dono.P != null
                    ? "boneco " + f.Dono.P.Nome : "fora do palco";
                string clipe = "?";
                try { clipe = src.clip != null ? src.clip.name : "(sem clipe)"; } catch { }
                bool ouve = Ouve(pos, out float vol);
                Plugin.Registro.LogInfo("[replay] censo de sons: " + clipe + " · " + dono
                    + " · em (" + N1(pos.x) + "; " + N1(pos.y) + ")"
                    + (temOuvido ? " · " + N1(Vector2.Distance(pos, ouvido)) + " do ouvido (" + modo + ", raio " + N1(raio) + ")" : " · sem ouvido")
                    + " · volume " + N2(src.volume) + (src.loop ? " · loop" : "")
                    + " · escuta: " + (ouve ? "ouve " + N2(vol) : "longe")
                    + " · " + Gravacao.Relogio(Tocador.T));
            }
        }
        catch { }
        // The seen set is replaced with the current one, so a source that stops and starts again
        // is listed anew.
        _censoTocando = tocandoAgora;
    }

    private sealed class Pendente
    {
        /// <summary>
        /// The frame on or after which Tick decides whether to play.
        /// </summary>
        public int Quadro;
        public Func<bool> JogoJaTocou;
        public Action Tocar;
        public string Nome;
    }

    private sealed class Fonte
    {
        public AudioSource Src;
        public Palco.Ator Dono;
        /// <summary>
        /// The volume the game wants for this source; the distance factor scales it.
        /// </summary>
        public float Base;
        /// <summary>
        /// -1 means the replay has never written this source's volume.
        /// </summary>
        public float Escrito = -1f;
    }

    private sealed class Calar
    {
        public Palco.Ator Dono;
        public Vector2 Onde;
        /// <summary>
        /// The last frame on which the effect is re-muted.
        /// </summary>
        public int AteQuadro;
        public string Nome;
    }
}
