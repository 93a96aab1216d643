/*
 * Builds, for one replay actor at a chosen time, the list of ability rows shown beside that
 * player. De returns a cached list per actor and only calls Calcular when the recording, the 1/20
 * s step or the actor's dead, vent or shapeshift state changes. Calcular reads the recording
 * owner's recorded cooldown snapshots and projects everyone else's from the timeline events in
 * g.Atos. Invisibility and vent histories are built once per recording by MontarHistoricos into
 * shared dictionaries. Relogio turns a remaining time into a timed row, which shows as stopped
 * during a meeting. Esquecer empties all of this shared state.
 */
using System.Collections.Generic;
using AmongUs.GameOptions;
using UnityEngine;

namespace PribeTia
{
    /// <summary>
    /// Estado das habilidades de um jogador NO TEMPO ESCOLHIDO, lido da própria gravação: o dono da gravação pelas recargas
    /// gravadas (g.EuRecargas), os outros por projeção da linha do tempo (caças, reuniões, transformações, invisibilidade e
    /// dutos). Durante a reunião o relógio mostra a marca de parado.
    /// </summary>
    public static class Recargas
    {
        /// <summary>
        /// One display row. Resta and Max drive a progress value. TemRelogio marks rows built by
        /// Relogio, and EhKill marks the kill timer. EmUso marks an ability that is active right
        /// now.
        /// </summary>
        public struct Linha
        {
            public string Nome;
            public string Valor;
            public bool Pronto;
            public bool TemRelogio;
            public bool EhKill;
            public float Resta;
            public float Max;
            public bool EmUso;
        }

        /// <summary>
        /// The last result for one actor, together with the inputs it was computed from. Any input
        /// that differs makes De recompute.
        /// </summary>
        private sealed class Memoria
        {
            public Gravacao G;
            public int Passo;
            public bool Morto;
            public bool NoDuto;
            public int Transformado;
            public List<Linha> Linhas;
        }

        /// <summary>
        /// The recording whose histories are currently held in _invisG and _dutoG. It is compared
        /// by reference.
        /// </summary>
        private static Gravacao _histG;
        private static readonly Dictionary<int, Memoria> _memoria = new Dictionary<int, Memoria>();
        /// <summary>Tempo das mudanças do estado de invisível do Phantom na gravação, por jogador.</summary>
        static readonly Dictionary<int, List<KeyValuePair<float, bool>>> _invisG = new Dictionary<int, List<KeyValuePair<float, bool>>>();
        /// <summary>
        /// Vent enter and exit changes per player, stored in the same format as _invisG as time and
        /// new-state pairs.
        /// </summary>
        static readonly Dictionary<int, List<KeyValuePair<float, bool>>> _dutoG = new Dictionary<int, List<KeyValuePair<float, bool>>>();

        /// <summary>
        /// After this, the next De recomputes for every actor, and MontarHistoricos rebuilds even
        /// for a recording it has already seen.
        /// </summary>
        public static void Esquecer()
        {
            _memoria.Clear();
            _histG = null;
            _invisG.Clear();
            _dutoG.Clear();
        }

        /// <summary>
        /// Linhas de habilidade do jogador no tempo t. Cache por jogador, renovado a cada passo de 1/20 s de cena, a cada
        /// gravação nova ou quando muda morto/duto/transformado.
        /// </summary>
        public static List<Linha> De(Palco.Ator a, float t)
        {
            var g = Tocador.G;
            if (a == null || g == null) return new List<Linha>();
            // Quantises time to 20 steps per second, so t=3.14 gives step 62 and t=3.16 gives 63.
            // Queries inside the same step reuse the cached list.
            int passo = Mathf.FloorToInt(t * 20f);
            // A cache hit requires the same recording instance, the same step and an unchanged
            // actor state. A meeting starting or ending inside a step shows up only at the next
            // step.
            if (_memoria.TryGetValue(a.Id, out var m) && m.G == g && m.Passo == passo && m.Morto == a.Morto && m.NoDuto == a.NoDuto && m.Transformado == a.Transformado) return m.Linhas;
            var l = Calcular(a, g, t);
            // The first query for this actor creates the entry. Later misses overwrite that entry
            // in place.
            if (m == null) { m = new Memoria(); _memoria[a.Id] = m; }
            m.G = g; m.Passo = passo; m.Morto = a.Morto; m.NoDuto = a.NoDuto; m.Transformado = a.Transformado; m.Linhas = l;
            return l;
        }

        /// <summary>Monta uma vez por gravação os históricos de invisível (Phantom) e de duto.</summary>
        private static void MontarHistoricos(Gravacao g)
        {
            // The histories are rebuilt only when the recording object changes.
            if (_histG == g) return;
            _histG = g;
            _invisG.Clear();
            _dutoG.Clear();
            foreach (var h in g.Habilidades)
            {
                // Only the two exact texts below flip the state. Other texts starting with
                // "Phantom:" are skipped.
                if (h.Texto == null || !h.Texto.StartsWith("Phantom:")) continue;
                bool sumiu = h.Texto == "Phantom:sumir";
                if (sumiu || h.Texto == "Phantom:aparecer") Mudanca(_invisG, h.A, h.T, sumiu);
            }
            // Each vent record's Flag is stored as the in-vent state at its time.
            foreach (var d in g.Dutos) Mudanca(_dutoG, d.A, d.T, d.Flag);
            int invis = 0, dutos = 0;
            foreach (var l in _invisG.Values) invis += l.Count;
            foreach (var l in _dutoG.Values) dutos += l.Count;
            if (invis + dutos > 0) Plugin.Registro.LogInfo($"[replay] recargas: históricos da gravação — {invis} mudança(s) de invisível, {dutos} de duto (valem desde o começo da partida)");
        }

        /// <summary>
        /// Appends a change only when it differs from the player's last state, with an empty list
        /// counting as false. For example, the states false, true, true, false at times 1, 2, 3, 4
        /// store only (2, true) and (4, false).
        /// </summary>
        private static void Mudanca(Dictionary<int, List<KeyValuePair<float, bool>>> d, int id, float t, bool estado)
        {
            if (!d.TryGetValue(id, out var l)) { l = new List<KeyValuePair<float, bool>>(); d[id] = l; }
            bool atual = l.Count > 0 && l[l.Count - 1].Value;
            if (atual == estado) return;
            l.Add(new KeyValuePair<float, bool>(t, estado));
        }

        /// <summary>O histórico da gravação quando ela tem algum; senão o dos quadros.</summary>
        private static List<KeyValuePair<float, bool>> HistoricoMelhor(Dictionary<int, List<KeyValuePair<float, bool>>> daGravacao, Dictionary<int, List<KeyValuePair<float, bool>>> dosQuadros, int id)
        {
            // If the recording has a history for any player, it is used for all players. A player
            // missing from it gets an empty list, and the frame history is not consulted.
            if (daGravacao.Count > 0) return daGravacao.TryGetValue(id, out var l) ? l : new List<KeyValuePair<float, bool>>();
            return Historico(dosQuadros, id);
        }

        private static List<Linha> Calcular(Palco.Ator a, Gravacao g, float t)
        {
            var o = new List<Linha>();
            MontarHistoricos(g);
            // Only the recording's owner gets exact values, and only when cooldown snapshots
            // exist.
            bool euJogador = a.Id == g.Eu && g.EuRecargas.Count > 0;
            // o estado da recarga NO TEMPO t: só o dono da gravação tem as colunas gravadas (T/KillRestante/HabRestante)
            float[] ap = null;
            // Keeps the last snapshot whose time, s[0], is at or before t. The early break assumes
            // the snapshots are in ascending time order. Columns 1 and 2 hold the remaining kill
            // and ability times, and a negative value means there is no value.
            if (euJogador) foreach (var s in g.EuRecargas) { if (s[0] > t) break; ap = s; }
            // no tempo atual do tocador vale a reunião da cena ao vivo
            bool emReuniao = (t == Tocador.T ? Tocador.ReuniaoAgora() : g.ReuniaoEm(t)) != null;
            // A clip counts from 0; a full recording counts from its first frame time.
            float tInicio = g.EhTrecho ? 0f : (g.T.Length > 0 ? g.T[0] : 0f);

            // A dead actor gets only this row, with no ability or vent rows.
            if (a.Morto) { o.Add(new Linha { Nome = "Estado", Valor = "morto (fantasma)" }); return o; }
            if (a.P.Imp)
            {
                // Subtracts the time elapsed since the snapshot, except during a meeting, where
                // the value stays frozen. For example, snapshot [40, 12] at t=45 gives 7 s.
                if (ap != null && ap[1] >= 0f) o.Add(Relogio("Kill", Mathf.Max(0f, ap[1] - (emReuniao ? 0f : t - ap[0])), false, emReuniao, Opcao(g, FloatOptionNames.KillCooldown, 25f), kill: true));
                else
                {
                    // projeção pela linha do tempo: a última caça do jogador ou o fim da última reunião zera o palpite
                    var max = Opcao(g, FloatOptionNames.KillCooldown, 25f);
                    float ultima = tInicio;
                    // The projection starts from min(10, max). With max 25, no events, a start
                    // time of 0 and t=4, it gives about 6 s.
                    float apos = Mathf.Min(10f, max); // cooldown de partida começa em 10s
                    foreach (var at in g.Atos)
                    {
                        if (at.T > t) break;
                        // The end of any meeting resets every impostor's guess, while a kill
                        // resets only this player's.
                        if (at.Tipo == TipoAto.ReuniaoOff) { ultima = at.T; apos = max; }
                        else if (at.Tipo == TipoAto.Caca && at.A == a.Id) { ultima = at.T; apos = max; }
                    }
                    o.Add(Relogio("Kill", Mathf.Max(0f, apos - (t - ultima)), true, emReuniao, max, kill: true));
                }
            }
            switch (a.Papel)
            {
                case RoleTypes.Shapeshifter:
                {
                    float rec = Opcao(g, (FloatOptionNames)1000, 10f), dur = Opcao(g, (FloatOptionNames)1001, 30f);
                    // dentro and tIni track an active shapeshift. A meeting start ends it, and
                    // shifts made during a meeting are ignored. A shift older than its duration
                    // plus 1 s is treated as expired at tIni + dur.
                    float ultima = tInicio; bool dentro = false; bool emRee = false; float tIni = 0f;
                    foreach (var at in g.Atos)
                    {
                        if (at.T > t) break;
                        if (at.Tipo == TipoAto.ReuniaoOn) { emRee = true; if (dentro) { dentro = false; ultima = at.T; } }
                        if (at.Tipo == TipoAto.ReuniaoOff) { emRee = false; ultima = at.T; dentro = false; }
                        if (at.Tipo == TipoAto.Metamorfo && at.A == a.Id)
                        {
                            // A target equal to the shifter, or a negative target, counts as
                            // changing back. The cooldown then runs from that time only if a shift
                            // was active.
                            if (at.B == at.A || at.B < 0) { if (dentro) ultima = at.T; dentro = false; }
                            else if (!emRee) { dentro = true; tIni = at.T; }
                        }
                    }
                    // passou da duração: já voltou
                    if (dentro && dur > 0.01f && t - tIni > dur + 1f) { dentro = false; ultima = tIni + dur; }
                    if (dentro)
                    {
                        float resta = Mathf.Max(0f, dur - (t - tIni));
                        // The target's name comes from the actor's live Transformado, not from the
                        // timeline.
                        o.Add(new Linha { Nome = "Metamorfo", Valor = "transformado em " + g.NomeDe(a.Transformado) + " · volta em ~" + Seg(resta), EmUso = true, Resta = resta, Max = Mathf.Max(dur, 0.01f) });
                    }
                    else if (ap != null && ap[2] >= 0f) o.Add(Relogio("Metamorfo", Mathf.Max(0f, ap[2] - (t - ap[0])), false, emReuniao, rec));
                    else o.Add(Relogio("Metamorfo", Mathf.Max(0f, rec - (t - ultima)), true, emReuniao, rec));
                    break;
                }
                case RoleTypes.Phantom:
                {
                    float rec = Opcao(g, (FloatOptionNames)1500, 30f), dur = Opcao(g, (FloatOptionNames)1501, 10f);
                    // This uses the recording's history when it has one; otherwise it falls back
                    // to the history collected from frames.
                    var hist = HistoricoMelhor(_invisG, Tocador.Invisivel, a.Id);
                    bool invisivel = false; float desde = tInicio;
                    foreach (var kv in hist) { if (kv.Key > t) break; invisivel = kv.Value; desde = kv.Key; }
                    // a reunião desfaz a invisibilidade
                    foreach (var at in g.Atos)
                    {
                        if (at.T > t) break;
                        // A meeting start ends invisibility only while invisible. A meeting end
                        // always moves desde, so the projected cooldown restarts when the meeting
                        // ends.
                        if (at.Tipo == TipoAto.ReuniaoOn && at.T > desde && invisivel) { desde = at.T; invisivel = false; }
                        else if (at.Tipo == TipoAto.ReuniaoOff && at.T > desde) { desde = at.T; invisivel = false; }
                    }
                    if (invisivel)
                    {
                        float resta = Mathf.Max(0f, dur - (t - desde));
                        o.Add(new Linha { Nome = "Espectro", Valor = "INVISÍVEL · volta em ~" + Seg(resta), EmUso = true, Resta = resta, Max = Mathf.Max(dur, 0.01f) });
                    }
                    else if (ap != null && ap[2] >= 0f) o.Add(Relogio("Espectro", Mathf.Max(0f, ap[2] - (t - ap[0])), false, emReuniao, rec));
                    else o.Add(Relogio("Espectro", Mathf.Max(0f, rec - (t - desde)), true, emReuniao, rec));
                    break;
                }
                case RoleTypes.Engineer:
                {
                    float rec = Opcao(g, (FloatOptionNames)1300, 30f), maxDentro = Opcao(g, (FloatOptionNames)1301, 15f);
                    var hist = HistoricoMelhor(_dutoG, Tocador.Duto, a.Id);
                    bool dentro = false; float desde = tInicio;
                    // desde ends up at the last change at or before t, or tInicio if there is
                    // none. The cooldown is projected from that time, including from the moment
                    // the player left the vent.
                    foreach (var kv in hist) { if (kv.Key > t) break; dentro = kv.Value; desde = kv.Key; }
                    if (dentro)
                    {
                        float resta = Mathf.Max(0f, maxDentro - (t - desde));
                        o.Add(new Linha { Nome = "Duto", Valor = "dentro · sai em ~" + Seg(resta), EmUso = true, Resta = resta, Max = Mathf.Max(maxDentro, 0.01f) });
                    }
                    else if (ap != null && ap[2] >= 0f) o.Add(Relogio("Duto", Mathf.Max(0f, ap[2] - (t - ap[0])), false, emReuniao, rec));
                    else o.Add(Relogio("Duto", Mathf.Max(0f, rec - (t - desde)), true, emReuniao, rec));
                    break;
                }
                case RoleTypes.Tracker:
                    // Without a recorded value only the configured cooldown is shown, because
                    // nothing on the timeline marks its use.
                    if (ap != null && ap[2] >= 0f) o.Add(Relogio("Localizar", Mathf.Max(0f, ap[2] - (t - ap[0])), false, emReuniao, Opcao(g, (FloatOptionNames)1550, 30f)));
                    else o.Add(new Linha { Nome = "Localizar", Valor = "recarga " + Seg(Opcao(g, (FloatOptionNames)1550, 30f)) + " (o uso não aparece pros outros)" });
                    break;
                case (RoleTypes)18:
                    o.Add(new Linha { Nome = "Corpo", Valor = "derrete em " + Seg(Opcao(g, (FloatOptionNames)1601, 15f)) });
                    break;
                case RoleTypes.Scientist:
                    o.Add(new Linha { Nome = "Sinais vitais", Valor = "recarga " + Seg(Opcao(g, (FloatOptionNames)1200, 15f)) + " (uso não registrado)" });
                    break;
                case (RoleTypes)12:
                    o.Add(new Linha { Nome = "Investigar", Valor = "o uso não aparece pros outros" });
                    break;
                case RoleTypes.Noisemaker:
                    o.Add(new Linha { Nome = "Barulho", Valor = "alerta quando morre" });
                    break;
            }
            // This row is added for any living role, in addition to its ability rows.
            if (a.NoDuto) o.Add(new Linha { Nome = "Agora", Valor = "no duto" });
            // Keeps the list non-empty for roles that have no case above.
            if (o.Count == 0) o.Add(new Linha { Nome = "Habilidade", Valor = "nenhuma" });
            return o;
        }

        /// <summary>Valor da opção pelas opções da partida gravadas.</summary>
        private static float Opcao(Gravacao g, FloatOptionNames nome, float padrao) => OpcoesDaPartida.Float(g, nome, padrao);

        private static List<KeyValuePair<float, bool>> Historico(Dictionary<int, List<KeyValuePair<float, bool>>> d, int id)
            => d.TryGetValue(id, out var l) ? l : new List<KeyValuePair<float, bool>>();

        /// <summary>
        /// Max is at least resta, so the ratio never exceeds 1. A meeting takes priority over
        /// readiness, and at or below 0.05 s the row is ready with Resta forced to 0. aproximado
        /// adds "~" for projected values.
        /// </summary>
        private static Linha Relogio(string nome, float resta, bool aproximado, bool emReuniao, float max, bool kill = false)
        {
            var l = new Linha { Nome = nome, TemRelogio = true, EhKill = kill, Resta = resta, Max = Mathf.Max(max, resta, 0.01f) };
            if (emReuniao) { l.Valor = "parado (reunião)"; return l; }
            if (resta <= 0.05f) { l.Valor = "PRONTO"; l.Pronto = true; l.Resta = 0f; return l; }
            l.Valor = (aproximado ? "~" : "") + Seg(resta);
            return l;
        }

        /// <summary>
        /// Rounds up, so 2.1 shows as "3s" and 0 shows as "0s".
        /// </summary>
        private static string Seg(float s) => Mathf.CeilToInt(s) + "s";
    }
}
