/*
 * Measures the replay camera frame by frame, but only when the config flag is on. It records frame
 * time, raw position, lag behind the target, and acceleration and jerk from finite differences.
 * AoAbrirReplay reads the config and opens a measurement chunk. Each Tick appends one ndjson line
 * to memory and stores that frame's dt. Fechar sorts the dts, computes the averages, writes the
 * file and logs a summary line. If the flag is still on and Palco.Montado holds, it then opens the
 * next chunk. All state is shared in static fields, so a chunk's counters are valid only between
 * Comecar and Fechar.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using UnityEngine;

namespace PribeTia
{
    /// <summary>
    /// Régua DIAGNÓSTICA da câmera no replay — fica DESLIGADA, custa um bool.
    ///
    /// Mede, por quadro: o dt, a posição crua da câmera, o atraso da câmera em relação ao alvo e a aceleração
    /// e o jerk da câmera, derivados por diferenças de posição:
    ///   a(k) = ( c(k) − 2·c(k−1) + c(k−2) ) / dt²
    /// Grava pedaços de 30 s num .ndjson e resume cada pedaço numa linha do log.
    /// </summary>
    internal static class ReguaDaCamera
    {
        // ===== Config =====
        private const string SECAO = "Camera";
        /// <summary>
        /// Config key read by LerConfig; its default is false, so nothing is measured unless the
        /// .cfg turns it on.
        /// </summary>
        private const string CHAVE = "MedirCamera";
        private const float SEGUNDOS = 30f;        // um pedaço
        /// <summary>
        /// Tick closes a chunk at this many frames even before SEGUNDOS; at 200 fps, 6000 frames
        /// fill in exactly 30 s.
        /// </summary>
        private const int MAXIMO_QUADROS = 6000;   // ~100 s a 60 fps — teto de memória
        /// <summary>
        /// Comecar refuses to start a 13th chunk; only AoAbrirReplay resets _pedaco, so reopening
        /// the replay allows 12 more.
        /// </summary>
        private const int MAXIMO_PEDACOS = 12;     // por replay

        /// <summary>
        /// _pedida holds the config value and _leuConfig marks a successful read; once it is true
        /// the value is never read again, so edits to the .cfg during the session are not seen.
        /// </summary>
        private static bool _pedida;
        private static bool _leuConfig;
        private static int _procuras;
        private static float _proximaProcura;
        /// <summary>
        /// Starts at -1 so the first real frame never matches; Tick uses it to ignore a second call
        /// within the same Unity frame.
        /// </summary>
        private static int _ultimoQuadro = -1;

        // ===== Um pedaço de medição =====
        private static bool _medindo;
        /// <summary>
        /// Never reset, so a failure to write the file produces a warning only once per session.
        /// </summary>
        private static bool _avisouPasta;
        private static int _pedaco;
        private static StringBuilder _linhas;
        private static float[] _dts;
        private static int _quadros;
        private static float _comecou;
        private static float _tReplayIni;
        private static Vector2 _c1, _c2;            // posição crua do quadro anterior e do de antes
        private static Vector2 _aAnterior;          // aceleração do quadro anterior (para o jerk)
        /// <summary>
        /// Counts position samples up to 2; acceleration needs both _c1 and _c2, so the first two
        /// valid frames of each chunk produce no acceleration.
        /// </summary>
        private static int _amostrasDeC;
        private static bool _temAceleracaoAnterior;
        /// <summary>
        /// Running sums for the summary, cleared by Comecar; _maxAtraso starts at 0, so a lag that
        /// is only ever negative reports a maximum of 0.
        /// </summary>
        private static double _somaAtraso, _somaAtrasoPx, _maxAtraso, _somaJerk2;

        // Energia da aceleração: total e a que cai perto dos nós de 0,1 s do tempo do replay.
        private static double _energiaTotal, _energiaNosNos;

        /// <summary>
        /// _nAtraso counts frames that added to the lag sums and _nJerk counts frames that added to
        /// the jerk sum; Fechar divides by them only when they are above zero.
        /// </summary>
        private static int _nAtraso, _nJerk;
        /// <summary>
        /// _dcamVale counts frames whose dcam was 0 or 1, and _dcamAntes counts those that were 1;
        /// frames with -1 count in neither.
        /// </summary>
        private static int _dcamAntes, _dcamVale;
        /// <summary>
        /// Values of CameraDoMundo's counters when the chunk started, so the summary reports only
        /// the changes inside the chunk.
        /// </summary>
        private static int _ligouIni, _desligouIni, _varreuIni;

        // Alvo da câmera do quadro anterior, para o atraso
        private static Vector2 _alvoAnterior;
        /// <summary>
        /// Cleared on any frame without a target, so lag is measured again only after two
        /// consecutive frames that have one.
        /// </summary>
        private static bool _temAlvoAnterior;

        /// <summary>
        /// A régua está medindo?
        /// </summary>
        internal static bool Ligada { get { return _medindo; } }

        /// <summary>
        /// Invariant culture keeps a dot as the decimal separator in the ndjson, whatever the
        /// system locale.
        /// </summary>
        private static CultureInfo Inv { get { return CultureInfo.InvariantCulture; } }

        // =================================================================
        // Entrada e saída do replay
        // =================================================================
        internal static void AoAbrirReplay(Gravacao g)
        {
            // Any exception while reading the recording's properties falls back to "?" and map -1.
            try
            {
                // Prefers the title, then the Id, then "?" when both are empty or null.
                _nomeDaGravacao = g != null
                    ? (string.IsNullOrEmpty(g.Titulo) ? (g.Id ?? "?") : g.Titulo)
                    : "?";
                _mapa = g != null ? g.MapId : -1;
            }
            catch { _nomeDaGravacao = "?"; _mapa = -1; }

            // Chunk numbering and the 12-chunk limit start again for each replay opened.
            _pedaco = 0;
            // LerConfig can return without reading (too soon, plugin not loaded yet, or 5 attempts
            // used); _pedida then stays false and nothing is measured for this opening.
            LerConfig();
            if (_pedida) Comecar("replay aberto");
        }

        internal static void AoSairDoReplay()
        {
            // Fechar may chain into Comecar; the lines below switch measurement off and drop the
            // buffer regardless.
            if (_medindo) Fechar("saída do replay");
            _medindo = false;
            _linhas = null;
            _ultimoQuadro = -1;
        }

        // =================================================================
        // Config: lida tarde, pelo plugin carregado, com até 5 tentativas a cada 2 s.
        // =================================================================
        private static void LerConfig()
        {
            // After one successful read, or five failed attempts, the config is never looked up
            // again in this process.
            if (_leuConfig || _procuras >= 5) return;
            float agora = Time.unscaledTime;
            if (agora < _proximaProcura) return;
            // The next attempt is allowed at least 2 s of unscaled time later, even if this one
            // fails.
            _proximaProcura = agora + 2f;
            _procuras++;

            try
            {
                var plugins = BepInEx.Unity.IL2CPP.IL2CPPChainloader.Instance?.Plugins;
                // Looks up the plugin by its GUID; returning here still uses up one of the five
                // attempts.
                if (plugins == null || !plugins.TryGetValue("com.belreren.replay", out var info) || info == null) return;
                var bp = info.Instance as BepInEx.Unity.IL2CPP.BasePlugin;
                if (bp == null || bp.Config == null) return;

                // Bind creates the entry with default false and the description text if it does
                // not exist yet.
                _pedida = bp.Config.Bind(SECAO, CHAVE, false,
                        "true = mede a câmera. Grava 30 s por pedaço (no máximo 12 por replay) na PASTA DO USUÁRIO (a mesma de "
                        + "partidas e videos, C:\\Users\\<voce>) em BelreRen Replay\\medidas\\camera-<data hora>.ndjson, uma linha por "
                        + "quadro, e resume cada pedaço numa linha do BepInEx\\LogOutput.log. Serve pra comparar a câmera ANTES e DEPOIS "
                        + "de uma mudança com número em vez de opinião. Desligado não custa nada.")
                    .Value;
                _leuConfig = true;
                if (_pedida)
                    Plugin.Registro.LogWarning("[régua] MEDIÇÃO DA CÂMERA LIGADA no .cfg — "
                                               + SEGUNDOS.ToString() + " s por pedaço, até "
                                               + MAXIMO_PEDACOS.ToString() + " pedaços neste replay, em "
                                               + Pasta());
            }
            catch (Exception e)
            {
                // Only the failure on the first attempt is logged, so retries do not flood the
                // log.
                if (_procuras == 1) Plugin.Registro.LogWarning("[régua] procurar o config: " + e.Message);
            }
        }

        private static string Pasta()
        {
            // If the user folder cannot be resolved, a relative "medidas" folder is used.
            try { return Path.Combine(Catalogo.Usuario, "BelreRen Replay", "medidas"); }
            catch { return "medidas"; }
        }

        // =================================================================
        // Um pedaço
        // =================================================================
        private static void Comecar(string porque)
        {
            if (_pedaco >= MAXIMO_PEDACOS)
            {
                // Logs only when a chunk was running, which is the case when Fechar chains here
                // after the 12th chunk.
                if (_medindo) Plugin.Registro.LogInfo("[régua] " + MAXIMO_PEDACOS.ToString()
                                                      + " pedaços neste replay — paro por aqui "
                                                      + "(abra o replay de novo pra medir mais)");
                _medindo = false;
                return;
            }

            _pedaco++;
            // Starts with room for 262144 characters (1 << 18) to limit growth while lines are
            // appended every frame.
            _linhas = new StringBuilder(1 << 18);
            // The dt array is allocated once and reused by later chunks.
            if (_dts == null || _dts.Length != MAXIMO_QUADROS) _dts = new float[MAXIMO_QUADROS];
            _quadros = 0;
            _comecou = Time.unscaledTime;
            _tReplayIni = Tocador.T;
            _amostrasDeC = 0;
            _temAceleracaoAnterior = false;
            _somaAtraso = _somaAtrasoPx = _maxAtraso = _somaJerk2 = 0d;
            _energiaTotal = _energiaNosNos = 0d;
            _nAtraso = _nJerk = _dcamAntes = _dcamVale = 0;
            // Snapshots of the three CameraDoMundo counters; see the matching fields.
            _ligouIni = CameraDoMundo.Ligou;
            _desligouIni = CameraDoMundo.Desligou;
            _varreuIni = CameraDoMundo.Varreduras;
            _medindo = true;

            // The first ndjson record of each chunk is a header with the chunk number, reason,
            // recording, map, resolution and chunk length.
            _linhas.Append("{\"tipo\":\"cabecalho\",\"pedaco\":").Append(_pedaco)
                .Append(",\"quando\":\"").Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", Inv)).Append('"')
                .Append(",\"porque\":\"").Append(Escapar(porque)).Append('"')
                .Append(",\"gravacao\":\"").Append(Escapar(_nomeDaGravacao)).Append('"')
                .Append(",\"mapa\":").Append(_mapa)
                .Append(",\"tela\":\"").Append(Screen.width).Append('x').Append(Screen.height).Append('"')
                .Append(",\"segundos\":").Append(N(SEGUNDOS))
                .Append("}\n");
        }

        /// <summary>UM quadro do replay. Só acumula na memória; não escreve no disco.</summary>
        /// <param name="alvo">Para onde o jogo apontou a câmera neste quadro;
        /// null quando a câmera deste quadro não é a do replay.</param>
        /// <param name="camera">A posição crua da câmera.</param>
        /// <param name="orto">main.orthographicSize.</param>
        /// <param name="livre">A câmera está em modo livre.</param>
        /// <param name="autor">O autor comentava.</param>
        /// <param name="seguir">A câmera segue o alvo.</param>
        /// <param name="dcam">Estado da câmera antes do replay neste quadro: 1, 0 ou -1 (sem o campo).</param>
        internal static void Tick(Vector2? alvo, Vector2 camera, float orto,
                                  bool livre, bool autor, bool seguir, int dcam)
        {
            if (!_medindo) return;
            if (Time.frameCount == _ultimoQuadro) return;
            _ultimoQuadro = Time.frameCount;

            float agora = Time.unscaledTime;
            float dtReal = Time.unscaledDeltaTime;

            // Checked before anything is stored, so the frame that triggers the close is not
            // recorded; a chunk chained by Fechar begins on the next frame.
            if (_quadros >= MAXIMO_QUADROS || agora - _comecou >= SEGUNDOS)
            {
                Fechar("30 s");
                return;
            }
            // Frames with zero or NaN dt, or a non-finite camera position, are skipped entirely
            // and leave the position history untouched.
            if (!(dtReal > 0f) || !float.IsFinite(camera.x) || !float.IsFinite(camera.y)) return;

            _dts[_quadros] = dtReal;
            _quadros++;

            float t = Tocador.T;
            float vel = Tocador.Vel;

            bool mundo = false;
            // An exception from CameraDoMundo.Ligada is treated as false.
            try { mundo = CameraDoMundo.Ligada; } catch { }

            // Aceleração da câmera por DIFERENÇA DE 2ª ORDEM de posição, e o jerk pela diferença das acelerações.
            if (_amostrasDeC >= 2)
            {
                // Second difference using the current dt for both intervals; positions 0, 1 and 3
                // with dt 0.1 give (3 − 2 + 0) / 0.01 = 100 u/s².
                Vector2 acel = (camera - 2f * _c1 + _c2) / (dtReal * dtReal);
                if (float.IsFinite(acel.x) && float.IsFinite(acel.y))
                {
                    double e2 = (double)acel.x * acel.x + (double)acel.y * acel.y;
                    _energiaTotal += e2;
                    // Parte da energia que cai perto dos nós de 0,1 s do tempo do replay.
                    float faseAcel = t / 0.1f;
                    // Fractional phase of replay time in 0.1 s steps. Values below 0.1 or above
                    // 0.9 lie within 0.01 s of a 0.1 s mark, which is 20% of each cycle. For t =
                    // 1.299 the phase is 0.99 and is counted; for t = 1.234 it is 0.34 and is not.
                    faseAcel -= Mathf.Floor(faseAcel);
                    if (faseAcel < 0.1f || faseAcel > 0.9f) _energiaNosNos += e2;
                    if (_temAceleracaoAnterior)
                    {
                        // Jerk is the change in acceleration over this frame's dt; its squares
                        // feed the RMS computed in Fechar.
                        Vector2 jerk = (acel - _aAnterior) / dtReal;
                        if (float.IsFinite(jerk.x) && float.IsFinite(jerk.y))
                        {
                            _somaJerk2 += (double)jerk.x * jerk.x + (double)jerk.y * jerk.y;
                            _nJerk++;
                        }
                    }
                    _aAnterior = acel;
                    _temAceleracaoAnterior = true;
                }
            }
            // The history shifts even when the acceleration was not finite, so a bad value affects
            // at most the next two frames.
            _c2 = _c1;
            _c1 = camera;
            if (_amostrasDeC < 2) _amostrasDeC++;

            // Atraso: com o alvo conhecido, a parte da diferença posta ATRÁS do movimento do alvo.
            // Positiva = a câmera ficou atrasada.
            float orthoTela = orto > 0f ? (orto * 2f) / Mathf.Max(1, Screen.height) : 0f;
            if (alvo.HasValue)
            {
                Vector2 erro = camera - alvo.Value;
                Vector2 d = alvo.Value - _alvoAnterior;
                // Needs a previous target and a target step between 1e-4 (the square root of 1e-8)
                // and 1.2 units.
                if (_temAlvoAnterior && d.sqrMagnitude > 1e-8f && d.magnitude < 1.2f)
                {
                    // Só atraso no sentido em que o alvo VAI; salto grande do alvo não conta como atraso.
                    float atraso = -Vector2.Dot(erro, d.normalized);
                    _somaAtraso += atraso;
                    if (orthoTela > 0f) _somaAtrasoPx += atraso / orthoTela;
                    if (atraso > _maxAtraso) _maxAtraso = atraso;
                    _nAtraso++;
                }
                // Stored even after a jump larger than 1.2, so the next frame measures from the
                // new position.
                _alvoAnterior = alvo.Value;
                _temAlvoAnterior = true;
            }
            else _temAlvoAnterior = false;

            if (dcam >= 0)
            {
                _dcamVale++;
                if (dcam == 1) _dcamAntes++;
            }

            // One ndjson line per accepted frame; N writes null for non-finite numbers so the line
            // stays valid JSON.
            _linhas.Append("{\"q\":").Append(Time.frameCount)
                .Append(",\"tr\":").Append(N(agora - _comecou))
                .Append(",\"dt\":").Append(N(dtReal, "0.00000"))
                .Append(",\"ts\":").Append(N(Time.timeScale))
                .Append(",\"T\":").Append(N(t))
                .Append(",\"vel\":").Append(N(vel, "0.00"))
                .Append(",\"modo\":\"").Append(livre ? "livre" : "visao").Append('"')
                .Append(",\"autor\":").Append(autor ? "true" : "false")
                .Append(",\"seguir\":").Append(seguir ? "true" : "false")
                .Append(",\"cx\":").Append(N(camera.x))
                .Append(",\"cy\":").Append(N(camera.y))
                .Append(",\"orto\":").Append(N(orto, "0.0000"))
                .Append(",\"mundo\":").Append(mundo ? "true" : "false")
                .Append(",\"dcam\":").Append(dcam);
            // ax and ay are written only on frames where the target is known.
            if (alvo.HasValue)
                _linhas.Append(",\"ax\":").Append(N(alvo.Value.x))
                    .Append(",\"ay\":").Append(N(alvo.Value.y));
            _linhas.Append("}\n");
        }

        private static void Fechar(string porque)
        {
            // Cleared first so no further Tick can write to this chunk while it is being closed.
            _medindo = false;
            int n = _quadros;
            // Chunks with fewer than 10 frames are dropped with no file and no summary line.
            if (n < 10)
            {
                Plugin.Registro.LogInfo("[régua] pedaço " + _pedaco.ToString() + " com " + n.ToString()
                                        + " quadro(s) — jogado fora (" + porque + ")");
                _linhas = null;
                return;
            }

            // dt médio e p95
            float[] copia = new float[n];
            // A sorted copy is used for the percentile; the stored order in _dts is left as it is.
            Array.Copy(_dts, copia, n);
            Array.Sort(copia);
            double soma = 0;
            for (int k = 0; k < n; k++) soma += copia[k];
            float dtMedio = (float)(soma / n);
            // For n = 100 the index is 95, the 96th smallest dt; the clamp keeps the index inside
            // the array.
            float dtP95 = copia[Mathf.Clamp((int)(n * 0.95f), 0, n - 1)];

            float atrasoU = _nAtraso > 0 ? (float)(_somaAtraso / _nAtraso) : 0f;
            float atrasoPx = _nAtraso > 0 ? (float)(_somaAtrasoPx / _nAtraso) : 0f;
            // Root mean square of the jerk magnitude over every frame that produced one.
            float jerk = _nJerk > 0 ? (float)Math.Sqrt(_somaJerk2 / _nJerk) : 0f;
            // With acceleration spread evenly over time this comes out near 20%, the width of the
            // window tested in Tick.
            float pctNos = _energiaTotal > 0d ? (float)(_energiaNosNos / _energiaTotal * 100d) : 0f;

            string resumo = "[régua] pedaço " + _pedaco.ToString() + " (" + porque + "): "
                + N(Time.unscaledTime - _comecou, "0.0") + " s · "
                + n.ToString() + " quadros · dt " + N(dtMedio * 1000f, "0.0") + " ms (p95 "
                + N(dtP95 * 1000f, "0.0") + ") · atraso médio " + N(atrasoU, "0.000") + " u ("
                + N(atrasoPx, "0") + " px), máx " + N((float)_maxAtraso, "0.000") + " u"
                + (_nAtraso == 0 ? " [sem alvo: câmera do autor/dirigida]" : "")
                + " · jerk RMS " + N(jerk, "0.0") + " u/s³ · "
                + N(pctNos, "0") + "% da energia de aceleração nos nós de 0,1 s (20% = espalhado, muito acima = degrau de 10 Hz)"
                + " · câmera antes do replay " + _dcamAntes.ToString() + "/" + _dcamVale.ToString()
                + " · câmera do mundo ligou " + (CameraDoMundo.Ligou - _ligouIni).ToString()
                + "x, desligou " + (CameraDoMundo.Desligou - _desligouIni).ToString()
                + "x · varreduras de peça " + (CameraDoMundo.Varreduras - _varreuIni).ToString();

            string arquivo = null;
            try
            {
                string pasta = Pasta();
                Directory.CreateDirectory(pasta);
                // The name carries the time to the second plus the chunk number, so two chunks
                // closed in the same second still get different files.
                arquivo = Path.Combine(pasta, "camera-"
                          + DateTime.Now.ToString("yyyy-MM-dd HHmmss", Inv)
                          + "-" + _pedaco.ToString() + ".ndjson");
                // The summary record is appended as the last line of the same file.
                _linhas.Append("{\"tipo\":\"resumo\",\"quadros\":").Append(n)
                    .Append(",\"dt_medio_ms\":").Append(N(dtMedio * 1000f, "0.000"))
                    .Append(",\"dt_p95_ms\":").Append(N(dtP95 * 1000f, "0.000"))
                    .Append(",\"atraso_u\":").Append(N(atrasoU, "0.0000"))
                    .Append(",\"atraso_px\":").Append(N(atrasoPx, "0.0"))
                    .Append(",\"atraso_max_u\":").Append(N((float)_maxAtraso, "0.0000"))
                    .Append(",\"jerk_rms\":").Append(N(jerk, "0.000"))
                    .Append(",\"energia_nos_nos_pct\":").Append(N(pctNos, "0.0"))
                    .Append(",\"dcam_antes\":").Append(_dcamAntes)
                    .Append(",\"dcam_vale\":").Append(_dcamVale)
                    .Append("}\n");
                // Written without a byte order mark.
                File.WriteAllText(arquivo, _linhas.ToString(), new UTF8Encoding(false));
            }
            catch (Exception e)
            {
                // Null here makes the log line below end with "(sem arquivo)"; the summary is
                // still logged.
                arquivo = null;
                if (!_avisouPasta)
                {
                    _avisouPasta = true;
                    Plugin.Registro.LogWarning("[régua] não consegui gravar a medida: " + e.Message
                                               + " — o resumo abaixo continua valendo");
                }
            }
            _linhas = null;

            Plugin.Registro.LogInfo(resumo + (arquivo != null ? " · " + arquivo : " · (sem arquivo)"));

            // Com a config ligada e o replay ainda montado, começa o próximo pedaço.
            if (_pedida && Palco.Montado) Comecar("pedaço seguinte");
        }

        // =================================================================
        // Texto no formato JSON do ndjson: ponto como decimal, null para valor não finito
        // =================================================================
        private static string N(float v) { return N(v, "0.000"); }

        private static string N(float v, string formato)
        {
            // NaN and infinity become the JSON literal null, since the format strings alone would
            // not produce valid JSON for them.
            if (!float.IsFinite(v)) return "null";
            return v.ToString(formato, Inv);
        }

        private static string Escapar(string s)
        {
            // Null and empty both produce an empty string.
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(s.Length + 8);
            for (int k = 0; k < s.Length; k++)
            {
                char c = s[k];
                // Quotes and backslashes are escaped; tabs, newlines and other control characters
                // are replaced with a space.
                if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                else if (c == '\n' || c == '\r' || c == '\t') sb.Append(' ');
                else if (c < ' ') sb.Append(' ');
                else sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Set by AoAbrirReplay and written into each chunk's header.
        /// </summary>
        private static string _nomeDaGravacao = "?";
        private static int _mapa = -1;
    }
}
