/*
 * Finds the moments of a recorded match worth opening in the replay and returns them as scored,
 * time-windowed highlights, best first. The public entry points cache one result per recording, in
 * an approximate flavour and a scene-based flavour, and both delegate to the three-argument
 * Calcular. That method filters the valid kills, runs each detector in a fixed order into a shared
 * list, clamps and boosts the candidates, sorts them, and then merges any that share a key act so
 * the higher-scored one absorbs the others. A thread-static set carries the kills that have no
 * usable location from Calcular down to PontoDaKill while one calculation runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace PribeTia;

/// <summary>
/// Os momentos que valem abrir no replay.
/// </summary>
public static class Destaques
{
    /// <summary>
    /// Seconds measured from the first kill of a group, not chained kill to kill. SabotagemEKill
    /// also uses it as the furthest a clip may reach back before the kill.
    /// </summary>
    public const float JANELA_MULTIKILL = 20f;
    /// <summary>
    /// Two kills by different killers on different victims count as a pair only when the later one
    /// comes at most this many seconds after the earlier one.
    /// </summary>
    public const float JANELA_DUPLA = 4f;
    /// <summary>
    /// The killer must enter a vent within this many seconds after the kill.
    /// </summary>
    public const float JANELA_DUTO = 6f;
    /// <summary>
    /// Minimum length in seconds of a "no limite" run. KillDaVitoria also uses it as the largest
    /// gap allowed between the final kill and the end of the match.
    /// </summary>
    public const float LIMITE_MINIMO = 25f;
    public const float JUNTOS = 8f;

    /// <summary>
    /// Number of highlights kept when callers use the cached entry points.
    /// </summary>
    public const int MAXIMO_PADRAO = 30;
    /// <summary>
    /// Below this many players, KillDaVitoria and NoLimite produce nothing.
    /// </summary>
    public const int MINIMO_DE_JOGADORES = 4;

    /// <summary>As kills que continuam contando, mas cujo lugar não serve de foco.</summary>
    [ThreadStatic]
    private static HashSet<Ato>? _semLugar;

    /// <summary>A folga depois do início da reunião em que uma kill ainda conta.</summary>
    public const float ATRASO_NA_REUNIAO = 2f;

    /// <summary>Os destaques com as testemunhas aproximadas (sem as paredes), guardados por gravação.</summary>
    public static List<Destaque> Calcular(Gravacao g)
    {
        // A null recording gives an empty list and is never cached.
        if (g == null) return [];

        // The table itself is the lock object, so both cached entry points lock the same table.
        ConditionalWeakTable<Gravacao, Memo> cache = _memo;
        lock (cache)
        {
            // A cached Aprox result is returned as the same list instance, so callers share it.
            if (_memo.TryGetValue(g, out Memo? com) && com.Aprox != null) return com.Aprox;
        }

        // The computation runs outside the lock. Two threads that miss the cache together can both
        // compute, and the one that writes last is kept.
        List<Destaque> r = Calcular(g, Testemunhas.QuemViuAproximado, MAXIMO_PADRAO);

        // GetOrCreateValue keeps any Cena result already stored for this recording and only fills
        // the Aprox slot.
        lock (cache) _memo.GetOrCreateValue(g).Aprox = r;
        return r;
    }

    /// <summary>
    /// O mesmo cálculo, mas o foco da kill vem da cena do jogo; sem a cena, cai no aproximado.
    /// </summary>
    public static List<Destaque> CalcularComCena(Gravacao g)
    {
        if (g == null) return [];

        // Without a scene the approximate result is returned and cached in Aprox, and Cena is left
        // empty for this recording.
        if (!Testemunhas.CenaDisponivel(g)) return Calcular(g);

        ConditionalWeakTable<Gravacao, Memo> cache = _memo;
        lock (cache)
        {
            if (_memo.TryGetValue(g, out Memo? com) && com.Cena != null) return com.Cena;
        }

        // The stopwatch covers only the scene calculation, which runs on the game thread within a
        // single frame.
        Stopwatch rel = Stopwatch.StartNew();
        List<Destaque> r = Calcular(g, Testemunhas.QuemViu, MAXIMO_PADRAO);
        rel.Stop();

        // The result is cached before the logging step, so an exception while logging cannot
        // prevent caching.
        lock (cache) _memo.GetOrCreateValue(g).Cena = r;

        try
        {
            // Statistics are computed again here only to get the kill and player counts for the
            // log line.
            EstatisticaPartida est = Estatisticas.Calcular(g);
            string n = $"[destaques] com a cena (thread do jogo): {est.KillsValidas.Count} kill(s), {est.Jogadores.Count} jogador(es), {rel.ElapsedMilliseconds} ms num quadro só";
            // Anything over 50 ms is logged as a warning instead of an info line.
            if (rel.ElapsedMilliseconds > 50) Plugin.Avisar(n + " — ENGASGO: o cálculo com parede precisa ir aos pedaços por quadro");
            else Plugin.Registro.LogInfo(n);
        }
        catch { }
        return r;
    }

    /// <param name="maximo">Os melhores antes da lista ser aparada.</param>
    public static List<Destaque> Calcular(Gravacao g, Func<Gravacao, Ato, VisaoDaKill>? quemViu, int maximo)
    {
        // The list is created before the try block so that a failure in any stage still returns
        // it. It is empty unless the failure happened during merging.
        List<Destaque> todos = [];
        // A recording with no frame times produces no highlights.
        if (g == null || g.T.Length == 0) return todos;

        Stopwatch relogio = Stopwatch.StartNew();
        // Holds the name of the current stage so the catch block can report where the failure
        // happened.
        string etapa = "estatísticas";
        try
        {
            EstatisticaPartida est = Estatisticas.Calcular(g);

            HashSet<Ato> semLugar = [];
            // Every kill in this list passes the basic checks. The ones that fall just inside the
            // start of a meeting are also put in semLugar.
            List<Ato> kills = KillsParaDestaque(g, est, semLugar);
            List<Ato> kasAno = [];
            // kasAno leaves out the semLugar kills. It feeds the witness, vent, sabotage and
            // disguise stages, while the multikill, pair and winning-kill stages see every kill.
            foreach (Ato k in kills) if (!semLugar.Contains(k)) kasAno.Add(k);
            List<Destaque> acima = [];

            // Set before the first detector so PontoDaKill refuses a focus point for semLugar
            // kills. The finally block clears it again.
            _semLugar = semLugar;
            etapa = "multikill";
            MultiKill(g, kills, acima);
            etapa = "dupla";
            DuplaDeImpostores(g, kills, acima);
            etapa = "testemunhas";
            // The witness stage runs only when a visibility function is supplied.
            if (quemViu != null) SemTestemunha(g, kasAno, quemViu, acima);
            etapa = "vitória";
            KillDaVitoria(g, est, kills, acima);
            etapa = "reuniões";
            Reunioes(g, est, acima);
            etapa = "duto";
            FugaPeloDuto(g, kasAno, acima);
            etapa = "sabotagem";
            SabotagemEKill(g, kasAno, acima);
            etapa = "disfarce";
            KillDisfarcado(g, est, kasAno, acima);
            etapa = "limite";
            NoLimite(g, est, acima);

            etapa = "fundir";
            foreach (Destaque d in acima)
            {
                // Each window is clamped to the match, with a minimum length of one second. For
                // example, T0 = 9 and T1 = 9.5 in a match starting at 10 becomes 10 to 11.
                d.T0 = Math.Max(est.Inicio, d.T0);
                d.T1 = Math.Min(est.Fim, Math.Max(d.T1, d.T0 + 1f));
                // Candidates that involve the player stored in g.Eu get 5 extra points, provided
                // that id is valid.
                if (g.Eu >= 0 && d.Envolvidos.Contains(g.Eu)) d.Pontos += 5;
            }
            // Sorting by score first means that, in the merge loop, the highest-scored candidate
            // for a set of acts is placed first and later ones fold into it.
            acima.Sort(Ordem);

            foreach (Destaque d in acima)
            {
                // When the recording has cuts, a highlight whose key moment falls outside every
                // cut is dropped, never merged.
                if (g.Cortes.Count > 0 && !DentroDosCortes(g, d.Momento)) continue;

                // Two highlights are the same moment when they share any key act, for example a
                // kill or a meeting start.
                Destaque? igual = null;
                foreach (Destaque j in todos)
                    if (j.Chaves.Overlaps(d.Chaves))
                    { igual = j; break; }

                if (igual == null)
                {
                    todos.Add(d);
                    continue;
                }
                // A merged candidate adds its label only if that label is new and non-empty.
                if (!string.IsNullOrEmpty(d.Etiqueta) && !igual.Etiquetas.Contains(d.Etiqueta) && d.Etiqueta != igual.Etiqueta)
                    igual.Etiquetas.Add(d.Etiqueta);
                // Each absorbed candidate adds 6 points. The total is capped at 100 later.
                igual.Pontos += 6;
                igual.T0 = Math.Min(igual.T0, d.T0);
                // The merged window is widened but limited to 60 s after its start. For example,
                // T0 = 100 with a candidate ending at 175 gives T1 = 160.
                igual.T1 = Math.Min(Math.Max(igual.T1, d.T1), igual.T0 + 60f);
                igual.Aproximado |= d.Aproximado;
                foreach (int id in d.Envolvidos)
                    if (!igual.Envolvidos.Contains(id)) igual.Envolvidos.Add(id);
                igual.Chaves.UnionWith(d.Chaves);
            }

            // Scores can exceed 100 after merging or from the base formulas and bonuses, so they
            // are clamped into 0..100 here.
            foreach (Destaque d in todos)
                d.Pontos = Math.Clamp(d.Pontos, 0, 100);

            // A second sort is needed because merging changed scores and start times.
            todos.Sort(Ordem);
            // A maximum of zero or less keeps every highlight.
            if (maximo > 0 && todos.Count > maximo) todos.RemoveRange(maximo, todos.Count - maximo);

            Log($"[destaques] {g.Id ?? "?"}: {todos.Count} destaque(s) em {relogio.ElapsedMilliseconds} ms" +
                (todos.Count > 0 ? $" — 1º \"{todos[0].Titulo}\" ({todos[0].Pontos} pts, {Gravacao.Relogio(todos[0].T0)}–{Gravacao.Relogio(todos[0].T1)})" : "") +
                $" · vencedor {est.Vencedor ?? "?"} ({est.MotivoDaVitoria})" + (est.ImpostoresInferidos ? $" · impostores deduzidos pelas kills{(est.PapeisEscondidos ? " (papel escondido pelo lobby)" : "")}" : ""));
        }
        catch (Exception e)
        {
            // Errors are only logged. The caller receives the partial or empty list, with no
            // exception.
            Log($"[destaques] {g.Id ?? "?"}: erro na etapa {etapa}: {e.Message}");
        }
        finally { _semLugar = null; }

        return todos;
    }

    /// <summary>
    /// Returns the valid kills that are fit for highlights, in the order of est.KillsValidas, and
    /// fills semLugar as a side effect.
    /// </summary>
    private static List<Ato> KillsParaDestaque(Gravacao g, EstatisticaPartida est, HashSet<Ato> semLugar)
    {
        // Each entry is a meeting interval: its start time and the time FimDaReuniao reports as
        // its end.
        List<float[]> reunioes = new();
        foreach (Ato a in g.Atos)
            if (a.Tipo == TipoAto.ReuniaoOn) reunioes.Add(new[] { a.T, g.FimDaReuniao(a) });

        List<Ato> kills = new();
        foreach (Ato k in est.KillsValidas)
        {
            // Kills with a negative killer or victim id, or with the same id on both sides, are
            // skipped.
            if (k.A < 0 || k.B < 0 || k.A == k.B) continue;

            // Uma kill dentro da reunião sai; logo no começo dela ainda conta, mas sem lugar.
            bool nela = false, atrasada = false;
            foreach (float[] r in reunioes)
            {
                // The small tolerance treats a kill at the exact meeting start as happening before
                // the meeting. Only kills strictly inside the interval are tested further.
                if (k.T <= r[0] + 0.001f || k.T >= r[1]) continue;
                // Taking a meeting at 100 s as an example, a kill at 101.5 s is kept without a
                // location, and a kill at 103 s is dropped.
                if (k.T - r[0] <= ATRASO_NA_REUNIAO) { atrasada = true; break; }
                nela = true; break;
            }
            if (nela) continue;
            if (atrasada) semLugar.Add(k);

            kills.Add(k);
        }

        return kills;
    }

    /// <summary>
    /// Sorts by higher score first and breaks ties by the earlier window start.
    /// </summary>
    private static int Ordem(Destaque a, Destaque b)
    {
        int c = b.Pontos.CompareTo(a.Pontos);
        return c != 0 ? c : a.T0.CompareTo(b.T0);
    }

    /// <summary>Dentro de algum corte da gravação, com um segundo de folga de cada lado.</summary>
    private static bool DentroDosCortes(Gravacao g, float t)
    {
        // Each cut is a pair of times, start then end.
        foreach (float[] c in g.Cortes)
            if (t >= c[0] - 1f && t <= c[1] + 1f) return true;
        return false;
    }

    private static void Log(string s) { try { Plugin.Registro?.LogInfo(s); } catch { } }
    private static string N(Gravacao g, int id) => g.NomeDe(id);
    /// <summary>
    /// Rounds to whole seconds with the invariant culture, so 4.6 becomes "5 s".
    /// </summary>
    private static string Seg(float s) => $"{s.ToString("0", CultureInfo.InvariantCulture)} s";
    /// <summary>
    /// Joins names in Portuguese style: "A", "A e B", "A, B e C". An empty list gives an empty
    /// string.
    /// </summary>
    private static string Lista(List<string> nomes)
        => nomes.Count <= 1 ? (nomes.Count == 1 ? nomes[0] : "") : string.Join(", ", nomes.GetRange(0, nomes.Count - 1)) + " e " + nomes[^1];

    private static Destaque Novo(string tipo, string titulo, string etiqueta, int pontos, float momento, float t0, float t1)
        => new() { Tipo = tipo, Titulo = titulo, Etiqueta = etiqueta, Pontos = pontos, Momento = momento, T0 = t0, T1 = t1 };

    /// <summary>Onde a kill aconteceu: o ponto do ato ou, sem ele, onde estava a vítima no instante dela.</summary>
    private static bool PontoDaKill(Gravacao g, Ato k, out float x, out float y)
    {
        x = y = 0f;
        // Kills marked during this calculation as inside a meeting's opening seconds have no focus
        // point.
        if (_semLugar != null && _semLugar.Contains(k)) return false;
        // Coordinates stored on the act are used only when the act says it has them and they are
        // not both zero. Otherwise the victim's position at the kill time is looked up.
        if (k.TemXY && (k.X != 0f || k.Y != 0f)) { Estatisticas.PeDoAto(g, k, out x, out y); return true; }
        return Estatisticas.PeEm(g, k.B, k.T, out x, out y, out _);
    }

    private static void FocoNaKill(Gravacao g, Destaque d, Ato k)
    {
        // When no point is found, the highlight keeps TemFoco false and any focus already set
        // stays as it is.
        if (PontoDaKill(g, k, out float x, out float y)) { d.FocoX = x; d.FocoY = y; d.TemFoco = true; }
    }

    private static void Envolver(Destaque d, params int[] ids)
    {
        // Negative ids are ignored, so callers can pass -1 for an unknown person.
        foreach (int id in ids)
            if (id >= 0 && !d.Envolvidos.Contains(id)) d.Envolvidos.Add(id);
    }

    // --------------------------------------------------------------------------- multikill

    private static void MultiKill(Gravacao g, List<Ato> kills, List<Destaque> moc)
    {
        // Por assassino, na ordem do tempo (já vem assim).
        Dictionary<int, List<Ato>> por = new();
        // Groups kills by killer, keeping the order of the incoming kill list.
        foreach (Ato k in kills)
        {
            if (!por.TryGetValue(k.A, out List<Ato>? l)) { l = new List<Ato>(); por[k.A] = l; }
            l.Add(k);
        }

        foreach (KeyValuePair<int, List<Ato>> tigrada in por)
        {
            List<Ato> l = tigrada.Value;
            // i only advances inside the loop body: past a whole group when one is found, or by
            // one kill otherwise.
            for (int i = 0; i < l.Count;)
            {
                int j = i + 1;
                while (j < l.Count && l[j].T - l[i].T <= JANELA_MULTIKILL) j++;
                int tam = j - i;
                if (tam >= 2)
                {
                    float dur = l[j - 1].T - l[i].T;
                    string titulo = tam switch
                    {
                        3 => $"Kill tripla de {N(g, tigrada.Key)}",
                        2 => $"Kill dupla de {N(g, tigrada.Key)}",
                        _ => $"{tam} kills de {N(g, tigrada.Key)} em {Seg(dur)}",
                    };

                    // The score is 68, plus 15 for each kill beyond two, plus 10 when the whole
                    // group took 6 s or less, capped at 95. For example, three kills over 12 s
                    // give 83, and four kills over 5 s give 108, capped to 95.
                    Destaque d = Novo("multikill", titulo, tam switch { 3 => "kill tripla", 2 => "kill dupla", _ => $"{tam} kills" },
                        Math.Min(95, 68 + 15 * (tam - 2) + (dur <= 6f ? 10 : 0)),
                        l[i].T, l[i].T - 5f, l[j - 1].T + 3f);
                    List<string> nomes = new();
                    // Every kill in the group becomes a key, so other detectors on these kills
                    // merge into the multikill.
                    for (int q = i; q < j; q++) { nomes.Add(N(g, l[q].B)); d.Chaves.Add(l[q]); Envolver(d, l[q].B); }
                    d.Detalhe = Lista(nomes) + " em " + Seg(dur);
                    d.PovSugerido = tigrada.Key;
                    Envolver(d, tigrada.Key);
                    // The focus comes from the first kill of the group that has a usable location.
                    for (int q = i; q < j && !d.TemFoco; q++) FocoNaKill(g, d, l[q]);
                    moc.Add(d);
                }
                i = tam >= 2 ? j : i + 1;
            }
        }
    }

    // --------------------------------------------------------------------------- dupla de impostores

    private static void DuplaDeImpostores(Gravacao g, List<Ato> kills, List<Destaque> moc)
    {
        // Relies on the kill list being in time order, because the inner loop stops at the first
        // kill outside the window.
        for (int i = 0; i + 1 < kills.Count; i++)
        {
            Ato a = kills[i];
            for (int j = i + 1; j < kills.Count && kills[j].T - a.T <= JANELA_DUPLA; j++)
            {
                Ato b = kills[j];
                // A pair needs two different killers and two different victims.
                if (b.A == a.A || b.B == a.B) continue;

                // The single & runs both PontoDaKill calls every time, so both coordinate pairs
                // are assigned before they are used below. The distance test runs only when both
                // points were found.
                bool perto = PontoDaKill(g, a, out float ax, out float ay) & PontoDaKill(g, b, out float bx, out float by)
                    && (ax - bx) * (ax - bx) + (ay - by) * (ay - by) <= 8f * 8f;

                // Close kills score 72 as an impostor pair. Distant ones score 36 as simultaneous
                // kills.
                Destaque d = perto
                    ? Novo("kill-dupla-impostores", $"Kill dupla dos impostores: {N(g, a.A)} e {N(g, b.A)}", "dupla de impostores",
                        72, a.T, a.T - 5f, b.T + 3f)
                    : Novo("kill-dupla-impostores", $"Kills ao mesmo tempo: {N(g, a.A)} e {N(g, b.A)}", "kills ao mesmo tempo",
                        36, a.T, a.T - 5f, b.T + 3f);
                d.Detalhe = $"{N(g, a.B)} e {N(g, b.B)} com {(b.T - a.T).ToString("0.0", CultureInfo.InvariantCulture)} s de diferença"
                    + (perto ? " — no mesmo enquadramento" : " — em lugares diferentes");

                d.Chaves.Add(a); d.Chaves.Add(b);
                Envolver(d, a.A, b.A, a.B, b.B);
                if (perto)
                {
                    // For close kills, the camera centres between the two kill points.
                    d.FocoX = (ax + bx) * 0.5f;
                    d.FocoY = (ay + by) * 0.5f;
                    d.TemFoco = true;
                }
                else
                {
                    // For distant kills, the view follows the first killer and focuses on the
                    // first kill.
                    d.PovSugerido = a.A;
                    FocoNaKill(g, d, a);
                }
                moc.Add(d);
                break; // um destaque por dupla: não fica contando outra vez pelo segundo
            }
        }
    }

    // --------------------------------------------------------------------------- sem testemunha / com plateia

    private static void SemTestemunha(Gravacao g, List<Ato> kills, Func<Gravacao, Ato, VisaoDaKill> quemViu, List<Destaque> moc)
    {
        foreach (Ato k in kills)
        {
            VisaoDaKill? v = null;
            // A failing visibility function only skips that kill.
            try { v = quemViu(g, k); }
            catch { }
            if (v == null) continue;

            // Only the counts 0 and 3 or more produce a highlight. One or two witnesses produce
            // nothing.
            int viram = v.TripulantesQueViram;
            if (viram == 0)
            {
                Destaque d = Novo("kill-sem-testemunha", $"Kill sem testemunhas: {N(g, k.A)} em {N(g, k.B)}", "sem testemunhas",
                    v.Aproximado || v.PapeisIncertos ? 40 : 48, k.T, k.T - 6f, k.T + 3f);
                int naLuz = 0;
                // Counts crew members who were in the light radius but off screen. Impostors are
                // not counted.
                foreach (Testemunha t in v.ForaDaTela) if (!t.Impostor) naLuz++;
                d.Detalhe = (v.Aproximado ? "nenhum tripulante na tela e no raio de luz (aproximado: sem as paredes)"
                    : $"nenhum tripulante viu (tela, luz e paredes da nave){(v.AtrasDaParede.Count > 0 ? $" — {v.AtrasDaParede.Count} perto, atrás da parede" : "")}")
                    + (naLuz > 0 ? $" · {naLuz} na luz, fora da tela" : "") + (v.PapeisIncertos ? " · papéis deduzidos pelas kills" : "");
                // The highlight is marked approximate when any part of the visibility check was
                // approximate.
                d.Aproximado = v.Aproximado || v.RaioAproximado || v.PapeisIncertos;
                d.PovSugerido = k.A;
                d.Chaves.Add(k);
                Envolver(d, k.A, k.B);
                FocoNaKill(g, d, k);
                moc.Add(d);
            }
            else if (viram >= 3)
            {
                List<string> nomes = new();
                foreach (Testemunha t in v.Viram) if (!t.Impostor) nomes.Add(N(g, t.Id));
                Destaque d = Novo("kill-com-plateia", $"Kill na frente de {viram}: {N(g, k.A)} em {N(g, k.B)}", "com plateia",
                    50 + Math.Min(15, (viram - 3) * 5), k.T, k.T - 6f, k.T + 4f);
                d.Detalhe = $"viram: {Lista(nomes)}{(v.Aproximado ? " (aproximado: sem as paredes)" : "")}{(v.PapeisIncertos ? " · papéis deduzidos pelas kills" : "")}";
                d.Aproximado = v.Aproximado || v.RaioAproximado || v.PapeisIncertos;
                // The view goes to the first non-impostor witness, or to the killer when there are
                // no witnesses.
                d.PovSugerido = v.Viram.Count > 0 ? FirstCrew(v) : k.A;
                d.Chaves.Add(k);
                Envolver(d, k.A, k.B);
                FocoNaKill(g, d, k);
                moc.Add(d);
            }
        }
    }

    /// <summary>
    /// Returns the id of the first witness who is not an impostor, falling back to the killer
    /// recorded in the visibility result.
    /// </summary>
    private static int FirstCrew(VisaoDaKill v)
    {
        foreach (Testemunha t in v.Viram) if (!t.Impostor) return t.Id;
        return v.Assassino;
    }

    // --------------------------------------------------------------------------- kill da vitória

    private static void KillDaVitoria(Gravacao g, EstatisticaPartida est, List<Ato> kills, List<Destaque> moc)
    {
        // Skipped for hide and seek, when impostors were inferred from kills, and in small
        // lobbies.
        if (kills.Count == 0 || Estatisticas.EscondeEsconde(g) || est.ImpostoresInferidos || est.Jogadores.Count < MINIMO_DE_JOGADORES) return;

        // Only the last kill in the list is considered.
        Ato k = kills[^1];
        // Uma reunião depois da última kill: a partida não acabou nela.
        foreach (Ato a in g.Atos)
            if (a.Tipo == TipoAto.ReuniaoOn && a.T > k.T) return;

        // Counts the living players just after the kill, so the victim is already dead.
        float depois = k.T + 0.01f;
        int impostoresVivos = Estatisticas.VivosEm(est, depois, true);
        int adversarios = Estatisticas.VivosEm(est, depois, false);
        // The kill qualifies only if impostors are alive and at least match the number of other
        // living players.
        if (impostoresVivos <= 0 || impostoresVivos < adversarios) return;
        // The match must end within LIMITE_MINIMO seconds of the kill.
        if (est.Fim - k.T > LIMITE_MINIMO) return;

        // With a single impostor left the highlight is a "Clutch" worth 90. Otherwise it scores
        // 80.
        bool ultimo = impostoresVivos == 1;
        Destaque d = Novo("kill-da-vitoria", $"{(ultimo ? "Clutch" : "Kill da vitória")}: {N(g, k.A)} em {N(g, k.B)}", "kill da vitória",
            ultimo ? 90 : 80, k.T, k.T - 8f, Math.Min(est.Fim, k.T + 5f));
        d.Detalhe = ultimo ? "último impostor vivo fecha a partida" : $"{impostoresVivos} impostor(es) contra {adversarios} tripulante(s): acabou";
        // Always marked approximate.
        d.Aproximado = true;
        d.PovSugerido = k.A;
        d.Chaves.Add(k);
        Envolver(d, k.A, k.B);
        FocoNaKill(g, d, k);
        moc.Add(d);
    }

    // --------------------------------------------------------------------------- fuga pelo duto

    /// <summary>
    /// O assassino que entra num duto logo depois da kill: pelos atos de duto da gravação ou, sem eles,
    /// pela marca de duto nos quadros.</summary>
    private static void FugaPeloDuto(Gravacao g, List<Ato> kills, List<Destaque> moc)
    {
        foreach (Ato k in kills)
        {
            // NaN means no vent entry was found for this kill.
            float entrou = float.NaN;
            if (g.Dutos.Count > 0)
            {
                // Relies on the vent acts being in time order, because the loop stops at the first
                // of the killer's acts past the window.
                foreach (Ato v in g.Dutos)
                {
                    // Only the killer's own acts count where Flag is set, and acts whose text is
                    // "mover" are skipped.
                    if (v.A != k.A || !v.Flag || v.Texto == "mover") continue;
                    if (v.T > k.T && v.T <= k.T + JANELA_DUTO) { entrou = v.T; break; }
                    if (v.T > k.T + JANELA_DUTO) break;
                }
            }
            else
            {
                // Without vent acts, a killer with no frame column is skipped.
                if (!g.Coluna.TryGetValue(k.A, out int col)) continue;
                int q = g.Quadro(k.T);
                // já estava no duto na hora da kill
                if (q >= 0 && g.F[q, col] != Gravacao.AUSENTE && (g.F[q, col] & Gravacao.F_DUTO) != 0) continue;
                // The scan starts at the frame after the kill and stops once frame times pass the
                // window.
                for (int i = q + 1; i >= 0 && i < g.T.Length && g.T[i] <= k.T + JANELA_DUTO; i++)
                {
                    byte f = g.F[i, col];
                    // AUSENTE frames are skipped before the flag bit is tested.
                    if (f != Gravacao.AUSENTE && (f & Gravacao.F_DUTO) != 0) { entrou = g.T[i]; break; }
                }
            }
            if (float.IsNaN(entrou)) continue;

            float dur = entrou - k.T;
            // The score is 50, plus 5 when the killer was in the vent within 2 s of the kill.
            Destaque d = Novo("fuga-pelo-duto", $"{N(g, k.A)} matou {N(g, k.B)} e fugiu pelo duto", "fugiu pelo duto", 50 + (dur <= 2f ? 5 : 0),
                k.T, k.T - 5f, entrou + 3f);
            d.Detalhe = "entrou no duto " + dur.ToString("0.0", CultureInfo.InvariantCulture) + " s depois";
            d.PovSugerido = k.A;
            d.Chaves.Add(k);
            Envolver(d, k.A, k.B);
            FocoNaKill(g, d, k);
            moc.Add(d);
        }
    }

    // --------------------------------------------------------------------------- sabotagem + kill

    private static void SabotagemEKill(Gravacao g, List<Ato> kills, List<Destaque> moc)
    {
        foreach (Ato k in kills)
        {
            // Only kills that happen while some system is sabotaged qualify.
            string[]? sis = g.SistemasEm(k.T);
            if (sis == null || sis.Length == 0) continue;

            // Electrical is chosen when it is among the active systems. Otherwise the first listed
            // system is used.
            string si = Array.IndexOf(sis, "Electrical") >= 0 ? "Electrical" : sis[0];
            float desde = Estatisticas.LigadaDesde(g, si, k.T);
            // When the sabotage start is unknown, it is treated as starting at the kill, so the
            // "before" time becomes 0 s.
            if (float.IsNaN(desde)) desde = k.T;

            // Quem disparou a sabotagem desse sistema, até a kill.
            int sabotou = -1;
            foreach (Ato s in g.Sabotagens)
            {
                // Relies on sabotage acts being in time order. The last matching sabotage of this
                // system up to the kill, starting no earlier than 2 s before it was switched on,
                // is credited.
                if (s.T > k.T) break;
                if (s.Texto == si && s.T >= desde - 2f) sabotou = s.A;
            }

            bool eletrico = si == "Electrical";
            // The score is 45, plus 10 for a blackout, plus 5 if the killer triggered it. For
            // example, a killer who caused the blackout gets 60.
            Destaque d = Novo("sabotagem-e-kill",
                (eletrico ? "Kill no apagão: " : $"Sabotagem ({Estatisticas.NomeDaSabotagem(si)}) + kill: ") + $"{N(g, k.A)} em {N(g, k.B)}",
                eletrico ? "no apagão" : "com sabotagem", 45 + (eletrico ? 10 : 0) + (sabotou == k.A ? 5 : 0),
                k.T, Math.Max(desde - 2f, k.T - JANELA_MULTIKILL), k.T + 3f);
            d.Detalhe = (sabotou >= 0 ? N(g, sabotou) + " sabotou " : "sabotagem de ")
                        + Estatisticas.NomeDaSabotagem(si) + " " + Seg(k.T - desde) + " antes";
            d.PovSugerido = k.A;
            d.Chaves.Add(k);
            // An unknown saboteur (-1) is ignored by Envolver.
            Envolver(d, k.A, k.B, sabotou);
            FocoNaKill(g, d, k);
            moc.Add(d);
        }
    }

    // --------------------------------------------------------------------------- kill disfarçado

    private static void KillDisfarcado(Gravacao g, EstatisticaPartida est, List<Ato> kills, List<Destaque> moc)
    {
        foreach (Ato k in kills)
        {
            // Holds the id of the player whose appearance the killer wore, or -1 when none was
            // found.
            int memo = -1;
            if (g.Coluna.TryGetValue(k.A, out int col))
            {
                int q = g.Quadro(k.T);
                // The disguise counts only if the killer's frame at the kill shows the transformed
                // flag and a valid target other than the killer.
                if (q >= 0 && g.F[q, col] != Gravacao.AUSENTE && (g.F[q, col] & Gravacao.F_TRANSFORMADO) != 0 && g.Alvo[q, col] >= 0 && g.Alvo[q, col] != k.A)
                    memo = g.Alvo[q, col];
            }

            // Gravação antiga, sem o alvo nos quadros: o último metamorfo do matador antes da kill.
            if (memo < 0 && g.Legado)
            {
                int inv = -1;
                float em = 0f;
                foreach (Ato a in g.Atos)
                {
                    // Relies on acts being in time order. It keeps the last shapeshift by the
                    // killer before the kill, and a meeting start clears it.
                    if (a.T > k.T) break;
                    if (a.Tipo == TipoAto.Metamorfo && a.A == k.A) { inv = a.B; em = a.T; }
                    if (a.Tipo == TipoAto.ReuniaoOn) inv = -1;
                }
                // Reads the shapeshift duration from the game options, with 30 s as the default.
                // The disguise still counts up to 2 s past that duration.
                float dur = g.Opcao("ShapeshifterDuration", 30f);
                if (inv >= 0 && inv != k.A && k.T - em <= dur + 2f) memo = inv;
            }

            if (memo < 0) continue;

            EstatisticaJogador? alvo = est.Jogador(memo);
            // The score gets a 10-point bonus when the copied player was a living non-impostor at
            // the kill.
            bool viva = alvo != null && !alvo.Impostor && Estatisticas.VivoEm(est, memo, k.T);
            Destaque d = Novo("kill-disfarcado", $"{N(g, k.A)} matou {N(g, k.B)} disfarçado de {N(g, memo)}", "disfarçado",
                55 + (viva ? 10 : 0), k.T, k.T - 6f, k.T + 3f);
            d.Detalhe = viva ? $"{N(g, memo)} estava vivo: quem viu acha que foi {N(g, memo)}" : $"metamorfo com a cara de {N(g, memo)}";
            d.PovSugerido = k.A;
            d.Chaves.Add(k);
            Envolver(d, k.A, k.B, memo);
            FocoNaKill(g, d, k);
            moc.Add(d);
        }
    }

    // --------------------------------------------------------------------------- reuniões

    private static void Reunioes(Gravacao g, EstatisticaPartida est, List<Destaque> moc)
    {
        foreach (Ato rel in g.Atos)
        {
            if (rel.Tipo != TipoAto.ReuniaoOn) continue;

            // The same meeting act is also used as the merge key below, so ejection, tie and
            // near-miss highlights of one meeting merge together.
            float fim = g.FimDaReuniao(rel);
            Votacao? vot = g.VotacaoDa(rel);

            // Cada um vale o seu último voto.
            Dictionary<int, int> porQuem = new();
            // Recorded vote states win. Otherwise vote acts from the meeting start to half a
            // second after its end are read, assuming time order.
            if (vot != null && vot.Estados.Count > 0)
                foreach (int[] e in vot.Estados) porQuem[e[0]] = e[1];
            else
                foreach (Ato p in g.Atos)
                {
                    if (p.T < rel.T) continue;
                    if (p.T > fim + 0.5f) break;
                    if (p.Tipo == TipoAto.Voto && p.A >= 0) porQuem[p.A] = p.B;
                }

            Dictionary<int, int> contagem = new();
            foreach (KeyValuePair<int, int> kv in porQuem)
            {
                int alvo = kv.Value;
                // Only targets 0..199 and 253 are counted. The code names 253 "pular" when listing
                // a tie.
                if (alvo == 253 || (alvo >= 0 && alvo < 200)) contagem[alvo] = contagem.TryGetValue(alvo, out int v) ? v + 1 : 1;
            }
            int maior = 0;
            foreach (KeyValuePair<int, int> kv in contagem) maior = Math.Max(maior, kv.Value);

            // The ejected player from the vote record is preferred. The ejection act is still
            // searched for its time.
            int ejetado = vot?.Ejetado ?? -1;
            float tEjeta = float.NaN;
            foreach (Ato a in g.Atos)
            {
                if (a.T < rel.T) continue;
                if (a.T > fim + 1f) break;
                if (a.Tipo != TipoAto.Ejetado || a.A < 0) continue;
                if (ejetado < 0) ejetado = a.A;
                tEjeta = a.T;
                break;
            }
            // The verdict time is the vote record's time, else the ejection act's time, else the
            // meeting end.
            float vereda = vot != null ? vot.T : float.IsNaN(tEjeta) ? fim : tEjeta;
            // Without a vote record, a tie means nobody was ejected, at least one vote was cast,
            // and two or more targets share the top count.
            bool empate = vot != null ? vot.Empate : ejetado < 0 && maior > 0 && Empatados(contagem, maior) >= 2;

            if (ejetado >= 0)
            {
                EstatisticaJogador? ej = est.Jogador(ejetado);
                // With no statistics for the player, the role comes from the player list. An
                // unknown player counts as not an impostor.
                bool imp = ej != null ? ej.Impostor : (g.Gente.TryGetValue(ejetado, out Pessoa? ge) && ge.Imp);
                float depois = fim + 0.5f;
                int imps = Estatisticas.VivosEm(est, depois, true), trip = Estatisticas.VivosEm(est, depois, false);
                int votos = contagem.TryGetValue(ejetado, out int vv) ? vv : 0;
                string tipo, titulo, etiqueta;
                int pontos;
                // When impostors were inferred, only two outcomes are possible: 40 for a
                // non-impostor and 55 for an impostor.
                if (est.ImpostoresInferidos && !imp)
                {
                    tipo = "ejetado";
                    titulo = $"Ejetado: {N(g, ejetado)}";
                    etiqueta = "ejetado";
                    pontos = 40;
                }
                else if (est.ImpostoresInferidos)
                {
                    tipo = "impostor-ejetado";
                    titulo = $"Impostor ejetado: {N(g, ejetado)}";
                    etiqueta = "impostor ejetado";
                    pontos = 55;
                }
                else if (imp && imps == 0) { tipo = "ultimo-impostor-ejetado"; titulo = $"Ejetaram o último impostor: {N(g, ejetado)}"; etiqueta = "último impostor ejetado"; pontos = 75; }
                else if (imp) { tipo = "impostor-ejetado"; titulo = $"Impostor ejetado: {N(g, ejetado)}"; etiqueta = "impostor ejetado"; pontos = 55; }
                else if (imps > 0 && imps >= trip) { tipo = "inocente-ejetado-derrota"; titulo = $"Ejetaram um inocente e perderam: {N(g, ejetado)}"; etiqueta = "inocente ejetado"; pontos = 70; }
                else { tipo = "inocente-ejetado"; titulo = $"Inocente ejetado: {N(g, ejetado)}"; etiqueta = "inocente ejetado"; pontos = 45; }

                // The clip starts 10 s before the verdict and ends 1 s after the meeting.
                Destaque d = Novo(tipo, titulo, etiqueta, pontos, vereda, vereda - 10f, fim + 1f);
                d.Detalhe = (votos > 0 ? $"{votos} voto(s)" : "votação") + (ej != null ? $" · {ej.Papel}" : "") + (est.ImpostoresInferidos ? " · papel não gravado" : "");
                // The losing-innocent case and inferred roles are marked approximate.
                d.Aproximado = d.Tipo == "inocente-ejetado-derrota" || est.ImpostoresInferidos;
                d.PovSugerido = ejetado;
                d.Chaves.Add(rel);
                Envolver(d, ejetado);
                moc.Add(d);
            }
            else if (empate)
            {
                List<string> nomes = new();
                var ids = new List<int>();
                bool algumImpostor = false;
                foreach (KeyValuePair<int, int> kv in contagem)
                {
                    if (kv.Value != maior) continue;
                    // Skip votes appear in the title as "pular" but add no player.
                    if (kv.Key == 253) { nomes.Add("pular"); continue; }
                    nomes.Add(N(g, kv.Key));
                    ids.Add(kv.Key);
                    if (est.Jogador(kv.Key)?.Impostor == true) algumImpostor = true;
                }
                // A tie with an impostor among the top targets gets 15 extra points.
                Destaque d = Novo("empate", "Empate na votação" + (nomes.Count > 0 ? ": " + Lista(nomes) : ""), "empate",
                    40 + (algumImpostor ? 15 : 0), vereda, vereda - 12f, fim + 1f);
                d.Detalhe = maior > 0 ? $"{maior} voto(s) cada" + (algumImpostor ? " — um impostor escapou no empate" : "") : "ninguém saiu";
                d.Chaves.Add(rel);
                d.PovSugerido = ids.Count > 0 ? ids[0] : -1;
                foreach (int id in ids) Envolver(d, id);
                moc.Add(d);
            }

            // Um impostor que ficou a um voto (ou menos) do mais votado.
            if (maior >= 2)
            {
                foreach (KeyValuePair<int, int> kv in contagem)
                {
                    if (kv.Key == 253 || kv.Key == ejetado) continue;
                    if (kv.Value < 2 || kv.Value < maior - 1) continue;
                    if (empate && kv.Value == maior) continue;
                    EstatisticaJogador? alvo = est.Jogador(kv.Key);
                    if (alvo == null || !alvo.Impostor) continue;

                    // A gap of zero reads "pouco" and a gap of one reads "um voto". Both score 45.
                    Destaque d = Novo("escapou-por-um-voto", $"{N(g, kv.Key)} escapou por {(maior - kv.Value == 0 ? "pouco" : "um voto")}",
                        "escapou por um voto",
                        45, vereda, vereda - 12f, fim + 1f);
                    d.Detalhe = $"{kv.Value} voto(s) nele, {maior} no mais votado";
                    d.PovSugerido = kv.Key;
                    d.Chaves.Add(rel);
                    Envolver(d, kv.Key);
                    moc.Add(d);
                }
            }
        }
    }

    /// <summary>
    /// Counts how many targets received exactly the top number of votes.
    /// </summary>
    private static int Empatados(Dictionary<int, int> contagem, int maior)
    {
        int n = 0;
        foreach (KeyValuePair<int, int> kv in contagem) if (kv.Value == maior) n++;
        return n;
    }

    // --------------------------------------------------------------------------- no limite

    /// <summary>
    /// "No limite": trechos de pelo menos <see cref="LIMITE_MINIMO"/> segundos a uma kill da derrota —
    /// um tripulante sozinho, ou só um tripulante a mais que os impostores.</summary>
    private static void NoLimite(Gravacao g, EstatisticaPartida est, List<Destaque> moc)
    {
        // Skipped when impostors were inferred or the lobby is small.
        if (est.ImpostoresInferidos || est.Jogadores.Count < MINIMO_DE_JOGADORES) return;

        bool eEscondeEsconde = Estatisticas.EscondeEsconde(g);

        // The match is split at its start, each death, each late join and its end. The living
        // counts are constant between cut points.
        List<float> cortes = new() { est.Inicio };
        foreach (EstatisticaJogador j in est.Jogadores)
        {
            if (!float.IsNaN(j.Morte)) cortes.Add(j.Morte);
            if (j.Entrou > est.Inicio) cortes.Add(j.Entrou);
        }
        cortes.Add(est.Fim);
        cortes.Sort();

        float comeco = float.NaN;
        int estado = 0, trip = 0, imp = 0;
        for (int i = 0; i + 1 < cortes.Count; i++)
        {
            float a = cortes[i], b = cortes[i + 1];
            // Zero-length pieces from duplicate cut points are skipped.
            if (b - a < 0.001f) continue;

            // Living counts are read at the middle of each piece, away from the instants of death
            // or joining.
            float meio = (a + b) * 0.5f;
            int imps = Estatisticas.VivosEm(est, meio, true);
            int tripulantes = Estatisticas.VivosEm(est, meio, false);
            // The state is 2 with a single crew member alive, 1 with crew exactly one more than
            // impostors (not in hide and seek), and 0 otherwise.
            int agora = imps <= 0 ? 0
                : tripulantes == 1 ? 2
                : !eEscondeEsconde && tripulantes == imps + 1 ? 1 : 0;

            // A change of state closes the current run. For example, going from state 1 to state 2
            // closes the first run and, on the same piece, opens a new one.
            if (agora != estado && !float.IsNaN(comeco))
            {
                if (a - comeco >= LIMITE_MINIMO) Limite(g, est, moc, comeco, a, trip, imp);
                comeco = float.NaN;
            }
            if (agora != 0 && float.IsNaN(comeco))
            {
                comeco = a;
                // The counts are captured when the run opens and describe the whole run.
                trip = tripulantes;
                imp = imps;
            }
            estado = agora;
        }

        // A run still open at the end of the match is closed at its end.
        if (!float.IsNaN(comeco) && est.Fim - comeco >= LIMITE_MINIMO) Limite(g, est, moc, comeco, est.Fim, trip, imp);
    }

    /// <summary>
    /// Builds one highlight for a run from comeco to fim. The view goes to g.Eu if that player is
    /// among the crew still alive at the end, else the first one alive.
    /// </summary>
    private static void Limite(Gravacao g, EstatisticaPartida est, List<Destaque> moc, float comeco, float fim, int trip, int imp)
    {
        float dur = fim - comeco;
        int pov = -1;
        List<int> vivos = new();
        foreach (EstatisticaJogador j in est.Jogadores)
            if (!j.Impostor && Estatisticas.VivoEm(est, j.Id, fim - 0.01f)) vivos.Add(j.Id);
        if (vivos.Contains(g.Eu)) pov = g.Eu;
        else if (vivos.Count > 0) pov = vivos[0];

        // A crew win counts only if the run lasts until the end of the match (within half a
        // second).
        bool ganhou = est.Vencedor == "Tripulação" && fim >= est.Fim - 0.5f;
        // The bonus is a quarter of the duration, capped at 30, plus 15 for a crew win. For
        // example, 80 s gives 20 points, and 200 s gives 30.
        int pontos = (int)Math.Min(30f, dur / 4f) + (ganhou ? 15 : 0);

        Destaque d;
        if (trip == 1)
        {
            bool escondido = Estatisticas.EscondeEsconde(g);
            d = Novo("ultimo-tripulante", N(g, pov) + (escondido ? ", último escondido, aguentou " : ", último tripulante vivo, aguentou ") + Gravacao.Relogio(dur),
                escondido ? "último escondido" : "último tripulante", 45 + pontos, fim, Math.Max(comeco, fim - 60f), fim + 2f);
            if (escondido)
                d.Detalhe = "sozinho contra o caçador" + (fim >= est.Fim - 0.5f ? " até o fim da gravação" : "");
        }
        else
        {
            List<string> nomes = new();
            foreach (int id in vivos) nomes.Add(N(g, id));
            d = Novo("no-limite", $"No limite: {trip} tripulantes contra {imp} impostor{(imp > 1 ? "es" : "")} por {Gravacao.Relogio(dur)}",
                "no limite", 35 + pontos, fim, Math.Max(comeco, fim - 60f), fim + 2f);
            d.Detalhe = "uma kill da derrota" + (nomes.Count > 0 ? " — vivos no fim: " + Lista(nomes) : "") + (ganhou ? " · e a tripulação ganhou" : "");
        }

        // Only reached when the last-crew case did not set a detail, which happens when the match
        // is not hide and seek.
        if (d.Detalhe == null) d.Detalhe = ganhou ? "e a tripulação ganhou" : "uma kill da derrota o tempo todo";
        // The approximate flag is set exactly when the crew won.
        d.Aproximado = ganhou;
        d.PovSugerido = pov;
        foreach (int id in vivos) Envolver(d, id);
        moc.Add(d);
    }

    // --------------------------------------------------------------------------- memória da partida

    /// <summary>O resultado já calculado para cada gravação, ligado a ela: o aproximado e o com a cena.</summary>
    private sealed class Memo
    {
        /// <summary>
        /// Each slot is filled separately: Aprox by Calcular(Gravacao) and Cena by CalcularComCena.
        /// </summary>
        public List<Destaque>? Aprox, Cena;
    }
    /// <summary>
    /// Keyed by recording reference. An entry does not keep its recording alive.
    /// </summary>
    private static readonly ConditionalWeakTable<Gravacao, Memo> _memo = new();
}
