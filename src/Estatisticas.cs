using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;

namespace PribeTia;

/// <summary>Vivo é o zero: a causa de quem não morreu nunca é escrita.</summary>
public enum CausaDaMorte { Vivo, Kill, Ejetado, Desconectou, Desconhecida }

/// <summary>Os números de um jogador numa partida gravada.</summary>
public sealed class EstatisticaJogador
{
    public int Id, Cor;
    public string Nome = "?";
    public string Papel = "Crewmate";
    public bool Impostor, ImpostorDeduzido;
    public float Entrou;
    public float Morte = float.NaN;
    public CausaDaMorte Causa;
    public int MortoPor = -1;
    public float TempoVivo;
    public int Kills;
    public readonly List<int> Vitimas = new();
    public int Votos, VotosEmImpostor, VotosEmInocente, Pulou, VezesEjetado;
    public int TarefasFeitas = -1, TarefasTotal = -1;
    public int Sabotagens = -1;
    public int Dutos, Metamorfoses, ReunioesChamadas;
    public bool VotouEmImpostor => VotosEmImpostor > 0;
    public bool VivoNoFim => Causa == CausaDaMorte.Vivo;
}

/// <summary>
/// Todos os números de uma partida calculados a partir da gravação. Quem
/// precisa de estatística pergunta aqui — o cálculo mora num lugar só.
/// </summary>
public sealed class EstatisticaPartida
{
    public float Inicio, Fim;
    public readonly List<EstatisticaJogador> Jogadores = new();
    public int Reunioes, ReunioesPorCorpo, ReunioesDeEmergencia, Kills, Ejecoes;
    public int KillsDescartadas; // morto duas vezes: a 2ª não muda nada
    public int MortesSemAssassino;
    public readonly List<Ato> KillsValidas = new();
    public string Vencedor; // "Tripulação" | "Impostores"
    public string MotivoDaVitoria;
    public bool SabeTarefas, SabeSabotagens, ImpostoresInferidos;
    /// <summary>O lobby escondeu os papéis: quem matou estava marcado como
    /// tripulante enquanto outros estavam marcados como impostores.</summary>
    public bool PapeisEscondidos;
    /// <summary>Saiu por inferência ("tripulação venceu"/"impostores
    /// venceram") e não pelo motivo real do jogo — o título tem que dizer.</summary>
    public bool VitoriaInferida = true;
    public float Duracao => Math.Max(0, Fim - Inicio);
    private readonly Dictionary<int, EstatisticaJogador> _porId = new();
    public EstatisticaJogador Jogador(int id) => _porId.TryGetValue(id, out var j) ? j : null;
    internal void Adicionar(EstatisticaJogador j) { Jogadores.Add(j); _porId[j.Id] = j; }
}

public static class Estatisticas
{
    /// <summary>Desconto do pivô nas gravações antigas (posição fora do pé).</summary>
    public const float PE_Y = -0.36f;
    /// <summary>Duração mínima de uma sabotagem crítica pra contar como
    /// vitória dos impostores pelo replay.</summary>
    public const float SABOTAGEM_MINIMA = 25f;

    /// <summary>Memo por objeto: a partida não muda depois de gravada.</summary>
    private static readonly ConditionalWeakTable<Gravacao, EstatisticaPartida> _memo = new();

    public static EstatisticaPartida Calcular(Gravacao g)
    {
        if (g == null) return new EstatisticaPartida();
        // Checked under the lock and then computed outside it, so a slow calculation never blocks
        // readers of other recordings.
        lock (_memo) { if (_memo.TryGetValue(g, out var e0)) return e0; }
        EstatisticaPartida e;
        // Any failure still yields a result carrying only a reason, and that result is memoized as
        // well, so a recording that fails is not recomputed.
        try { e = CalcularSemMemo(g); }
        catch { e = new EstatisticaPartida { MotivoDaVitoria = "erro ao ler a partida" }; }
        // Re-checked before storing because another thread may have finished the same recording
        // meanwhile; ConditionalWeakTable.Add throws on a duplicate key, and returning the stored
        // value keeps every caller on one instance.
        lock (_memo) { if (_memo.TryGetValue(g, out var e1)) return e1; _memo.Add(g, e); }
        return e;
    }

    /// <summary>Quem está vivo num instante (mesma conta de VivosEm, por jogador).</summary>
    public static bool VivoEm(EstatisticaPartida e, int id, float t)
    {
        var j = e?.Jogador(id);
        // The 0.01 s slack counts a player as alive exactly at their entry time despite float
        // rounding; the death time itself is exclusive, so at t == Morte the player is dead.
        return j != null && t >= j.Entrou - 0.01f && (float.IsNaN(j.Morte) || t < j.Morte);
    }

    public static int VivosEm(EstatisticaPartida e, float t, bool impostores)
    {
        if (e == null) return 0;
        int n = 0;
        foreach (var j in e.Jogadores)
            if (j.Impostor == impostores && t >= j.Entrou - 0.01f &&
                (float.IsNaN(j.Morte) || t < j.Morte)) n++;
        return n;
    }

    // ---- posição no instante (no pé) -------------------------------------

    /// <summary>Posição do jogador no instante <paramref name="t"/>, com o
    /// pé já onde deve estar (gravação antiga: descontado o PE_Y). Devolve
    /// false se o jogador não está em cena (não entrou ou já saiu).
    /// Flags: bit1 no duto (vêm do quadro mais próximo).</summary>
    public static bool PeEm(Gravacao g, int id, float t,
        out float x, out float y, out int flags)
    {
        x = y = 0; flags = 0;
        if (g == null || g.T.Length == 0 || !g.Coluna.TryGetValue(id, out int c)) return false;
        int n = g.T.Length;
        int i = g.Quadro(t);
        if (i < 0) return false;
        // Clamped to the last frame; at the end of the recording i == j and the interpolation
        // branch is skipped.
        int j = Math.Min(i + 1, n - 1);
        byte fa = g.F[i, c], fb = g.F[j, c];
        bool aA = fa != Gravacao.AUSENTE, aB = fb != Gravacao.AUSENTE;
        // A frame more than 3 s away from t is treated as absent, so a gap in the recording is not
        // bridged.
        if (aA && t - g.T[i] > 3f) aA = false; // buraco na gravação
        if (aB && g.T[j] - t > 3f) aB = false;
        if (!aA && !aB) return false;
        float ax = g.X[i, c], ay = g.Y[i, c];
        float bx = g.X[j, c], by = g.Y[j, c];
        if (aA && aB && j != i)
        {
            float s0 = g.T[j] - g.T[i];
            // When both frames share a timestamp, u is 0 and frame i is used.
            float u = s0 > 1e-4f ? Math.Clamp((t - g.T[i]) / s0, 0f, 1f) : 0f;
            float ddx = bx - ax, ddy = by - ay;
            // A jump over 3 units (squared distance over 9) or the vent flag (value 2) in either
            // frame snaps to the nearer frame in time, with that frame's flags. Example: u = 0.4
            // picks frame i.
            if (ddx * ddx + ddy * ddy > 3f * 3f || ((fa | fb) & Gravacao.F_DUTO) != 0)
            {
                // Grande deslocamento ou no duto: snap ao mais próximo.
                x = u < .5f ? ax : bx;
                y = u < .5f ? ay : by;
                flags = u < .5f ? fa : fb;
            }
            else
            {
                x = ax + ddx * u; y = ay + ddy * u; flags = fa;
            }
        }
        else if (aA) { x = ax; y = ay; flags = fa; }
        else { x = bx; y = by; flags = fb; }
        if (!g.PosicaoDoPe) y = y + PE_Y; // gravação antiga: descontar o pivô
        return true;
    }

    /// <summary>Posição do ato com o mesmo desconto do pivô.</summary>
    public static void PeDoAto(Gravacao g, Ato a, out float x, out float y)
    { x = a.X; y = a.Y; if (g != null && !g.PosicaoDoPe) y = y + PE_Y; }

    // ---- regras do jogo (espelho do site) --------------------------------

    private static readonly string[] SABOTAGENS_CRITICAS =
        { "Reactor", "LifeSupp", "Laboratory", "HeliSabotage" };

    /// <summary>Sistemas que, ligados por tempo, dão a VITÓRIA aos
    /// impostores (reator, oxigênio, reator do lab, colisão do heli).</summary>
    public static bool SabotagemCritica(string sistema)
        => Array.IndexOf(SABOTAGENS_CRITICAS, sistema) >= 0;

    /// <summary>Toda nova ativação na lista de sabotagens tem um <c>Sabotage</c>
    /// autenticado correspondente perto do tempo do quadro? Se não tem, a
    /// lista estava poluída → não usar como vitória.</summary>
    public static bool TodaSabotagemTemAutor(Gravacao g)
    {
        var prev = new HashSet<string>();
        foreach (var kv in g.Sistemas)
        {
            var cur = kv.Value ?? Array.Empty<string>();
            foreach (var s in cur)
            {
                // Only systems absent from the previous snapshot are new activations; a system
                // that stays on needs no second author.
                if (string.IsNullOrEmpty(s) || prev.Contains(s)) continue;
                // Luzes piscando: essa ativação não exige autor.
                if (s == "Electrical" && Gravacao.Piscada(g, kv.Key)) continue;
                bool autentica = false;
                foreach (var ac in g.Sabotagens)
                    if (ac.Texto == s && ac.A >= 0 && Math.Abs(ac.T - kv.Key) <= 3f)
                    { autentica = true; break; }
                if (!autentica) return false;
            }
            // prev becomes exactly the current snapshot, so a system that goes off and comes back
            // on is checked again.
            prev.Clear();
            foreach (var s in cur) if (!string.IsNullOrEmpty(s)) prev.Add(s);
        }
        return true;
    }

    /// <summary>A partir de que instante o sistema está continuamente ligado
    /// até <paramref name="t"/>? NaN = não está ligado.</summary>
    public static float LigadaDesde(Gravacao g, string sistema, float t)
    {
        float ligada = float.NaN;
        if (g == null || string.IsNullOrEmpty(sistema)) return ligada;
        // Walks back from the latest snapshot at or before t and stops at the first one without
        // the system. Example: Reactor in snapshots at 20 and 30 but not at 10, t = 35 gives 20.
        for (int k = g.Sistemas.Count - 1; k >= 0; k--)
        {
            var kv = g.Sistemas[k];
            if (kv.Key > t) continue;
            if (kv.Value == null || Array.IndexOf(kv.Value, sistema) < 0) break;
            ligada = kv.Key;
        }
        return ligada;
    }

    /// <summary>Esconde-esconde: a regra de fim é outra.</summary>
    public static bool EscondeEsconde(Gravacao g)
        => g != null && (g.Modo == "HideNSeek" || g.Modo == "SeekFools");

    /// <summary>Sistema do jogo → palavra em português.</summary>
    public static string NomeDaSabotagem(string s) => s switch
    {
        "Electrical" => "luzes",
        "Reactor" => "reator",
        "Laboratory" => "reator",
        "LifeSupp" => "oxigênio",
        "Comms" => "comunicação",
        "HeliSabotage" => "colisão",
        "MushroomMixupSabotage" => "cogumelos",
        _ => string.IsNullOrEmpty(s) ? "?" : s,
    };

    private static EstatisticaPartida CalcularSemMemo(Gravacao g)
    {
        var e = new EstatisticaPartida();
        int n = g.T.Length;
        if (n == 0) return e;
        e.Inicio = g.T[0];
        e.Fim = g.Duracao;

        // ------------------------------------------------ quem e quando
        foreach (var pk in g.Gente)
        {
            if (!g.Coluna.TryGetValue(pk.Key, out int i)) continue;
            int first = -1, last = -1, death = -1;
            for (int q = 0; q < n; q++)
            {
                byte fl = g.F[q, i];
                if (fl == Gravacao.AUSENTE) continue;
                if (first < 0) first = q;
                last = q;
                // The death flag (value 4) is ignored for legacy recordings; their deaths come
                // only from acts or disconnects.
                if (death < 0 && !g.Legado && (fl & Gravacao.F_MORTO) != 0) death = q;
            }
            // A player never seen in any frame gets no entry, so Jogador returns null for that id
            // everywhere below.
            if (first < 0) continue;
            var p = pk.Value;
            var j = new EstatisticaJogador
            {
                Id = p.Id, Nome = p.Nome, Cor = p.Cor, Papel = p.Papel, Impostor = p.Imp,
                Entrou = g.T[first],
            };
            if (death >= 0) { j.Morte = g.T[death]; j.Causa = CausaDaMorte.Desconhecida; }
            else if (g.T[last] < e.Fim - 3f) { j.Morte = g.T[last]; j.Causa = CausaDaMorte.Desconectou; }
            e.Adicionar(j);
        }

        // -------- kills, reuniões, votos, ejeções, sabotagens, papéis
        var ejetCutoff = new Dictionary<int, float>(); // id → momento em que foi ejetado
        // Keeps the earliest ejection time per id, from votes first and then from ejection acts
        // when those are earlier.
        foreach (var v in g.Votacoes)
            if (v.Ejetado >= 0 && !ejetCutoff.ContainsKey(v.Ejetado))
                ejetCutoff[v.Ejetado] = v.T;
        foreach (var a in g.Atos)
            if (a.Tipo == TipoAto.Ejetado && a.A >= 0 &&
                (!ejetCutoff.TryGetValue(a.A, out var t0) || a.T < t0))
                ejetCutoff[a.A] = a.T;
        foreach (var a in g.Atos)
        {
            if (a.Tipo != TipoAto.Kill) continue;
            // Vítima já morta por kill ou ejetada antes: kill descartada.
            var v = e.Jogador(a.B);
            // Acts are taken in list order, so a second kill on the same victim, or a kill at or
            // after the victim's ejection, is discarded.
            if (v != null && (v.Causa == CausaDaMorte.Kill ||
                ejetCutoff.TryGetValue(a.B, out float te) && te <= a.T)) { e.KillsDescartadas++; continue; }
            // Killer equal to victim is a death without a killer, not a kill; a flag death already
            // recorded keeps the earlier of the two times.
            if (a.A >= 0 && a.A == a.B) { e.MortesSemAssassino++;
                if (v != null) { v.Morte = v.Causa == CausaDaMorte.Desconhecida && !float.IsNaN(v.Morte) ? Math.Min(v.Morte, a.T) : a.T; v.Causa = CausaDaMorte.Desconhecida; }
                continue; }
            e.Kills++;
            // The killer is credited even when the victim has no stats entry.
            if (e.Jogador(a.A) is { } adv) { adv.Kills++; if (a.B >= 0) adv.Vitimas.Add(a.B); }
            if (v != null) { v.Morte = a.T; v.Causa = CausaDaMorte.Kill; v.MortoPor = a.A; e.KillsValidas.Add(a); }
        }

        // papel escondido pelo lobby: delatado por matar
        bool algumMarcado = false;
        foreach (var j in e.Jogadores) if (j.Impostor) { algumMarcado = true; break; }
        // Must run after the kills and before the votes, so votes on a deduced impostor count as
        // votes on an impostor.
        foreach (var j in e.Jogadores)
        {
            if (j.Impostor || j.Kills <= 0) continue;
            j.Impostor = true; j.ImpostorDeduzido = true; e.ImpostoresInferidos = true;
            if (algumMarcado) e.PapeisEscondidos = true;
        }

        var reunioesJaContadas = new HashSet<Votacao>();
        foreach (var a in g.Atos)
        {
            if (a.Tipo != TipoAto.ReuniaoOn) continue;
            e.Reunioes++;
            if (a.B >= 0) e.ReunioesPorCorpo++;
            else if (a.Flag) e.ReunioesDeEmergencia++;
            if (e.Jogador(a.A) is { } qq) qq.ReunioesChamadas++;
            float fim = g.FimDaReuniao(a);
            var vt = g.VotacaoDa(a);

            // mapas quem→alvo: prefere os estados da votação,
            // senão colhe os votos brutos da janela
            var mapa = new Dictionary<int, int>();
            // Later entries for the same voter overwrite earlier ones, so only the last vote per
            // voter counts.
            if (vt != null && vt.Estados.Count > 0)
            {
                foreach (var kv in vt.Estados) mapa[kv[0]] = kv[1];
            }
            else foreach (var w in g.Atos)
            {
                // The window runs from meeting start to 0.5 s after its end; the break stops
                // scanning once acts pass that time.
                if (w.T < a.T) continue; if (w.T > fim + 0.5f) break;
                if (w.Tipo == TipoAto.Voto && w.A >= 0) mapa[w.A] = w.B;
            }
            foreach (var kv in mapa)
            {
                if (e.Jogador(kv.Key) is not { } vo) continue;
                int alvo = kv.Value;
                // 253 counts as a skip; negative targets and targets from 200 up count as no vote.
                if (alvo == 253) { vo.Pulou++; continue; }
                if (alvo < 0 || alvo >= 200) continue; // abandono
                // A target with no stats entry falls back to the role recorded in Gente.
                bool impo = e.Jogador(alvo) is { } vt2 ? vt2.Impostor
                    : g.Gente.TryGetValue(alvo, out var rv) && rv.Imp;
                vo.Votos++;
                if (impo) vo.VotosEmImpostor++; else vo.VotosEmInocente++;
            }
        }

        foreach (var v in g.Votacoes)
            if (v.Ejetado >= 0) { reunioesJaContadas.Add(v); Ejetar(e, v.Ejetado, v.T); }
        // An ejection act within 15 s of a vote result ejecting the same player is the same event
        // and is not applied twice.
        foreach (var a in g.Atos)
        {
            if (a.Tipo != TipoAto.Ejetado || a.A < 0) continue;
            bool ja = false;
            foreach (var v in reunioesJaContadas)
                if (v.Ejetado == a.A && Math.Abs(v.T - a.T) < 15f) { ja = true; break; }
            if (!ja) Ejetar(e, a.A, a.T);
        }

        // --------------------------------------------------- tarefas
        foreach (var j in e.Jogadores)
        {
            int[][] tarefas = null;
            // Only the last task snapshot is used.
            if (g.Tarefas.TryGetValue(j.Id, out var lst) && lst.Count > 0) tarefas = lst[^1].Value;
            if (tarefas == null) continue;
            e.SabeTarefas = true;
            // SabeTarefas is set even by impostors' lists; their own counts stay at -1.
            if (j.Impostor) continue; // tarefa que o impostor finge, não conta
            j.TarefasTotal = tarefas.Length;
            int feitas = 0;
            // An entry counts as done only if it has a third element that is nonzero.
            foreach (var ts in tarefas) if (ts.Length > 2 && ts[2] != 0) feitas++;
            j.TarefasFeitas = feitas;
        }
        if (g.TarefasFeitas.Count > 0)
        {
            e.SabeTarefas = true;
            var porAutor = new Dictionary<int, HashSet<int>>();
            foreach (var a in g.TarefasFeitas)
            {
                if (!porAutor.TryGetValue(a.A, out var conj)) porAutor[a.A] = conj = new HashSet<int>();
                conj.Add(a.B);
            }
            foreach (var j in e.Jogadores)
            {
                if (j.Impostor) continue;
                int um = porAutor.TryGetValue(j.Id, out var conj) ? conj.Count : 0;
                // The larger of the snapshot count and the distinct task ids completed wins; a
                // total that is known grows to match, and an unknown total stays -1.
                if (j.TarefasFeitas < um) j.TarefasFeitas = um;
                if (j.TarefasTotal >= 0 && j.TarefasFeitas > j.TarefasTotal) j.TarefasTotal = j.TarefasFeitas;
            }
        }

        // ------------------------------------------------ dutos e sabotagens
        if (g.Dutos.Count > 0)
        {
            foreach (var a in g.Dutos)
            {
                if (!a.Flag || a.Texto == "mover") continue;
                if (e.Jogador(a.A) is { } dj) dj.Dutos++;
            }
        }
        else foreach (var j in e.Jogadores)
        {
            // Every player here has a column, since players are added only when found in Coluna.
            // Absent frames do not reset prevND, so a gap inside one vent stay is not counted as a
            // new entry.
            int i = g.Coluna[j.Id]; bool prevND = false;
            for (int q = 0; q < n; q++)
            {
                byte fl = g.F[q, i];
                if (fl == Gravacao.AUSENTE) continue;
                bool isD = (fl & Gravacao.F_DUTO) != 0;
                if (isD && !prevND) j.Dutos++;
                prevND = isD;
            }
        }
        // Sabotage counts stay -1 (unknown) unless every activation has an author.
        e.SabeSabotagens = TodaSabotagemTemAutor(g);
        if (e.SabeSabotagens)
        {
            foreach (var j in e.Jogadores) j.Sabotagens = 0;
            foreach (var a in g.Sabotagens)
                if (e.Jogador(a.A) is { } s2) s2.Sabotagens++;
        }

        foreach (var a in g.Atos)
            if (a.Tipo == TipoAto.Metamorfo && a.B >= 0 && a.B != a.A &&
                e.Jogador(a.A) is { } mm) mm.Metamorfoses++;

        foreach (var j in e.Jogadores)
            j.TempoVivo = Math.Max(0, (float.IsNaN(j.Morte) ? e.Fim : j.Morte) - j.Entrou);

        Vencedor(g, e);
        return e;
    }

    private static void Ejetar(EstatisticaPartida e, int id, float t)
    {
        var j = e.Jogador(id); if (j == null) return;
        // A player dies once: a kill or an earlier ejection stands, while a disconnect or unknown
        // death becomes an ejection at the earlier of the two times.
        if (j.Causa is CausaDaMorte.Kill or CausaDaMorte.Ejetado) return;
        j.VezesEjetado++; e.Ejecoes++;
        j.Morte = float.IsNaN(j.Morte) ? t : Math.Min(j.Morte, t);
        j.Causa = CausaDaMorte.Ejetado;
    }

    /// <summary>Motivo de fim do jogo → palavras em português.</summary>
    public static string MotivoEmPalavras(string motivo) => motivo switch
    {
        "CrewmatesByVote" => "impostores eliminados",
        "CrewmatesByTask" => "tarefas",
        "ImpostorsByKill" => "paridade",
        "ImpostorsBySabotage" => "sabotagem",
        "ImpostorsByVote" => "paridade (votação)",
        "ImpostorDisconnect" => "impostores saíram da partida",
        "CrewmateDisconnect" => "tripulantes saíram da partida",
        "HideAndSeek_CrewmatesByTimer" => "o tempo acabou (esconde-esconde)",
        "HideAndSeek_ImpostorsByKills" => "o procurador pegou todos (esconde-esconde)",
        _ => motivo,
    };

    /// <summary>Quem venceu: primeiro o que o jogo diz (<c>R</c>), senão a
    /// paridade/inferência aproximada (convenção do jogo:
    /// paridade dá a vitória aos impostores).</summary>
    private static void Vencedor(Gravacao g, EstatisticaPartida e)
    {
        // The game's own verdict always takes precedence over any inference.
        if (g.Resultado?.ImpostoresVenceram is bool reais)
        {
            e.Vencedor = reais ? "Impostores" : "Tripulação";
            e.MotivoDaVitoria = MotivoEmPalavras(g.Resultado.Motivo);
            e.VitoriaInferida = false;
            return;
        }
        if (EscondeEsconde(g))
        { e.MotivoDaVitoria = "esconde-esconde: regra de fim diferente, não inferida"; return; }
        int impVivos = 0;
        // Counts every impostor, dead or alive; zero only means no role was recorded.
        foreach (var j in e.Jogadores) if (j.Impostor) impVivos++;
        if (impVivos == 0) { e.MotivoDaVitoria = "a gravação não diz quem era impostor"; return; }
        if (e.PapeisEscondidos)
        {
            // Papel escondido: o veredicto não sai do cálculo de paridade.
            var adv = new List<string>();
            foreach (var j in e.Jogadores) if (j.ImpostorDeduzido) adv.Add(j.Nome);
            e.MotivoDaVitoria = "papéis escondidos pelo lobby (" + string.Join(", ", adv)
                + " matou marcado de tripulante)";
            return;
        }
        if (e.ImpostoresInferidos)
        { e.MotivoDaVitoria = "papéis não gravados (impostores deduzidos pelas kills)"; return; }
        // Evaluated just after the end, so a player dying exactly at Fim counts as dead.
        float T1 = e.Fim + 0.01f;
        int vivosImp = VivosEm(e, T1, true), vivosCrew = VivosEm(e, T1, false);
        if (vivosImp == 0) { e.Vencedor = "Tripulação"; e.MotivoDaVitoria = "impostores eliminados"; return; }
        // Parity goes to the impostors. Example: 1 impostor and 1 crewmate alive.
        if (vivosImp >= vivosCrew) { e.Vencedor = "Impostores"; e.MotivoDaVitoria = "paridade"; return; }
        if (e.SabeTarefas)
        {
            bool completo = true, conhece = false;
            foreach (var j in e.Jogadores)
                if (!j.Impostor && j.TarefasTotal >= 0)
                { conhece = true; if (j.TarefasFeitas < j.TarefasTotal) { completo = false; break; } }
            // Crewmates with unknown totals are ignored, but at least one known total is required.
            if (conhece && completo) { e.Vencedor = "Tripulação"; e.MotivoDaVitoria = "tarefas"; return; }
        }
        string ligada = null; float durB = 0;
        var sis = g.SistemasEm(e.Fim);
        if (sis != null)
            foreach (var s in sis)
                if (SabotagemCritica(s))
                {
                    float lg = LigadaDesde(g, s, e.Fim);
                    // Example: Reactor on since 70 with Fim at 100 gives 30 s, at least
                    // SABOTAGEM_MINIMA, so impostors win.
                    float dur = float.IsNaN(lg) ? 0 : e.Fim - lg;
                    if (dur >= SABOTAGEM_MINIMA)
                    { e.Vencedor = "Impostores"; e.MotivoDaVitoria = "sabotagem"; return; }
                    // Keeps the longest-running critical system below the minimum, only for the
                    // message.
                    if (ligada == null || dur > durB) { ligada = s; durB = dur; }
                }
        if (ligada != null)
        { e.MotivoDaVitoria = "sabotagem (" + NomeDaSabotagem(ligada) + ") ligada há "
            + durB.ToString("0", CultureInfo.InvariantCulture)
            + " s no fim: não deu tempo de explodir (mín. "
            + SABOTAGEM_MINIMA.ToString("0", CultureInfo.InvariantCulture) + " s)"; return; }
        e.MotivoDaVitoria = (g.Terminou || g.Legado) ? "não deu pra inferir (saíram antes do fim?)" : "a gravação acabou no meio";
    }
}
