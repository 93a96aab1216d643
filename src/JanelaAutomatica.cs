using System;
using System.Collections.Generic;
using System.Text;

namespace PribeTia
{
    /// <summary>O que a janela escolhida viu e em que se baseia o nome e o "pegou:".</summary>
    public sealed class ResultadoDaJanela
    {
        public Ato Escolhida;     // a kill de referência
        public Ato Marcador;      // F9, quando for o caso
        public Ato Ejecao;        // ejeção, quando for o caso
        public readonly List<float[]> Cortes = new List<float[]>();
        public int Candidatas;    // kills na janela
        public float Agulha;      // o relógio parado
        public string Nome = "", Pegou = "";
        public string Tipo = "nada";  // "kill", "marcador", "ejecao" ou "nada"

        /// <summary>As kills do corte: a escolhida e as que vêm em sequência com ela.</summary>
        public readonly List<Ato> Kills = new List<Ato>();

        /// <summary>Quando a reunião começou logo depois das kills, em segundos; −1 se não houve.</summary>
        public float Report = -1f;

        /// <summary>Cada kill escolhida por onde o seu morto foi visto: "câmera", "seguindo", "na tela agora".</summary>
        public readonly Dictionary<Ato, string> ComoViu = new Dictionary<Ato, string>();

        public float Duracao { get { return Trecho.DuracaoDosCortes(Cortes); } }
    }

    /// <summary>
    /// Escolhe, em volta de onde o relógio da replay está, o trecho que vale guardar: kills que a câmera viu,
    /// um marcador, uma ejeção ou só os segundos em volta, e lhe dá nome.
    /// "antes" e "depois" são tempo da partida; o corte que sai fica dentro dos trechos da gravação.
    /// Este arquivo não conhece o Unity.
    /// </summary>
    public static class JanelaAutomatica
    {
        public const float ANTES_CANDIDATA = 25f, DEPOIS_CANDIDATA = 5f;
        public const float ANTES_DA_KILL = 10f, DEPOIS_DA_KILL = 5f;
        public const float REPORT_ATE = 8f, DEPOIS_DO_REPORT = 1f;
        public const float CORRENTE = 20f;            // kills com menos que isso entre uma e outra são da mesma cena
        public const float F9_ANTES = 15f, F9_DEPOIS = 5f;
        public const float EJECAO_ANTES = 8f, EJECAO_DEPOIS = 4f;
        public const float NADA_ANTES = 20f, NADA_DEPOIS = 3f;
        public const float TOLERANCIA_DO_HISTORICO = 0.5f;
        public const float TETO = 180f;

        /// <summary>Os trechos em que valem os tempos da partida: os cortes, ou a gravação inteira.</summary>
        public static List<float[]> Origem(Gravacao g)
        {
            if (g == null) return new List<float[]>();
            if (g.Cortes.Count > 0) return Trecho.NormalizarCortes(g.Cortes);
            // With no cuts, the recording runs from its first frame to Duracao. The end is never
            // before the start.
            float t0 = g.T.Length > 0 ? g.T[0] : 0f;
            return new List<float[]> { new float[] { t0, Math.Max(t0, g.Duracao) } };
        }

        /// <summary>A posição em que o morto estava, do ato ou, sem ela, da posição mais perto no tempo.</summary>
        public static bool PosicaoDaKill(Gravacao g, Ato k, out float x, out float y)
        {
            x = k != null ? k.X : 0f; y = k != null ? k.Y : 0f;
            if (k == null) return false;
            // The act's own position is used only when both values are finite. Otherwise the
            // victim's (B) position closest to the kill time is used.
            if (k.TemXY && float.IsFinite(k.X) && float.IsFinite(k.Y)) return true;
            return g != null && k.B >= 0 && g.PosicaoEm(k.B, k.T, out x, out y);
        }

        /// <summary>A amostra mais perto do tempo, dentro de meio segundo; a lista está em ordem.</summary>
        public static bool AmostraPerto(IReadOnlyList<AmostraCamera> hist, float t, out AmostraCamera s)
        {
            s = default(AmostraCamera);
            if (hist == null || hist.Count == 0) return false;
            int a = 0, b = hist.Count;
            // Lower bound: a is the first index whose T is at least t. Only indexes a−1 and a can
            // be the closest.
            while (a < b) { int m = (a + b) >> 1; if (hist[m].T < t) a = m + 1; else b = m; }
            // The match may be up to half a second away, inclusive.
            float melhor = TOLERANCIA_DO_HISTORICO + 0.0001f;
            bool achou = false;
            for (int i = Math.Max(0, a - 1); i <= Math.Min(hist.Count - 1, a); i++)
            {
                float d = Math.Abs(hist[i].T - t);
                if (d < melhor) { melhor = d; s = hist[i]; achou = true; }
            }
            return achou;
        }

        /// <summary>
        /// Se o morto daquela kill apareceu. A câmera que o mostrava na hora da kill ("câmera");
        /// a câmera seguindo o matador ou o morto ("seguindo"); o que a câmera mostra agora ("na tela agora").
        /// </summary>
        public static bool FoiVista(Gravacao g, Ato k, IReadOnlyList<AmostraCamera> hist, AmostraCamera? agora, out string como)
        {
            como = null;
            if (k == null) return false;
            float x, y;
            bool temPos = PosicaoDaKill(g, k, out x, out y);
            AmostraCamera s;
            if (AmostraPerto(hist, k.T, out s))
            {
                // Order matters: the box covering the victim wins over following. Following counts
                // even when the position is unknown.
                if (temPos && s.Cobre(x, y)) { como = "câmera"; return true; }
                if (s.Seguido >= 0 && (s.Seguido == k.A || s.Seguido == k.B)) { como = "seguindo"; return true; }
            }
            // The current view is tried only when the history had no close sample or that sample
            // did not show the kill.
            if (temPos && agora.HasValue && agora.Value.Cobre(x, y)) { como = "na tela agora"; return true; }
            return false;
        }

        /// <summary>Cada reunião, de ligar a desligar, em segundos da gravação.</summary>
        public static List<float[]> Reunioes(Gravacao g)
        {
            var r = new List<float[]>();
            if (g == null) return r;
            float ligou = float.NaN;
            foreach (var a in g.Atos)
            {
                if (a == null) continue;
                // A second On while a meeting is open keeps the first start. An Off with no open
                // meeting is ignored.
                if (a.Tipo == TipoAto.ReuniaoOn) { if (float.IsNaN(ligou)) ligou = a.T; }
                else if (a.Tipo == TipoAto.ReuniaoOff && !float.IsNaN(ligou)) { r.Add(new float[] { ligou, Math.Max(ligou, a.T) }); ligou = float.NaN; }
            }
            // A meeting still open at the end lasts until Duracao.
            if (!float.IsNaN(ligou)) r.Add(new float[] { ligou, Math.Max(ligou, g.Duracao) });
            return r;
        }

        public static ResultadoDaJanela Escolher(Gravacao g, float agulha, IReadOnlyList<AmostraCamera> hist, AmostraCamera? agora, bool nomeVermelho, string tituloDoSalvo = null)
        {
            var r = new ResultadoDaJanela { Agulha = agulha };
            if (g == null) return r;
            var origem = Origem(g);
            if (origem.Count == 0) return r;
            // The needle is clamped between the start of the first piece and the end of the last
            // piece.
            agulha = Math.Max(origem[0][0], Math.Min(origem[origem.Count - 1][1], agulha));
            r.Agulha = agulha;
            // For example, a needle at 100 looks for kills from 75 to 105.
            float wini = agulha - ANTES_CANDIDATA, wfim = agulha + DEPOIS_CANDIDATA;

            var candidatas = new List<Ato>();
            foreach (var a in g.Atos)
                if (a != null && a.Tipo == TipoAto.Kill && float.IsFinite(a.T) && a.T >= wini && a.T <= wfim) candidatas.Add(a);
            r.Candidatas = candidatas.Count;

            var vista = new HashSet<Ato>();
            foreach (var k in candidatas) { string como; if (FoiVista(g, k, hist, agora, out como)) { vista.Add(k); r.ComoViu[k] = como; } }

            Ato escolhida = null;
            // The latest seen kill at or before the needle is chosen. Only when there is none is
            // the earliest seen kill after the needle taken.
            foreach (var k in candidatas) if (vista.Contains(k) && k.T <= agulha) if (escolhida == null || k.T >= escolhida.T) escolhida = k;
            if (escolhida == null) foreach (var k in candidatas) if (vista.Contains(k) && k.T > agulha) if (escolhida == null || k.T < escolhida.T) escolhida = k;

            float a0, a1;
            if (escolhida != null)
            {
                r.Tipo = "kill"; r.Escolhida = escolhida;
                int i = candidatas.IndexOf(escolhida);
                r.Kills.Add(escolhida);
                float ate = escolhida.T;
                // The chain walks outward in the order of Atos. Each kill kept moves the reference
                // point, so kills at 40, 55 and 70, starting from 70, all join because each gap is
                // under 20 s. A kill that is skipped does not break the chain; only a gap does.
                for (int j = i - 1; j >= 0; j--)              // para trás: vista e corrente, ou do mesmo matador
                {
                    var k = candidatas[j];
                    if (ate - k.T > CORRENTE) break;
                    // An unseen kill joins only if it has the same killer as the chosen one, and
                    // only when that killer is known (A ≥ 0).
                    if (vista.Contains(k) || (escolhida.A >= 0 && k.A == escolhida.A)) { r.Kills.Insert(0, k); ate = k.T; }
                }
                ate = escolhida.T;
                for (int j = i + 1; j < candidatas.Count; j++) // para frente: do mesmo jeito
                {
                    var k = candidatas[j];
                    if (k.T - ate > CORRENTE) break;
                    if (vista.Contains(k) || (escolhida.A >= 0 && k.A == escolhida.A)) { r.Kills.Add(k); ate = k.T; }
                }
                float rini = r.Kills[0].T, rfim = r.Kills[r.Kills.Count - 1].T;
                a0 = rini - ANTES_DA_KILL; a1 = rfim + DEPOIS_DA_KILL;
                var reunioes = Reunioes(g);
                foreach (var v in reunioes)
                {
                    // A meeting that starts at most 8 s after the last kill ends the clip 1 s into
                    // the meeting. For example, last kill at 60 and meeting at 65 gives an end of
                    // 66, with Report at 65.
                    if (v[0] >= rfim - 0.001f && v[0] - rfim <= REPORT_ATE)
                    { a1 = v[0] + DEPOIS_DO_REPORT; r.Report = v[0]; break; }
                }
                foreach (var v in reunioes)
                {
                    // A start that falls inside a meeting moves to 1 s before that meeting ends.
                    // It never moves past the first kill of the chain.
                    if (a0 > v[0] && a0 < v[1]) { a0 = Math.Min(rini, v[1] - DEPOIS_DO_REPORT); break; }
                }
            }
            else
            {
                Ato marcador = null;
                foreach (var m in g.Marcadores)
                    if (m != null && float.IsFinite(m.T) && m.T >= wini && m.T <= wfim) if (marcador == null || m.T >= marcador.T) marcador = m;
                if (marcador != null)
                {
                    r.Tipo = "marcador"; r.Marcador = marcador;
                    a0 = marcador.T - F9_ANTES; a1 = marcador.T + F9_DEPOIS;
                }
                else
                {
                    Ato ej = null;
                    foreach (var a in g.Atos)
                        if (a != null && a.Tipo == TipoAto.Ejetado && a.T >= wini && a.T <= wfim && a.T <= agulha)
                            if (ej == null || a.T >= ej.T) ej = a;
                    if (ej == null) foreach (var a in g.Atos)
                            if (a != null && a.Tipo == TipoAto.Ejetado && a.T > agulha && a.T <= wfim)
                                if (ej == null || a.T < ej.T) ej = a;
                    if (ej != null)
                    {
                        r.Tipo = "ejecao"; r.Ejecao = ej;
                        a0 = ej.T - EJECAO_ANTES; a1 = ej.T + EJECAO_DEPOIS;
                    }
                    else
                    {
                        r.Tipo = "nada";
                        a0 = agulha - NADA_ANTES; a1 = agulha + NADA_DEPOIS;
                    }
                }
            }

            r.Cortes.AddRange(Montar(g, origem, a0, a1, agulha));
            r.Nome = Nome(g, r, nomeVermelho, tituloDoSalvo, origem);
            r.Pegou = Pegou(g, r, nomeVermelho, origem);
            return r;
        }

        /// <summary>
        /// [ini, fim] dentro dos pedaços da origem, com teto de 180 s e as pontas nos quadros da gravação.
        /// Cada corte fica com pelo menos meio segundo, ou sai.
        /// </summary>
        public static List<float[]> Montar(Gravacao g, List<float[]> origem, float ini, float fim, float agulha)
        {
            var cortes = new List<float[]>();
            if (origem == null || origem.Count == 0) return cortes;
            float[] T = g != null ? g.T : null;
            // An empty or inverted window gets half a second.
            if (!(fim > ini)) fim = ini + 0.5f;
            var cs = Intersecao(origem, ini, fim);
            if (cs.Count == 0)            // a janela caiu na folga entre dois pedaços: o pedaço mais perto da agulha
            {
                float[] perto = null; float melhor = float.MaxValue;
                foreach (var o in origem)
                {
                    float d = agulha < o[0] ? o[0] - agulha : agulha > o[1] ? agulha - o[1] : 0f;
                    if (d < melhor) { melhor = d; perto = o; }
                }
                // This keeps the window's length, or the piece's length if shorter, and ends at
                // the window's end held inside the piece. For example, piece [200, 260] and window
                // [150, 180] give [200, 230].
                float minimo = Math.Min(fim - ini, perto[1] - perto[0]);
                float fim2 = Math.Min(perto[1], Math.Max(perto[0] + minimo, Math.Min(fim, perto[1])));
                cs.Add(new float[] { Math.Max(perto[0], fim2 - minimo), fim2 });
            }
            float duracao = 0f;
            foreach (var c in cs) duracao += c[1] - c[0];
            // The length is cut from the front: whole leading cuts are removed, then the first cut
            // left starts later. For example, 100 s + 120 s turns into 60 s + 120 s.
            while (duracao > TETO + 0.0005f && cs.Count > 0)
            {
                var c = cs[0];
                float tirar = duracao - TETO;
                if (c[1] - c[0] <= tirar + 0.0005f) { duracao -= (c[1] - c[0]); cs.RemoveAt(0); }
                else { c[0] += tirar; duracao = TETO; }
            }
            foreach (var c in cs)
            {
                // as pontas vão para os quadros da gravação, sem sair do pedaço da origem
                float li, ls;
                AlcasDoCorte.LimitesNaOrigem(origem, c, out li, out ls);
                // The start is rounded toward −1 and the end toward +1. If the result leaves the
                // piece, the edge of the piece is rounded the other way, and if that still fails,
                // the edge itself is used.
                float c0 = AlcasDoCorte.NoQuadro(T, c[0], -1);
                if (c0 < li - 0.0005f) c0 = AlcasDoCorte.NoQuadro(T, li, 1);
                if (c0 < li - 0.0005f) c0 = li;
                float c1 = AlcasDoCorte.NoQuadro(T, c[1], 1);
                if (c1 > ls + 0.0005f) c1 = AlcasDoCorte.NoQuadro(T, ls, -1);
                if (c1 > ls + 0.0005f) c1 = ls;
                if (c1 - c0 < 0.5f - 0.0005f)
                {
                    // curto demais: estica até o mínimo, se o pedaço tiver espaço para isso
                    if (ls - li < 0.5f - 0.0005f) continue;
                    float m1 = Math.Min(ls, c0 + 0.5f);
                    float q1 = AlcasDoCorte.NoQuadro(T, m1, 1);
                    if (q1 > ls + 0.0005f) q1 = AlcasDoCorte.NoQuadro(T, ls, -1);
                    c1 = q1 <= ls + 0.0005f && q1 >= m1 - 0.0005f ? q1 : m1;
                    // When the piece's end blocked the extension, the start is pulled back
                    // instead.
                    if (c1 - c0 < 0.5f - 0.0005f)
                    {
                        float m0 = Math.Max(li, c1 - 0.5f);
                        float q0 = AlcasDoCorte.NoQuadro(T, m0, -1);
                        if (q0 < li - 0.0005f) q0 = AlcasDoCorte.NoQuadro(T, li, 1);
                        c0 = q0 >= li - 0.0005f && q0 <= m0 + 0.0005f ? q0 : m0;
                    }
                }
                if (c1 - c0 >= 0.5f - 0.0005f && c0 >= li - 0.0005f && c1 <= ls + 0.0005f) cortes.Add(new float[] { c0, c1 });
            }
            // Frame snapping can push the total back over TETO. The loop stops after 64 rounds
            // even if it is still over.
            int guarda = 0;
            while (cortes.Count > 0 && Trecho.DuracaoDosCortes(cortes) > TETO + 0.0005f && guarda++ < 64)
            {
                // as pontas nos quadros podem ter passado do teto: anda o começo um quadro, ou tira de uma vez o que sobra
                var c = cortes[0];
                float rolar = AlcasDoCorte.QuadroVizinho(T, c[0], 1);
                // With no frames, or no later frame, the start jumps forward by the whole excess
                // at once.
                if (T == null || T.Length == 0 || rolar <= c[0] + 1e-05f) rolar = c[0] + (Trecho.DuracaoDosCortes(cortes) - TETO);
                // A first cut that would fall below half a second is removed whole.
                if (c[1] - rolar < 0.5f - 0.0005f) cortes.RemoveAt(0);
                else c[0] = rolar;
            }
            return cortes;
        }

        /// <summary>O que está dentro da janela nos pedaços; está em ordem e não se cruza, se a origem estava.</summary>
        private static List<float[]> Intersecao(List<float[]> origem, float ini, float fim)
        {
            var r = new List<float[]>();
            foreach (var o in origem)
            {
                float a = Math.Max(o[0], ini), b = Math.Min(o[1], fim);
                // Overlaps of 0.01 s or less are dropped.
                if (b - a > 0.01f) r.Add(new float[] { a, b });
            }
            return r;
        }

        /// <summary>O nome do jogador, pela gente da gravação.</summary>
        private static string NomeDe(Gravacao g, int id)
        {
            if (g == null || id < 0) return null;
            Pessoa p;
            return g.Gente.TryGetValue(id, out p) && !string.IsNullOrWhiteSpace(p.Nome) ? p.Nome.Trim() : null;
        }

        /// <summary>O matador de todas; se as kills são de gente diferente, ou nenhuma é, não tem.</summary>
        private static int MatadorUnico(List<Ato> ks)
        {
            if (ks == null || ks.Count == 0) return -1;
            int m = ks[0].A;
            foreach (var k in ks) if (k.A != m) return -1;
            return m;
        }

        /// <summary>A sala como locução da frase, com o artigo do gênero: "no Refeitório", "na Cafeteria", "no Admin".</summary>
        public static string NaSala(string sala)
        {
            if (string.IsNullOrWhiteSpace(sala)) return null;
            string nome = sala.Trim();
            // Only the first letter changes, using pt-BR casing. The rest of the name is kept as
            // given.
            nome = char.ToUpper(nome[0], System.Globalization.CultureInfo.GetCultureInfo("pt-BR")) + nome.Substring(1);
            string baixa = nome.ToLowerInvariant();
            // Uma sala que não case cai em "no".
            string art;
            // Order matters: "as" and "ões" must be tested before the bare "s". For example,
            // "Comunicações" gives "nas", not "nos".
            if (baixa == "admin" || baixa == "o2") art = "no";
            else if (baixa.EndsWith("as") || baixa.EndsWith("ões")) art = "nas";
            else if (baixa.EndsWith("s")) art = "nos";
            else if (baixa.EndsWith("a") || baixa.EndsWith("ção") || baixa.EndsWith("são") || baixa.EndsWith("dade") || baixa.EndsWith("gem")) art = "na";
            else art = "no";
            return art + " " + nome;
        }

        /// <summary>A sala da kill, se o ato traz uma em Texto.</summary>
        public static string SalaDa(Ato k) { return k != null && k.Tipo == TipoAto.Kill && !string.IsNullOrWhiteSpace(k.Texto) ? k.Texto.Trim() : null; }

        public static string Nome(Gravacao g, ResultadoDaJanela r, bool nomeVermelho, string tituloDoSalvo, List<float[]> origem)
        {
            string baseNome;
            switch (r.Tipo)
            {
                case "kill": baseNome = NomeDaKill(g, r.Kills, r.Escolhida, nomeVermelho, origem); break;
                case "marcador": baseNome = r.Marcador != null && !string.IsNullOrWhiteSpace(r.Marcador.Texto) ? r.Marcador.Texto.Trim() : "Momento · " + TextosDoSalvar.Relogio(TextosDoSalvar.NoClipe(origem, r.Marcador != null ? r.Marcador.T : r.Agulha)); break;
                case "ejecao": baseNome = "Ejeção · " + TextosDoSalvar.Relogio(TextosDoSalvar.NoClipe(origem, r.Ejecao.T)); break;
                default: baseNome = "Momento · " + TextosDoSalvar.Relogio(TextosDoSalvar.NoClipe(origem, r.Agulha)); break;
            }
            if (!string.IsNullOrWhiteSpace(tituloDoSalvo)) baseNome = tituloDoSalvo.Trim() + " — " + baseNome;
            // The title is prepended before the 60-character cut, so a long title can push out the
            // kill part.
            return TextosDoSalvar.Cortar(baseNome, 60);
        }

        /// <summary>
        /// "Kill de fulano no Refeitório", quando se sabe quem matou e a sala foi gravada.
        /// Se falta um dos dois, vai também o tempo da kill no clipe.
        /// </summary>
        public static string NomeDaKill(Gravacao g, List<Ato> kills, Ato escolhida, bool nomeVermelho, List<float[]> origem)
        {
            if (kills == null || kills.Count == 0) kills = new List<Ato> { escolhida };
            if (escolhida == null) escolhida = kills[kills.Count - 1];
            int matador = MatadorUnico(kills);
            // Two or more kills count as a run when one killer did them all. With names hidden,
            // the killers may be different.
            bool corrida = kills.Count >= 2 && (matador >= 0 || !nomeVermelho);
            string prefixo = !corrida ? "Kill" : (kills.Count == 2 ? "Kill dupla" : "Kills");
            // A run is named after its single killer, or gets no name if the killers differ. A
            // lone kill uses the chosen kill's killer.
            string nome = nomeVermelho ? NomeDe(g, corrida ? matador : escolhida.A) : null;
            string sala = NaSala(SalaDa(escolhida));
            string qual = TextosDoSalvar.Relogio(TextosDoSalvar.NoClipe(origem, escolhida.T));
            var sb = new StringBuilder(prefixo);
            if (nome != null) sb.Append(" de ").Append(nome);
            if (sala != null) sb.Append(' ').Append(sala);
            // The kill time in the clip is added whenever the name or the room is missing.
            if (nome == null || sala == null) sb.Append(" · ").Append(qual);
            return sb.ToString();
        }

        public static string Pegou(Gravacao g, ResultadoDaJanela r, bool nomeVermelho, List<float[]> origem)
        {
            Func<float, string> rel = delegate (float t) { return TextosDoSalvar.Relogio(TextosDoSalvar.NoClipe(origem, t)); };
            string rep = r.Report >= 0f ? " e o report (" + rel(r.Report) + ")" : "";
            switch (r.Tipo)
            {
                case "kill":
                    var ks = r.Kills.Count > 0 ? r.Kills : new List<Ato> { r.Escolhida };
                    if (ks.Count == 1)
                    {
                        string n = nomeVermelho ? NomeDe(g, ks[0].A) : null;
                        return "pegou a kill" + (n != null ? " de " + n : "") + " (" + rel(ks[0].T) + ")" + rep;
                    }
                    var tempos = new StringBuilder();
                    foreach (var k in ks) { if (tempos.Length > 0) tempos.Append(", "); tempos.Append(rel(k.T)); }
                    int dono = MatadorUnico(ks);
                    string nomeDono = nomeVermelho && dono >= 0 ? NomeDe(g, dono) : null;
                    return "pegou " + ks.Count + " kills" + (nomeDono != null ? " de " + nomeDono : "") + " (" + tempos + ")" + rep;
                case "marcador": return "pegou o seu marcador (" + rel(r.Marcador.T) + ")";
                case "ejecao": return "pegou a ejeção (" + rel(r.Ejecao.T) + ")";
                // The constants are formatted by the current culture; 20f and 3f print as "20" and
                // "3".
                default: return "os " + NADA_ANTES + " s antes de onde você estava e " + NADA_DEPOIS + " s depois";
            }
        }

        /// <summary>O pedaço em que a agulha cai, ou o mais perto dela; no empate, o primeiro. Devolve uma cópia.</summary>
        public static float[] PedacoDaAgulha(List<float[]> pedacos, float agulha)
        {
            if (pedacos == null || pedacos.Count == 0) return null;
            float[] perto = null; float melhor = float.MaxValue;
            foreach (var a in pedacos)
            {
                float d = agulha < a[0] ? a[0] - agulha : agulha > a[1] ? agulha - a[1] : 0;
                // A distance must be better by more than 0.0005 to win, so on near ties the
                // earlier piece stays.
                if (d < melhor - 0.0005f) { melhor = d; perto = a; }
            }
            // A new array is returned, so the caller can change it without touching the list.
            return new[] { perto[0], perto[1] };
        }

        /// <summary>
        /// Se o corte novo começa no começo. Com a partida inteira aberta e usada, vale se ele começa onde começa a origem;
        /// senão, só o que o salvo dizia, e só se o corte começa onde o do salvo começava.
        /// </summary>
        public static bool? ComecaNoComeco(bool abertoEhAPartida, bool usouInteira, List<float[]> origemAberta, List<float[]> cortesNovos, List<float[]> cortesDoSalvo, bool? doSalvo)
        {
            var cs = Trecho.NormalizarCortes(cortesNovos ?? new List<float[]>());
            if (cs.Count == 0) return false;
            var salvos = Trecho.NormalizarCortes(cortesDoSalvo ?? new List<float[]>());
            // Starts within 0.0015 s count as the same.
            bool porPontas = salvos.Count > 0 && Math.Abs(cs[0][0] - salvos[0][0]) <= 0.0015f;
            if (abertoEhAPartida && usouInteira && origemAberta != null && origemAberta.Count > 0 && Math.Abs(cs[0][0] - Trecho.NormalizarCortes(origemAberta)[0][0]) <= 0.0015f) return true;
            if (!porPontas) return false;
            return doSalvo;
        }

        /// <summary>O nome de um corte já feito: pela última kill dentro dele, o marcador, a ejeção ou o tempo do começo,
        /// com o título do salvo antes.</summary>
        public static string NomeDosCortes(Gravacao g, List<float[]> cortes, bool nomeVermelho, string tituloDoSalvo, bool inteira)
        {
            var origem = Origem(g);
            var cs = Trecho.NormalizarCortes(cortes ?? new List<float[]>());
            string nome;
            if (inteira) nome = NomeDaPartidaInteira(g);
            else
            {
                Func<float, bool> dentro = delegate (float t)
                {
                    // There is 0.05 s of slack on each side of every cut.
                    foreach (var c in cs) if (t >= c[0] - 0.05f && t <= c[1] + 0.05f) return true;
                    return false;
                };
                var noCorte = new List<Ato>();
                if (g != null)
                    foreach (var a in g.Atos)
                        if (a != null && a.Tipo == TipoAto.Kill && dentro(a.T)) noCorte.Add(a);
                if (noCorte.Count > 0)
                {
                    // o nome da última; se o matador dela é também de outras do corte, a corrida
                    var ultima = noCorte[noCorte.Count - 1];
                    // When the last kill's killer is unknown (−1), this list is empty and only
                    // that kill is named.
                    var corrida = noCorte.FindAll(delegate (Ato k) { return k.A == ultima.A && ultima.A >= 0; });
                    nome = NomeDaKill(g, corrida.Count > 0 ? corrida : new List<Ato> { ultima }, ultima, nomeVermelho, origem);
                }
                else
                {
                    Ato marcador = null, ej = null;
                    if (g != null)
                    {
                        // The last one in list order wins.
                        foreach (var m in g.Marcadores) if (m != null && dentro(m.T)) marcador = m;
                        foreach (var a in g.Atos) if (a != null && a.Tipo == TipoAto.Ejetado && dentro(a.T)) ej = a;
                    }
                    float t0 = cs.Count > 0 ? cs[0][0] : 0f;
                    if (marcador != null) nome = !string.IsNullOrWhiteSpace(marcador.Texto) ? marcador.Texto.Trim() : "Momento · " + TextosDoSalvar.Relogio(TextosDoSalvar.NoClipe(origem, marcador.T));
                    else if (ej != null) nome = "Ejeção · " + TextosDoSalvar.Relogio(TextosDoSalvar.NoClipe(origem, ej.T));
                    else nome = "Momento · " + TextosDoSalvar.Relogio(TextosDoSalvar.NoClipe(origem, t0));
                }
            }
            if (!string.IsNullOrWhiteSpace(tituloDoSalvo)) nome = tituloDoSalvo.Trim() + " — " + nome;
            return TextosDoSalvar.Cortar(nome, 60);
        }

        /// <summary>O nome de uma partida inteira: "Partida de dd/MM no mapa".
        /// A data da gravação, não a de hoje.</summary>
        public static string NomeDaPartidaInteira(Gravacao g)
        {
            if (g == null) return "Partida";
            string mapa = Gravacao.NomeDoMapa(g.MapId);
            DateTime quando;
            // Only an Id in this exact format gives a date. Any other Id is named without one.
            if (!DateTime.TryParseExact(g.Id ?? "", "yyyy-MM-dd_HH-mm-ss",
                    System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out quando))
                return "Partida no " + mapa;
            return "Partida de " + quando.ToString("dd/MM", System.Globalization.CultureInfo.InvariantCulture) + " no " + mapa;
        }
    }
}
