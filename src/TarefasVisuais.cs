using System;
using System.Collections.Generic;
using System.Globalization;
using AmongUs.GameOptions;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using PowerTools;
using UnityEngine;

namespace PribeTia
{
    /// <summary>O efeito na nave que uma tarefa concluída dispara.</summary>
    public enum EfeitoDeTarefa { Escudos, Arma, Escotilha }

    public sealed class DisparoVisual
    {
        public float T;
        public EfeitoDeTarefa Tipo;
        public int Jogador;
        public bool Aproximado;                // tiro reconstruído (não é o instante gravado)
        public bool DeMorto;                   // quem concluiu já estava morto
        public string Origem = "";
    }

    public sealed class Reuniao
    {
        public float Ini;
        public float Fim;
        public Reuniao() { }
        public Reuniao(float ini, float fim) { Ini = ini; Fim = fim; }
    }

    public sealed class JanelaDoScanner
    {
        public int Jogador;
        public float Ini;
        public float Fim;
        public bool IniAproximado = true;      // o começo é reconstruído da duração do scan
        public bool DeMorto;
    }

    public sealed class MedidasVisuais
    {
        public float DuracaoDoScan = TarefasVisuais.SCAN_MEDIDO;   // lida do prefab (ScanDuration) se der
        public int TirosDoAsteroide = 1;                            // ClearAsteroids.MaxStep (lido da nave)
        public float IntervaloDoTiro = 0.5f;       // duração do WeaponFires[0]: entre um tiro e o próximo
    }

    public sealed class PlanoVisual
    {
        public const string T_ESCUDOS = "PrimeShields";
        public const string T_ARMA = "ClearAsteroids";
        public const string T_LIXO = "EmptyGarbage";
        public const string T_CHUTE = "EmptyChute";
        public const string T_SCAN = "SubmitScan";

        public readonly List<DisparoVisual> Disparos = new List<DisparoVisual>();
        public readonly List<JanelaDoScanner> Scans = new List<JanelaDoScanner>();
        public readonly List<DisparoVisual> Escudos = new List<DisparoVisual>();
        public string Motivo = "";
        public bool VisualLigado;
        public int Visuais;          // quantas conclusões no filme eram de tarefas visuais
        public int DeImpostor;
        public int DeFantasma;
        public int Tarefas;          // total de conclusões no filme

        /// <summary>
        /// An empty Motivo means playback is allowed. Any text silences the effects but keeps the
        /// counts for the log.
        /// </summary>
        public bool Toca { get { return Motivo.Length == 0; } }

        /// <summary>Mesma regra da opção do jogo: ligada → todo mundo vê; desligada → só na
        /// visão de quem fez a tarefa. Espectador/livre (pov &lt; 0) só vê com a opção ligada.</summary>
        public bool Visivel(int jogador, int pov) { return VisualLigado || (pov >= 0 && pov == jogador); }

        public int PrimeiroDepois(float t)
        {
            int a = 0, b = Disparos.Count;
            while (a < b)
            {
                int m = (a + b) / 2;
                // Upper bound: returns the first index whose T is strictly greater than t, so a
                // trigger exactly at t counts as already played. This matches the `<= novo` test
                // in Avancar. Example: with T = 1, 2, 2, 3 and t = 2, it returns 3.
                if (Disparos[m].T <= t) a = m + 1; else b = m;
            }
            return a;
        }

        /// <summary>Algum jogador visível nesta visão já ligou o escudo até agora? (lista em ordem de T)</summary>
        public bool EscudoAceso(float t, int pov)
        {
            for (int i = 0; i < Escudos.Count; i++)
            {
                DisparoVisual d = Escudos[i];
                if (d.T > t) break;
                if (Visivel(d.Jogador, pov)) return true;
            }
            return false;
        }

        /// <summary>Conjunto dos jogadores com o scanner ligado em <paramref name="t"/>.</summary>
        public void ScannerEm(float t, int pov, HashSet<int> destino)
        {
            destino.Clear();
            for (int i = 0; i < Scans.Count; i++)
            {
                JanelaDoScanner s = Scans[i];
                if (s.Ini > t) break;
                // The end of a scan window is inclusive, so the scanner is still on at the
                // completion instant itself.
                if (t <= s.Fim && Visivel(s.Jogador, pov)) destino.Add(s.Jogador);
            }
        }
    }

    /// <summary>As tarefas visuais da partida (escudos, tiro dos asteroides, escotilha do lixo/chute,
    /// scan da enfermaria) que o replay recria na cena a partir das conclusões gravadas no filme.
    /// <para>Respeita a opção "Tarefas visuais" da partida: ligada, todo mundo vê; desligada, só
    /// quem fez a tarefa. Tarefa de impostor nunca toca.</para></summary>
    public static class TarefasVisuais
    {
        public static bool Ligado = true;            // [Replay] TarefasVisuais

        public const float SCAN_MEDIDO = 10.2f;        // duração medida do scan
        public const float RAIO_PARADO = 0.25f;     // distância até onde o jogador conta como parado
        public const float ARMA_JANELA_MAX = 22.3f;         // maior janela de tiro considerada
        public const float ARMA_JANELA_MIN = 2f;         // menor janela de tiro considerada
        public const float REUNIAO_CONTAMINA = 1f;     // conclusão até 1 s depois do início da reunião conta como dentro dela
        private static bool _cfgLido;

        private static PlanoVisual _plano;
        private static Gravacao _g;
        private static int _prox;

        // o estado dos escudos na cena
        private static bool _escudosAcesos;
        private static bool _mapaSemEscudos;

        // a sprite original da borda dos escudos, guardada uma vez pra que apagar devolva a mesma
        private static Sprite _bordaOriginal;
        private static bool _bordaGuardada;

        // contadores pra não floodar o log
        private static int _avisosDeMapa;       // um mapa sem escudos/arma/lixo
        private static int _logsDeDisparo;
        private static int _logsReconstruidos;   // tiros aproximados

        // ---------- o PLANO: do filme pros disparos na cena ----------

        /// <summary>Monta o plano a partir do filme e das medidas da nave. <paramref name="motivo"/>
        /// não-vazio = não dá pra reproduzir (opção desligada no .cfg, filme sem as opções, modo
        /// Esconde-esconde, …) e o replay fica mudo, com o aviso.</summary>
        public static PlanoVisual Planejar(Gravacao g, MedidasVisuais m, bool visualLigado, string motivo)
        {
            PlanoVisual p = new PlanoVisual { VisualLigado = visualLigado, Motivo = motivo ?? "" };
            if (g == null) { if (p.Motivo.Length == 0) p.Motivo = "sem gravação"; return p; }
            if (m == null) m = new MedidasVisuais();
            p.Tarefas = g.TarefasFeitas.Count;
            // Recordings before version 3 stay silent.
            if (p.Motivo.Length == 0 && g.Versao < 3)
                p.Motivo = "filme v:" + g.Versao + " (o tipo da tarefa ainda não era o TaskTypes de verdade)";
            if (p.Motivo.Length == 0 && String.Equals(g.Modo, "HideNSeek", StringComparison.OrdinalIgnoreCase))
                p.Motivo = "Esconde-esconde (o jogo sempre devolve 'tarefas visuais desligadas' nesse modo)";
            List<Reuniao> reunioes = Reunioes(g);
            foreach (Ato tf in g.TarefasFeitas)
            {
                string w = tf.Texto;
                if (String.IsNullOrEmpty(w)) continue;
                // Only these five task names take part. Any other completion is not counted in
                // Visuais.
                if (w != PlanoVisual.T_ESCUDOS && w != PlanoVisual.T_ARMA && w != PlanoVisual.T_LIXO
                    && w != PlanoVisual.T_CHUTE && w != PlanoVisual.T_SCAN) continue;
                p.Visuais++;
                Pessoa q;
                // Impostor completions count toward Visuais and DeImpostor but never produce a
                // trigger.
                if (g.Gente.TryGetValue(tf.A, out q) && q != null && q.Imp) { p.DeImpostor++; continue; }   // impostor nunca toca
                bool morto = MortoEm(g, tf.A, tf.T);
                if (morto) p.DeFantasma++;
                if (w == PlanoVisual.T_ESCUDOS)
                {
                    DisparoVisual d = new DisparoVisual { T = tf.T, Tipo = EfeitoDeTarefa.Escudos, Jogador = tf.A, DeMorto = morto, Origem = "conclusão gravada" };
                    // The same object goes into both lists. Disparos plays the animation once;
                    // Escudos drives the lit border state in Estado.
                    p.Disparos.Add(d); p.Escudos.Add(d);
                }
                else if (w == PlanoVisual.T_LIXO || w == PlanoVisual.T_CHUTE)
                {
                    // o lixo e o chute abrem a mesma escotilha (OpenHatch)
                    p.Disparos.Add(new DisparoVisual { T = tf.T, Tipo = EfeitoDeTarefa.Escotilha, Jogador = tf.A, DeMorto = morto, Origem = "conclusão gravada (passo do Armazém)" });
                }
                else if (w == PlanoVisual.T_SCAN)
                {
                    // A scan duration of 0.1 s or less falls back to the measured constant.
                    float dScan = m.DuracaoDoScan > 0.1f ? m.DuracaoDoScan : SCAN_MEDIDO;
                    // The window ends at the recorded completion and its start is worked back from
                    // the scan length, clamped at 0. Example: a completion at 15 with a 10.2 s
                    // scan gives 4.8..15.
                    p.Scans.Add(new JanelaDoScanner { Jogador = tf.A, Ini = Math.Max(0f, tf.T - dScan), Fim = tf.T, DeMorto = morto });
                }
                else
                {
                    TirosDoAsteroide(g, m, reunioes, tf, morto, p.Disparos);
                }
            }
            // Avancar walks this list in order through _prox, and PrimeiroDepois binary-searches
            // it, so it must stay sorted by T. Equal times are ordered by player so the playback
            // order is always the same.
            p.Disparos.Sort((a, b) => a.T != b.T ? a.T.CompareTo(b.T) : a.Jogador.CompareTo(b.Jogador));
            // EscudoAceso stops at the first T after t, which only works in ascending order.
            p.Escudos.Sort((a, b) => a.T.CompareTo(b.T));
            // ScannerEm stops at the first window that starts after t, so the windows must be
            // sorted by Ini.
            p.Scans.Sort((a, b) => a.Ini != b.Ini ? a.Ini.CompareTo(b.Ini) : a.Jogador.CompareTo(b.Jogador));
            return p;
        }

        private static void TirosDoAsteroide(Gravacao g, MedidasVisuais m, List<Reuniao> reunioes, Ato tf, bool morto, List<DisparoVisual> destino)
        {
            int n = Math.Max(1, m.TirosDoAsteroide);
            float janela = 0f;
            // With a single shot there is no stillness lookup, and the shot plays only at the
            // completion time.
            if (n > 1)
            {
                janela = ParadoAntesDe(g, reunioes, tf.A, tf.T);
                // The window is clamped to 2..22.3 s. A player who was never still, so the
                // stillness is 0, still gets a 2 s spread.
                if (janela < ARMA_JANELA_MIN) janela = ARMA_JANELA_MIN;
                if (janela > ARMA_JANELA_MAX) janela = ARMA_JANELA_MAX;
                float iv = m.IntervaloDoTiro > 0.01f ? m.IntervaloDoTiro : 0.5f;
                int maxTiros = (int)(janela / iv) + 1;     // todo tiro leva `iv` (a duração do clipe), então cabem `janela/iv`+1 na janela
                // Example: janela 2 and iv 0.5 give maxTiros 5. A MaxStep of 8 then drops to 5
                // shots, so the clips do not overlap.
                if (n > maxTiros) n = Math.Max(1, maxTiros);
            }
            if (n <= 1)
            {
                destino.Add(new DisparoVisual { T = tf.T, Tipo = EfeitoDeTarefa.Arma, Jogador = tf.A, DeMorto = morto, Origem = "conclusão gravada (último asteroide)" });
                return;
            }
            // Example: tf.T = 30, janela = 2 and n = 5 give inicio 28 and passo 0.5, so shots land
            // at 28, 28.5, 29, 29.5 and 30. A completion at 1 s clamps inicio to 0, which squeezes
            // the spacing to 0.25.
            float inicio = Math.Max(0f, tf.T - janela);
            float passo = (tf.T - inicio) / (n - 1);
            for (int k = 0; k < n; k++)
            {
                // Only the last shot keeps the recorded instant. The earlier ones are marked
                // Aproximado and are logged separately.
                bool ult = k == n - 1;
                destino.Add(new DisparoVisual
                {
                    T = ult ? tf.T : inicio + passo * k,
                    Tipo = EfeitoDeTarefa.Arma,
                    Jogador = tf.A,
                    DeMorto = morto,
                    Aproximado = !ult,
                    Origem = ult ? "conclusão gravada (último asteroide)" : "reconstruído: " + n + " tiros em " + janela.ToString("0.0", CultureInfo.InvariantCulture) + " s parado no console",
                });
            }
        }

        /// <summary>Há quanto tempo o jogador está praticamente parado antes de <paramref name="t"/>:
        /// recua quadro a quadro enquanto ele não sai do <see cref="RAIO_PARADO"/>. Uma reunião
        /// corta a contagem.</summary>
        public static float ParadoAntesDe(Gravacao g, List<Reuniao> reunioes, int jogador, float t)
        {
            int col;
            // A missing column or empty timeline gives 0 here, which TirosDoAsteroide then raises
            // to the 2 s minimum.
            if (g == null || g.T == null || g.T.Length == 0 || !g.Coluna.TryGetValue(jogador, out col)) return 0f;
            Reuniao r = UltimaReuniaoAte(reunioes, t);
            float up = t;
            // A completion inside a meeting, or up to REUNIAO_CONTAMINA after it starts, is
            // measured from just before the meeting. Example: a meeting starts at 100 and a
            // completion comes at 100.8, so counting begins at 99.95. A meeting with no ReuniaoOff
            // keeps Fim == Ini, so only the 1 s margin applies to it.
            if (r != null && (t <= r.Fim || t - r.Ini <= REUNIAO_CONTAMINA)) up = r.Ini - 0.05f;   // conta só até antes da reunião
            Reuniao r2 = UltimaReuniaoAte(reunioes, up);
            // The backward walk never goes past the end of the previous meeting. -1 means there is
            // no such meeting and no floor.
            float chaoReuniao = r2 == null ? -1f : Math.Max(r2.Ini, r2.Fim);
            int ki = g.Quadro(up);
            if (ki < 0) return 0f;
            if (!NoMapa(g, ki, col)) return 0f;
            float xi = g.X[ki, col], yi = g.Y[ki, col];
            // The window is measured from the frame time Quadro picked, not from t itself.
            float fim = g.T[ki], fora = fim;
            for (int k = ki - 1; k >= 0; k--)
            {
                if (chaoReuniao >= 0f && g.T[k] < chaoReuniao) break;
                if (!NoMapa(g, k, col)) break;        // fora do mapa ou morto
                float dx = g.X[k, col] - xi, dy = g.Y[k, col] - yi;
                // Squared distances avoid the square root. A radius of 0.25 becomes a limit of
                // 0.0625.
                if (dx * dx + dy * dy > RAIO_PARADO * RAIO_PARADO) break;
                fora = g.T[k];
                // The walk stops once the stillness reaches the largest window the shots can use
                // anyway. This keeps it from scanning back through the whole recording.
                if (fim - fora >= ARMA_JANELA_MAX) break;
            }
            return Math.Max(0f, fim - fora);
        }

        private static bool NoMapa(Gravacao g, int k, int col)
        {
            byte estado = g.F[k, col];
            // A 255 state in the column is treated as the player not being on the map at that
            // frame.
            if (estado == Gravacao.AUSENTE) return false;
            // In Legado recordings bit 4 is not read as death, so only the 255 state cuts the
            // count.
            return g.Legado || (estado & Gravacao.F_MORTO) == 0;                  // jogador morto não conta
        }

        /// <summary>Na conclusão no instante <paramref name="t"/>, o jogador estava MORTO? Procura o
        /// quadro do instante e lê o estado da coluna dele.</summary>
        public static bool MortoEm(Gravacao g, int jogador, float t)
        {
            int col;
            // Legado recordings never report a player as dead.
            if (g == null || g.Legado || g.T == null || g.T.Length == 0 || !g.Coluna.TryGetValue(jogador, out col)) return false;
            int k = g.Quadro(t);
            if (k < 0) return false;
            byte estado = g.F[k, col];
            return estado != Gravacao.AUSENTE && (estado & Gravacao.F_MORTO) != 0;      // bit de valor 4 = morto
        }

        public static List<Reuniao> Reunioes(Gravacao g)
        {
            List<Reuniao> lista = new List<Reuniao>();
            if (g == null) return lista;
            Reuniao aberta = null;
            foreach (Ato a in g.Atos)
            {
                // A ReuniaoOn that arrives while another meeting is open leaves that earlier
                // meeting with Fim == Ini. A ReuniaoOff with no open meeting, or earlier than its
                // start, is ignored.
                if (a.Tipo == TipoAto.ReuniaoOn) { aberta = new Reuniao(a.T, a.T); lista.Add(aberta); }
                else if (a.Tipo == TipoAto.ReuniaoOff && aberta != null && a.T >= aberta.Ini) { aberta.Fim = a.T; aberta = null; }
            }
            // UltimaReuniaoAte stops at the first Ini after t, so the list must be sorted by
            // start.
            lista.Sort((x, y) => x.Ini.CompareTo(y.Ini));
            return lista;
        }

        private static Reuniao UltimaReuniaoAte(List<Reuniao> reunioes, float t)
        {
            Reuniao ult = null;
            if (reunioes == null) return ult;
            for (int i = 0; i < reunioes.Count; i++) { if (reunioes[i].Ini > t) break; ult = reunioes[i]; }
            return ult;
        }

        // ---------- o replay que toca ----------

        /// <summary>Monta o plano e reseta o progresso — chamar no começo de um replay.</summary>
        public static void Iniciar(Gravacao g)
        {
            Esquecer();
            Preparar(g, true);
        }

        /// <summary>Igual a <see cref="Iniciar"/>, mas sem esquecer o estado da cena e sem repetir
        /// a montagem no log.</summary>
        public static void TrocarGravacao(Gravacao g)
        {
            if (_plano == null)
            {
                Iniciar(g);
                return;
            }

            Preparar(g, false);
        }

        private static void Preparar(Gravacao g, bool logar)
        {
            _g = g;
            LerCfg();
            MedidasVisuais m = new MedidasVisuais();
            string motivo = "";
            bool visualLigado = false;
            try
            {
                if (!Ligado) motivo = "desligado no .cfg ([Replay] TarefasVisuais)";
                else
                {
                    OpcoesDaPartida.GarantirLogica();
                    bool achou;
                    bool vis = OpcoesDaPartida.BoolDaPartida(BoolOptionNames.VisualTasks, false, out achou);
                    if (!achou) motivo = "as opções da partida não vieram gravadas (fonte \"" + OpcoesDaPartida.Fonte + "\"): não dá pra saber se \"Tarefas visuais\" estava ligada";
                    else visualLigado = vis;
                }
                // The ship is measured even when motivo is already set, because the log reports
                // these measurements.
                MedirNaNave(m);
            }
            catch (Exception e) { motivo = "erro preparando: " + e.Message; Plugin.Avisar("[replay] tarefas visuais: " + e.Message); }
            _plano = Planejar(g, m, visualLigado, motivo);
            // _prox also resets when the recording is swapped, so playback position must be set
            // again through Reposicionar.
            _prox = 0;
            // The border sprite is kept only once until Esquecer. A swap through TrocarGravacao
            // therefore keeps the sprite from before any lighting.
            GuardarBordaDosEscudos();
            if (!logar) return;
            CultureInfo iv = CultureInfo.InvariantCulture;
            if (!_plano.Toca)
            {
                Plugin.Registro.LogInfo("[replay] tarefas visuais: NÃO vou tocar — " + _plano.Motivo + " (" + _plano.Visuais + " tarefa(s) visual(is) de " + _plano.Tarefas + " conclusão(ões) no filme)");
                return;
            }
            Plugin.Registro.LogInfo("[replay] tarefas visuais: " + _plano.Visuais + " de " + _plano.Tarefas + " conclusões · " + _plano.Escudos.Count + " escudo(s), " + _plano.Scans.Count + " scan(s) de " + m.DuracaoDoScan.ToString("0.0", iv) + " s, " + _plano.Disparos.Count + " disparo(s) no total · opção da partida \"Tarefas visuais\" " + (_plano.VisualLigado ? "LIGADA (todo mundo viu)" : "DESLIGADA (só na visão de quem fez)") + (_plano.DeImpostor > 0 ? " · " + _plano.DeImpostor + " de impostor descartada(s)" : "") + (_plano.DeFantasma > 0 ? " · " + _plano.DeFantasma + " concluída(s) por quem já estava MORTO (reproduzo igual; ver TarefasVisuais.DeMorto)" : "") + " · " + m.TirosDoAsteroide + " tiro(s) por asteroide");
        }

        /// <summary>Volta ao estado "nunca vi a nave" — chamar entre um replay e outro.</summary>
        public static void Esquecer()
        {
            // Scanners and the border must be restored before _bordaOriginal and _scannerLigado
            // are cleared. Otherwise there is nothing left to restore them from.
            try { DesligarTudo(); } catch { }
            _plano = null;
            _g = null;
            _prox = 0;
            _bordaOriginal = null;
            _bordaGuardada = false;
            _escudosAcesos = false;
            _mapaSemEscudos = false;
            _scannerLigado.Clear();
            _avisosDeMapa = 0;
            _logsDeDisparo = 0;
            _logsReconstruidos = 0;
        }

        /// <summary>Para tudo que o replay ligou: escudo apagado (borda voltando pra original) e
        /// scanner de cada jogador que o replay ligou.</summary>
        public static void DesligarTudo()
        {
            try { ApagarEscudos(); } catch { }
            if (_scannerLigado.Count > 0)
            {
                foreach (int id in new List<int>(_scannerLigado))
                {
                    try { MexerNoScanner(Palco.Achar(id), false); } catch { }
                }
                _scannerLigado.Clear();
            }
        }

        /// <summary>O replay acabou de avançar até <paramref name="novo"/>: toca tudo que o filme
        /// grava até esse instante e ainda não tocou. O estado das coisas é o que
        /// <see cref="Estado"/> reconcilia.</summary>
        public static void Avancar(float novo)
        {
            PlanoVisual p = _plano;
            if (p == null || !p.Toca) return;
            int pov = PovAtual();
            while (_prox < p.Disparos.Count && p.Disparos[_prox].T <= novo)
            {
                DisparoVisual d = p.Disparos[_prox++];
                // A hidden trigger still advances _prox. A one-shot effect skipped in this view
                // does not play later if the view changes; only the lasting state in Estado
                // follows the view.
                if (!p.Visivel(d.Jogador, pov)) continue;     // opção desligada → quem não fez nem vê
                try { Tocar(d); }
                catch (Exception e) { Plugin.Avisar("[replay] tarefa visual (" + d.Tipo + "): " + e.Message); }
            }
        }

        /// <summary>Recoloca o "próximo a tocar" depois de um salto:
        /// o que ficou pra trás NÃO toca — só o estado da cena manda a partir daqui.</summary>
        public static void Reposicionar(float t)
        {
            PlanoVisual p = _plano;
            // After a jump, the one-shot effects before t are not played. Estado rebuilds the
            // border and scanners for t.
            _prox = p == null ? 0 : p.PrimeiroDepois(t);
        }

        /// <summary>Rende um disparo na cena.</summary>
        private static void Tocar(DisparoVisual d)
        {
            ShipStatus nave = ShipStatus.Instance;
            if (nave == null) return;
            switch (d.Tipo)
            {
                case EfeitoDeTarefa.Escudos:
                    // AcenderEscudos returns false when there is no ship or no shields. Nothing is
                    // logged then.
                    if (!AcenderEscudos(false)) return;       // mapa sem escudos → já avisou
                    Logar("escudos", d);
                    break;
                case EfeitoDeTarefa.Arma:
                    if (nave.WeaponsImage == null) { AvisarMapa("arma dos asteroides"); return; }
                    nave.FireWeapon();
                    Logar("tiro da arma", d);
                    break;
                case EfeitoDeTarefa.Escotilha:
                    if (nave.Hatch == null) { AvisarMapa("escotilha do lixo"); return; }
                    if (nave.HatchParticles == null) { AvisarMapa("escotilha do lixo (sem as partículas)"); return; }
                    nave.OpenHatch();
                    Logar("escotilha do lixo", d);
                    break;
            }
        }

        /// <summary>O estado das coisas em <paramref name="t"/> com a visão atual. Escudos:
        /// liga/desliga a borda conforme o plano. Scanner: liga o de cada jogador que esta visão
        /// deve ver nesse instante e desliga os demais que o replay ligou.
        /// `conferirCena` refaz a borda acesa se a sprite da cena não for mais a acesa.</summary>
        public static void Estado(float t, bool conferirCena)
        {
            PlanoVisual p = _plano;
            if (p == null) return;
            int pov = PovAtual();
            bool quer = p.Toca && p.EscudoAceso(t, pov);
            // Once a map is found to have no shields, it is never tried again until Esquecer.
            // conferirCena only redraws a border that should be lit.
            if (!_mapaSemEscudos && (quer != _escudosAcesos || (conferirCena && quer && !BordaAcesaNaCena())))
            {
                try
                {
                    // When reconciling, the lit sprite is set directly instead of replaying the
                    // StartShields animation.
                    if (quer) AcenderEscudos(true);           // sem animação, só a sprite acesa
                    else ApagarEscudos();
                }
                catch (Exception e) { Plugin.Avisar("[replay] escudos (estado): " + e.Message); _escudosAcesos = quer; }
            }
            if (p.Toca) p.ScannerEm(t, pov, _querScanner);
            else _querScanner.Clear();
            if (_querScanner.Count == 0 && _scannerLigado.Count == 0) return;   // nada a fazer
            foreach (int id in _querScanner)
            {
                // Only scanners not already turned on are touched. A failed call leaves the id out
                // of _scannerLigado, so the next call tries again.
                if (_scannerLigado.Contains(id)) continue;
                if (MexerNoScanner(Palco.Achar(id), true)) _scannerLigado.Add(id);
            }
            if (_scannerLigado.Count > 0)
            {
                List<int> foraDeCena = null;
                foreach (int id in _scannerLigado)
                    if (!_querScanner.Contains(id)) (foraDeCena ??= new List<int>()).Add(id);
                if (foraDeCena != null)
                    foreach (int id in foraDeCena) { MexerNoScanner(Palco.Achar(id), false); _scannerLigado.Remove(id); }
            }
        }

        // ---------- escudos (a borda e os ShieldsImages) ----------

        private static bool TemEscudos(ShipStatus nave)
        {
            try { return nave.ShieldsImages != null && nave.ShieldsImages.Length > 0 && nave.ShieldBorder != null; }
            catch { return false; }
        }

        private static void GuardarBordaDosEscudos()
        {
            if (_bordaGuardada) return;    // guardada uma vez só, até o próximo `Esquecer`
            try
            {
                ShipStatus nave = ShipStatus.Instance;
                if (nave == null || nave.ShieldBorder == null) return;
                _bordaOriginal = nave.ShieldBorder.sprite;
                _bordaGuardada = true;
            }
            catch { }
        }

        /// <summary>A sprite que o <c>ShieldBorder</c> usa agora é a <c>ShieldBorderOn</c>?
        /// Sem nave, sem borda ou sem a sprite acesa não há o que conferir e devolve true.</summary>
        private static bool BordaAcesaNaCena()
        {
            try
            {
                ShipStatus nave = ShipStatus.Instance;
                // Returning true here means Estado does not redraw the border.
                if (nave == null || nave.ShieldBorder == null || nave.ShieldBorderOn == null) return true;
                Sprite atual = nave.ShieldBorder.sprite;
                // Comparing Pointer compares the native sprite objects behind the wrappers.
                return atual != null && atual.Pointer == nave.ShieldBorderOn.Pointer;
            }
            catch { return true; }
        }

        /// <summary>Liga a borda dos escudos. `semAnimacao=true` troca só a <c>Sprite</c> do
        /// <c>ShieldBorder</c> por <c>ShieldBorderOn</c>; `false` chama o <c>StartShields()</c> do
        /// jogo, o disparo oficial do efeito.</summary>
        private static bool AcenderEscudos(bool semAnimacao)
        {
            ShipStatus nave = ShipStatus.Instance;
            if (nave == null) return false;
            if (!TemEscudos(nave)) { _mapaSemEscudos = true; AvisarMapa("escudos"); return false; }
            GuardarBordaDosEscudos();
            if (semAnimacao)
            {
                if (nave.ShieldBorderOn == null) { _mapaSemEscudos = true; AvisarMapa("a sprite da borda acesa dos escudos (ShieldBorderOn)"); return false; }
                nave.ShieldBorder.sprite = nave.ShieldBorderOn;
            }
            else nave.StartShields();
            _escudosAcesos = true;
            return true;
        }

        /// <summary>Apaga a borda dos escudos (volta pra sprite original guardada) e para a
        /// animação de cada <c>ShieldsImage</c>.</summary>
        private static void ApagarEscudos()
        {
            _escudosAcesos = false;
            ShipStatus nave = ShipStatus.Instance;
            if (nave == null) return;
            try
            {
                // If the border was never kept, it is left as it is.
                if (nave.ShieldBorder != null && _bordaGuardada)
                    nave.ShieldBorder.sprite = _bordaOriginal;
                Il2CppReferenceArray<SpriteAnim> anims = nave.ShieldsImages;
                if (anims != null)
                    for (int i = 0; i < anims.Length; i++)
                    {
                        SpriteAnim a = anims[i];
                        if (a != null) a.Stop();
                    }
            }
            catch (Exception e) { Plugin.Avisar("[replay] apagar escudos: " + e.Message); }
        }

        // ---------- scanner (scannerCount do figurante) ----------

        private static bool MexerNoScanner(Palco.Ator a, bool ligar)
        {
            if (a == null || a.Pc == null) return false;
            try { if (a.Pc.Data == null) return false; } catch { return false; }  // já saiu do jogo
            try
            {
                PlayerControl pc = a.Pc;
                byte sc = pc.scannerCount;
                // The count is reset at 250, so sc + 1 stays at most 251 and never wraps the byte
                // to 0.
                if (sc >= 250) { pc.scannerCount = 0; sc = 0; }              // evita estourar o byte
                pc.SetScanner(ligar, (byte)(sc + 1));
                if (ligar && _logsDeDisparo < 40)
                {
                    _logsDeDisparo++;
                    Plugin.Registro.LogInfo("[replay] tarefa visual: scanner (" + (_g != null ? _g.NomeDe(a.Id) : "?") + ") em " + Gravacao.Relogio(Tocador.T) + " — começo reconstruído (t − duração do scan)");
                }
                return true;
            }
            catch (Exception e) { Plugin.Avisar("[replay] scanner de " + (a.P != null ? a.P.Nome : "?") + ": " + e.Message); return false; }
        }

        /// <summary>Lê na nave as constantes que importam: a duração do scan e o tanto de tiros
        /// por asteroide + intervalo entre eles.</summary>
        private static void MedirNaNave(MedidasVisuais m)
        {
            ShipStatus nave = ShipStatus.Instance;
            if (nave == null) return;
            CultureInfo iv = CultureInfo.InvariantCulture;
            Il2CppReferenceArray<NormalPlayerTask>[] listas = new[] { nave.CommonTasks, nave.ShortTasks, nave.LongTasks };
            foreach (Il2CppReferenceArray<NormalPlayerTask> lst in listas)
            {
                if (lst == null) continue;
                for (int i = 0; i < lst.Length; i++)
                {
                    NormalPlayerTask t = lst[i];
                    if (t == null) continue;
                    try
                    {
                        if (t.TaskType == TaskTypes.SubmitScan)
                        {
                            Minigame pre = t.MinigamePrefab;
                            MedScanMinigame med = pre != null ? pre.TryCast<MedScanMinigame>() : null;
                            // Only a prefab duration between 0.5 and 60 s replaces the default.
                            if (med != null && med.ScanDuration > 0.5f && med.ScanDuration < 60f)
                            {
                                m.DuracaoDoScan = med.ScanDuration;
                                Plugin.Registro.LogInfo("[replay] tarefas visuais: duração do scan lida do prefab = " + med.ScanDuration.ToString("0.00", iv) + " s (a medida dos filmes era " + SCAN_MEDIDO.ToString("0.0", iv) + " s)");
                            }
                        }
                        else if (t.TaskType == TaskTypes.ClearAsteroids && t.MaxStep > 0 && t.MaxStep <= 64)
                        {
                            m.TirosDoAsteroide = t.MaxStep;
                        }
                    }
                    catch { }
                }
            }
            try
            {
                Il2CppReferenceArray<AnimationClip> fires = nave.WeaponFires;
                if (fires != null && fires.Length > 0 && fires[0] != null && fires[0].length > 0.05f)
                    m.IntervaloDoTiro = fires[0].length;       // duração do primeiro clipe de tiro
            }
            catch { }
            if (m.TirosDoAsteroide <= 1)
                Plugin.Registro.LogInfo("[replay] tarefas visuais: não li o MaxStep do ClearAsteroids nesta nave — o tiro fica só no instante EXATO da conclusão (nada reconstruído)");
        }

        // ---------- plugin/.cfg/logs ----------

        private static void LerCfg()
        {
            // The config is read once per process. Later edits to the .cfg are not picked up here.
            if (_cfgLido) return;
            _cfgLido = true;
            try
            {
                PluginInfo info;
                var plugins = IL2CPPChainloader.Instance == null ? null : IL2CPPChainloader.Instance.Plugins;
                BasePlugin p = plugins != null && plugins.TryGetValue("com.belreren.replay", out info) && info != null ? info.Instance as BasePlugin : null;
                // Without the plugin's Config, Ligado keeps its default of true.
                if (p == null || p.Config == null) { Plugin.Registro.LogWarning("[replay] tarefas visuais: não achei o Config do plugin — fica LIGADO (sem opção no .cfg)"); return; }
                Ligado = p.Config.Bind("Replay", "TarefasVisuais", true,
                    "true = o replay reproduz as tarefas visuais da partida (escudos, tiro dos asteroides, escotilha do lixo e scanner da enfermaria), respeitando a opção \"Tarefas visuais\" que a partida gravada usava. false = nenhuma delas.").Value;
            }
            catch (Exception e) { Plugin.Registro.LogWarning("[replay] tarefas visuais, config: " + e.Message + " — fica LIGADO"); }
        }

        private static int PovAtual()
        {
            // -1 stands for the free camera and also for any failure. In both cases only the
            // "visual tasks on" option shows anything.
            try { return Olhos.Livre ? -1 : Olhos.Pov; }
            catch { return -1; }
        }


        private static void Logar(string oque, DisparoVisual d)
        {
            if (d.Aproximado)
            {
                // At most 6 reconstructed shots are logged per replay. The sixth message also says
                // that logging stops.
                if (_logsReconstruidos >= 6) return;          // os tiros reconstruídos do asteroide
                _logsReconstruidos++;
                Plugin.Registro.LogInfo("[replay] tarefa visual: " + oque + " (" + (_g != null ? _g.NomeDe(d.Jogador) : "?") + ") em " + Gravacao.Relogio(d.T) + " — RECONSTRUÍDO (" + d.Origem + ")" + (_logsReconstruidos >= 6 ? " [paro de logar os reconstruídos; os exatos continuam]" : ""));
                return;
            }
            // Exact triggers and scanner turn-ons share the limit of 40 messages, which Esquecer
            // resets.
            if (_logsDeDisparo >= 40) return;
            _logsDeDisparo++;
            Plugin.Registro.LogInfo("[replay] tarefa visual: " + oque + " (" + (_g != null ? _g.NomeDe(d.Jogador) : "?") + ") em " + Gravacao.Relogio(d.T) + (d.DeMorto ? " — de FANTASMA (a sala tinha 'fantasmas fazem tarefas')" : ""));
        }

        private static void AvisarMapa(string oque)
        {
            // At most 3 missing-map warnings per replay.
            if (_avisosDeMapa >= 3) return;
            _avisosDeMapa++;
            Plugin.Registro.LogInfo("[replay] tarefa visual: este mapa não tem " + oque + " — o efeito não aparece (a tarefa continua na lista/timeline)");
        }

        private static readonly HashSet<int> _scannerLigado = new HashSet<int>();
        private static readonly HashSet<int> _querScanner = new HashSet<int>();
    }
}
