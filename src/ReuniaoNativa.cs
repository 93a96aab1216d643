using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PribeTia;

/// <summary>
/// A reunião do replay na tela de reunião do próprio jogo: quando o tempo entra numa reunião
/// gravada, abre o MeetingHud com quem chamou, os votos até agora e o resultado, e o chat vai pro
/// chat do jogo. O relógio do jogo não manda nela (gancho). Sem os ganchos (celular, sentinela),
/// a reunião fica no painel do replay.
/// </summary>
public static class ReuniaoNativa
{
    static bool _instalado;
    static MeetingHud _clone;
    static Ato _reuniao, _reuniaoDoChat;
    static int _falas, _votos;
    static bool _abriuOChat;

    /// <summary>CHAT ABERTO (opções do replay): o chat do jogo fica aberto durante a reunião.</summary>
    public static bool ChatAberto;

    /// <summary>A reunião nativa nunca reconstrói pausando: ela se monta de uma vez em qualquer instante.</summary>
    public static bool Reconstruindo => false;
    public static bool TelaAberta => _clone != null;
    /// <summary>A tela de reunião aberta aqui não tem ACABAR VOTAÇÃO próprio: o do replay fica desenhado.</summary>
    public static bool CloneNaTela => false;
    public static bool AcabarDisponivel => _clone != null && !_clone.Concluded;
    /// <summary>Com a reunião nativa ou o painel do replay, a reunião sempre aparece: nada força pular.</summary>
    public static bool PularForcado => false;

    public static void Instalar()
    {
        if (_instalado) return;
        if (!Recursos.GanchosDaReuniao) { Plugin.Registro.LogInfo("[replay] reunião nativa desligada aqui: a reunião fica no painel do replay"); return; }
        _instalado = Recursos.ComSentinela("reuniao", () =>
        {
            var alvo = AccessTools.Method(typeof(MeetingHud), "Update") ?? throw new MissingMethodException("MeetingHud.Update");
            new Harmony(Plugin.GUID + ".reuniao").Patch(alvo, prefix: new HarmonyMethod(AccessTools.Method(typeof(ReuniaoNativa), nameof(AntesDoRelogio))));
            Plugin.Registro.LogInfo("[replay] gancho ok: MeetingHud.Update (o relógio da reunião do replay é o da gravação)");
        });
    }

    static bool AntesDoRelogio(MeetingHud __instance) => _clone == null || __instance != _clone;

    public static void Esquecer()
    {
        Fechar();
        _reuniao = null;
        _reuniaoDoChat = null;
    }

    static void Fechar()
    {
        var chat = DestroyableSingleton<HudManager>.InstanceExists ? DestroyableSingleton<HudManager>.Instance.Chat : null;
        if (_abriuOChat && chat != null && chat.IsOpenOrOpening) try { chat.Toggle(); } catch { }
        _abriuOChat = false;
        if (_clone != null) try { UnityEngine.Object.Destroy(_clone.gameObject); } catch { }
        _clone = null;
    }

    /// <summary>A cada quadro do replay: abre, atualiza ou fecha a reunião na tela do jogo.</summary>
    internal static void Atualizar()
    {
        var g = Tocador.G;
        var r = Tocador.ReuniaoAgora();
        if (!_instalado || g == null || r == null || Tocador.ReuniaoEsperandoSoltar) { if (_clone != null) Fechar(); _reuniao = null; return; }
        var chat = DestroyableSingleton<HudManager>.InstanceExists ? DestroyableSingleton<HudManager>.Instance.Chat : null;
        if (!ReferenceEquals(r, _reuniao) || _clone == null)
        {
            Fechar();
            _reuniao = r;
            _clone = new GameObject("MeetingHud (replay)").AddComponent<MeetingHud>();
            _clone.Caller = IdNoJogo(r.A);
            _clone.ReportedBody = IdNoJogo(r.B);
            _clone.Emergency = r.Flag;
            _votos = 0;
            // O chat do jogo guarda o que já recebeu: as falas desta reunião entram uma vez só.
            if (!ReferenceEquals(r, _reuniaoDoChat)) { _reuniaoDoChat = r; _falas = 0; }
            Plugin.Registro.LogInfo("[replay] reunião na tela do jogo: chamada por " + g.NomeDe(r.A) + (r.B >= 0 ? ", corpo de " + g.NomeDe(r.B) : " (emergência)"));
        }
        float t = Tocador.T, fim = g.FimDaReuniao(r);
        var votos = g.Atos.Where(a => a.Tipo == TipoAto.Voto && a.A >= 0 && a.T >= r.T && a.T <= t && a.T <= fim).ToList();
        // Voltando no tempo, a tela da reunião abre de novo, sem os votos que ainda não vieram.
        if (votos.Count < _votos) { Fechar(); Atualizar(); return; }
        // Pular (253) e sem voto (255) ficam como estão; os outros viram o boneco da pessoa.
        for (; _votos < votos.Count; _votos++) _clone.CastVote(IdNoJogo(votos[_votos].A), votos[_votos].B >= 253 ? (byte)votos[_votos].B : IdNoJogo(votos[_votos].B));
        var votacao = g.VotacaoDa(r);
        bool concluida = votacao != null && t >= votacao.T;
        _clone.Concluded = concluida;
        _clone.Exiled = concluida ? IdNoJogo(votacao.Ejetado) : (byte)255;
        _clone.Tie = concluida && votacao.Empate;
        if (ChatAberto != _abriuOChat && chat != null && chat.IsOpenOrOpening != ChatAberto)
        {
            try { chat.Toggle(); _abriuOChat = ChatAberto; } catch { }
        }
        var falas = g.Atos.Where(a => a.Tipo == TipoAto.Fala && a.NaReuniao && a.T >= r.T && a.T <= t && a.T <= fim).ToList();
        for (; _falas < falas.Count; _falas++)
        {
            var f = falas[_falas];
            try { chat?.AddChat(Palco.Achar(f.A)?.Pc, f.Texto ?? ""); } catch { }
        }
    }

    // O id do boneco do jogo de quem tem este id na gravação; 255 sem ele.
    static byte IdNoJogo(int id)
    {
        var a = Palco.Achar(id);
        return a != null && a.Pc != null ? a.Pc.PlayerId : (byte)255;
    }

    /// <summary>Os sons da reunião (as sirenes) param.</summary>
    public static void CalarSons(SoundManager sm)
    {
        var nave = ShipStatus.Instance;
        if (sm == null || nave == null) return;
        foreach (var o in new[] { nave.EmergencyOverlay, nave.ReportOverlay })
            if (o != null && o.Stinger != null && sm.SoundIsPlaying(o.Stinger)) sm.StopSound(o.Stinger);
    }

    /// <summary>O botão de acabar a votação (no pé da tela), em unidades da camada com y de cima; largura 0 sem ele.</summary>
    public static Rect RetanguloAcabar => AcabarDisponivel ? new Rect(Camada.W / 2f - 120f, Camada.H - 150f, 240f, 60f) : new Rect(0, 0, 0, 0);
    public static bool MouseNoAcabar() => AcabarDisponivel && RetanguloAcabar.Contains(Camada.Mouse);
    /// <summary>O chat do jogo não fica sobre o replay: o ponteiro nunca está nele.</summary>
    public static bool MouseNoChat() => false;

    /// <summary>ACABAR: pula pro resultado da votação (ou pro fim da reunião).</summary>
    public static void AcabarVotacao()
    {
        var g = Tocador.G;
        if (g == null || _reuniao == null) return;
        var v = g.VotacaoDa(_reuniao);
        Tocador.Pular(v != null ? v.T + 0.05f : g.FimDaReuniao(_reuniao));
        Plugin.Registro.LogInfo("[replay] reunião: ACABAR A VOTAÇÃO → " + Gravacao.Relogio(Tocador.T));
    }

    /// <summary>O painel da reunião do replay (chat e votos) aparece quando a tela do jogo não está com ela.</summary>
    public static bool MostrarPainelReserva(Ato reuniao) => !TelaAberta || !ReferenceEquals(reuniao, _reuniao);
}
