/*
 * Decides which list of camera keys drives the directed camera, and evaluates it for a given clip
 * time. A preview list from the editor, once set, takes precedence over the clip. Otherwise the
 * clip's own CameraDirigida list applies unless it is suspended, and EmUso makes that choice.
 * Avaliar passes the chosen list to Direcao.Avaliar with a position lookup that uses the live
 * stage position when the requested time matches Tocador.T, and falls back to the recorded
 * position otherwise. Versao increases on each change of preview, suspension or points, and
 * AoIniciar and Esquecer reset all owner and logging state.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PribeTia
{
    /// <summary>
    /// A câmera dirigida (Gravacao.CameraDirigida) tem dois donos: a PRÉVIA do editor e a direção
    /// do clipe tocando. A prévia ganha (Previa != null); fora dela quem manda é o clipe, que pode
    /// ser suspenso (SuspenderDoClipe). A avaliação das chaves é a Direcao.Avaliar.
    /// </summary>
    public static class Diretor
    {
        /// <summary>
        /// Any non-null preview overrides the clip, even an empty one: EmUso then returns null and
        /// the clip's points are not consulted.
        /// </summary>
        public static List<ChaveDeCamera> Previa { get; private set; }

        /// <summary>a direção do clipe de agora está SUSPENSA.</summary>
        public static bool SuspenderDoClipe { get; private set; }
        /// <summary>
        /// MudouPontos, DefinirPrevia, Suspender, AoIniciar and Esquecer increment this counter,
        /// and nothing resets it, so only a change in its value carries meaning.
        /// </summary>
        public static int Versao { get; private set; }

        /// <summary>a lista dos pontos mudou.</summary>
        public static void MudouPontos() => Versao++;

        /// <summary>
        /// Lists are compared by reference, so passing the same list after editing it does not bump
        /// Versao; MudouPontos covers that case. Passing null turns the preview off.
        /// </summary>
        public static void DefinirPrevia(List<ChaveDeCamera> l, string porque)
        {
            if (ReferenceEquals(Previa, l)) return;
            Previa = l;
            Versao++;
            Plugin.Registro.LogInfo("[diretor] prévia da direção " + (l != null ? "LIGADA (" + l.Count + " ponto(s))" : "desligada") + " — " + porque);
        }

        /// <summary>
        /// Calling again with the current state does nothing, so Versao and the log move only on a
        /// real change; the log line appears only when the current clip has directed points.
        /// </summary>
        public static void Suspender(bool sim, string porque)
        {
            if (SuspenderDoClipe == sim) return;
            SuspenderDoClipe = sim;
            Versao++;
            var g = Tocador.G;
            if (g != null && g.CameraDirigida.Count > 0)
                Plugin.Registro.LogInfo("[diretor] pontos do clipe " + (sim ? "SUSPENSOS" : "de volta") + " — " + porque);
        }

        /// <summary>a lista que manda de verdade (null: nenhuma — a câmera do clipe de sempre).</summary>
        public static List<ChaveDeCamera> EmUso(Gravacao g)
        {
            if (Previa != null) return Previa.Count > 0 ? Previa : null;
            if (SuspenderDoClipe || g == null || g.CameraDirigida.Count == 0) return null;
            return g.CameraDirigida;
        }

        /// <summary>
        /// The live position is used only when t is within 0.001 of Tocador.T and the player is
        /// found, has a Pc and is present. For example, t 12.0 against Tocador.T 12.0005 reads the
        /// stage, while t 11.0 reads the recording. Every other case, including an exception, falls
        /// back to PosicaoGravada.
        /// </summary>
        private static bool PosicaoNoPalco(int id, float t, out float x, out float y)
        {
            x = 0; y = 0;
            try
            {
                if (Mathf.Abs(t - Tocador.T) < 0.001f)
                {
                    var a = Palco.Achar(id);
                    if (a != null && a.Pc != null && a.Presente)
                    {
                        var p = a.Pc.transform.position;
                        x = p.x; y = p.y;
                        return true;
                    }
                }
            }
            catch { }
            return PosicaoGravada(id, t, out x, out y);
        }

        /// <summary>a posição GRAVADA do jogador no instante dado.</summary>
        private static bool PosicaoGravada(int id, float t, out float x, out float y)
        {
            x = 0; y = 0;
            var g = Tocador.G;
            // Returns false with x and y left at 0 when there is no recording or PosicaoEm throws.
            try { return g != null && g.PosicaoEm(id, t, out x, out y); }
            catch { return false; }
        }

        /// <summary>
        /// Stored once, so each Avaliar call passes the same delegate instance to Direcao.
        /// </summary>
        private static readonly PosicaoDe _noPalco = PosicaoNoPalco;

        /// <summary>a posição gravada como delegado.</summary>
        public static PosicaoDe Gravada { get; } = PosicaoGravada;

        /// <summary>o quadro da câmera dirigida no instante dado (q devolvido). false: nenhum dono
        /// manda, a câmera padrão segue.</summary>
        public static bool Avaliar(Gravacao g, float t, float zoomVisao, out QuadroDeCamera q)
        {
            q = default;
            var l = EmUso(g);
            // Clearing the logging memory makes Anotar log the "no comando" line again the next
            // time any list takes over.
            if (l == null) { _ultimaLista = null; _ultimoIndice = -1; return false; }
            // On a failed evaluation the logging memory is kept and nothing is logged.
            if (!Direcao.Avaliar(l, t, _noPalco, zoomVisao, out q)) return false;
            Anotar(l, q, t);
            return true;
        }

        private static List<ChaveDeCamera> _ultimaLista;
        private static int _ultimoIndice = -1;
        private static int _anotacoes;

        private static void Anotar(List<ChaveDeCamera> l, QuadroDeCamera q, float t)
        {
            // A different list reference, such as a switch between preview and clip or a new clip,
            // restarts the index memory and the throttle counter.
            if (!ReferenceEquals(l, _ultimaLista))
            {
                _ultimaLista = l;
                _ultimoIndice = -1;
                _anotacoes = 0;
                Plugin.Registro.LogInfo("[diretor] câmera dirigida no comando: " + l.Count
                    + " ponto(s) (" + (ReferenceEquals(l, Previa) ? "prévia do editor" : "do clipe")
                    + (Palco.Travado ? ", visão travada" : "")
                    + (GravarTela.Ativo ? ", gravar tela" : "") + ")");
            }
            if (q.Indice == _ultimoIndice) return;
            _ultimoIndice = q.Indice;
            _anotacoes++;
            // Throttle: the first 12 index changes are logged, and after that only every 25th. For
            // example, changes 13 to 24 are silent and change 25 is logged.
            if (_anotacoes > 12 && _anotacoes % 25 != 0) return;
            try
            {
                // Clamping keeps the lookup inside the list for whatever index Direcao reports.
                var k = l[Mathf.Clamp(q.Indice, 0, l.Count - 1)];
                Plugin.Registro.LogInfo("[diretor] ponto " + (q.Indice + 1) + "/" + l.Count + " em " + Gravacao.Relogio(t) + ": "
                    + Descrever(k) + " → "
                    + (q.Visao ? "visão de " + NomeDe(q.Pov) : "livre (" + q.X.ToString("0.0") + ", " + q.Y.ToString("0.0") + ") zoom " + q.Zoom.ToString("0.0")));
            }
            catch { }
        }

        public static string NomeDe(int id)
        {
            try { return Tocador.G != null ? Tocador.G.NomeDe(id) : "?"; }
            catch { return "?"; }
        }

        public static string Descrever(ChaveDeCamera k)
        {
            if (k == null) return "?";
            // Modo 1 is view, 2 is follow, and any other value is treated as free.
            var foco = k.Modo == 1 ? "VISÃO de " + NomeDe(k.Alvo) + (k.Hud ? " +HUD" : "")
                : k.Modo == 2 ? "SEGUIR " + NomeDe(k.Alvo) + " zoom " + k.Zoom.ToString("0.0")
                : "LIVRE zoom " + k.Zoom.ToString("0.0");
            // Chegada 2 is a cut and 0 is linear; every other value, including the 1 that Capturar
            // sets, reads as smooth.
            var curva = k.Chegada == 2 ? "corte" : k.Chegada == 0 ? "linear" : "suave";
            return foco + ", chegada " + curva + ", " + (k.De ?? "mao");
        }

        /// <summary>onde a câmera está AGORA: o estado da câmera livre ou, fora dela, o centro
        /// real da câmera do jogo.</summary>
        private static void CameraDeAgora(out float x, out float y, out float z)
        {
            // Olhos.Estado supplies x, y and zoom at indices 1 to 3. These stand when the free
            // camera is active; otherwise the main camera's position and orthographic size replace
            // them.
            var via = Olhos.Estado();
            x = via[1]; y = via[2]; z = via[3];
            if (Olhos.Livre) return;
            try
            {
                var cc = Camera.main;
                if (cc != null)
                {
                    var p = cc.transform.position;
                    x = p.x; y = p.y; z = cc.orthographicSize;
                }
            }
            catch { }
        }

        /// <summary>um ponto com o modo dado, no instante dado, com onde a câmera está AGORA.</summary>
        public static ChaveDeCamera Capturar(float t, int modo, int alvo)
        {
            CameraDeAgora(out var x, out var y, out var z);
            // Free mode forces Alvo to -1, and the zoom is clamped to 2.2..24. New keys arrive
            // smooth (Chegada 1) and are marked as made by hand.
            var k = new ChaveDeCamera { T = t, Modo = modo, Alvo = modo == 0 ? -1 : alvo, Hud = HudPessoa.Ligado,
                Chegada = 1, De = "mao", X = x, Y = y, Zoom = Mathf.Clamp(z, 2.2f, 24f) };
            if (modo != 0)
            {
                // For target modes, a known position snaps the key onto the target. If there is no
                // position and the target is negative or absent from the stage, the key is
                // downgraded to free mode. A target that exists without a position keeps its mode
                // and the current camera spot.
                if (alvo >= 0 && PosicaoNoPalco(alvo, t, out var px, out var py)) { k.X = px; k.Y = py; }
                else if (alvo < 0 || Palco.Achar(alvo) == null)
                {
                    k.Modo = 0; k.Alvo = -1;
                }
                // Runs after a possible downgrade, so only keys still in view mode take the view
                // zoom.
                if (k.Modo == 1) k.Zoom = Mathf.Clamp(Olhos.ZoomDaVisao, 2.2f, 24f);
            }
            return k;
        }

        /// <summary>mostra o foco de um ponto AO VIVO: câmera livre na posição, ou a visão do jogador.</summary>
        public static void Mostrar(ChaveDeCamera k)
        {
            if (k == null) return;
            try
            {
                // View mode is used only when the target is on stage; otherwise the free-camera
                // branch below handles the key.
                if (k.Modo == 1 && Palco.Achar(k.Alvo) != null)
                {
                    Olhos.VerJogador(k.Alvo);
                    HudPessoa.Ligado = k.Hud;
                }
                else
                {
                    Olhos.CameraLivre();
                    float x = k.X, y = k.Y;
                    // For non-free modes, the target's position at the current playback time
                    // replaces the stored X and Y.
                    if (k.Modo != 0) PosicaoNoPalco(k.Alvo, Tocador.T, out x, out y);
                    var z = k.Modo == 1 ? Olhos.ZoomDaVisao : k.Zoom;
                    Olhos.DefinirCameraLivre(new Vector2(x, y), z);
                    // Follow is switched on only for mode 2 with a target on stage; in every other
                    // case the selection is cleared and following is turned off.
                    if (k.Modo == 2 && Palco.Achar(k.Alvo) != null)
                    {
                        Olhos.Selecionar(k.Alvo);
                        Olhos.Seguir = true;
                    }
                    else { Olhos.Selecionar(-1); Olhos.Seguir = false; }
                }
                Olhos.Encaixar();
            }
            catch (Exception e) { Plugin.Avisar("[diretor] mostrar o ponto: " + e.Message); }
        }

        // --------- a partida começou: o que falar no log ---------

        public static void AoIniciar(Gravacao g)
        {
            // The start of a clip drops any preview and suspension, so the new clip's own points
            // apply. The throttle counter resets in Anotar when the list changes.
            Previa = null;
            SuspenderDoClipe = false;
            Versao++;
            _ultimaLista = null;
            _ultimoIndice = -1;
            if (g == null || g.CameraDirigida.Count == 0) return;
            int auto = 0;
            // Automatic keys are counted so the log can split automatic keys from hand-placed
            // ones.
            foreach (var k in g.CameraDirigida) if (k.Automatica) auto++;
            Plugin.Registro.LogInfo("[diretor] trecho com " + g.CameraDirigida.Count + " ponto(s) de câmera dirigida ("
                + auto + " automático(s), " + (g.CameraDirigida.Count - auto) + " na mão) — mandam na câmera do autor; "
                + "câmera gravada de reserva: " + (g.CameraAssada ? "ASSADA dos pontos num salvamento anterior ("
                    + g.Camera.Count + " amostras; salvar de novo assa outra vez)"
                    : g.CameraSintetica ? "NENHUMA (1 amostra criada na leitura)" : g.Camera.Count + " amostra(s)"));
        }

        /// <summary>
        /// Same reset as AoIniciar, without logging.
        /// </summary>
        public static void Esquecer()
        {
            Previa = null;
            SuspenderDoClipe = false;
            Versao++;
            _ultimaLista = null;
            _ultimoIndice = -1;
        }
    }
}
