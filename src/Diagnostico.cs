using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace PribeTia
{
    /// <summary>
    /// O que o aviso de erro do jogador diz: a plataforma, a pasta, o sentinela, a tela e a área
    /// segura, os escalões de dpi e o toque, o gravador, a proteção da partida, a rede, os grupos
    /// de ganchos e os ganchos desligados.
    ///
    /// Os avisos do Plugin.Avisar e das outras fontes (ouvidos pelo log) ficam numa fila pequena e
    /// vão no mesmo texto do diagnóstico; os grupos de ganchos (Recursos.Grupo) dizem QUAL gancho
    /// não ligou.
    /// </summary>
    public static class Diagnostico
    {
        /// <summary>o quê da sonda HTTPS da comunidade (Comunidade.SondarHttpsAsync) — linha do diagnóstico.</summary>
        public static string Sonda { get => _sonda; set => _sonda = value ?? ""; }
        /// <summary>
        /// Starts as "não rodou" until the probe reports. The setter turns null into "", so the
        /// line never prints "null".
        /// </summary>
        private static volatile string _sonda = "não rodou";

        /// <summary>
        /// The queue keeps only the newest 30 warnings. Capacity is 31 because a line is enqueued
        /// before the oldest one is dropped.
        /// </summary>
        private const int TETO = 30;
        private static readonly object _trava = new object();
        private static readonly Queue<string> _avisos = new Queue<string>(TETO + 1);
        /// <summary>
        /// One entry per group name, in the order each name was first reported.
        /// </summary>
        private static readonly List<KeyValuePair<string, string>> _grupos = new List<KeyValuePair<string, string>>();
        private static Ouvido _ouvido;

        /// <summary>anota um aviso no diagnóstico (sem passar pelo log).</summary>
        public static void Anotar(string texto)
        {
            if (string.IsNullOrEmpty(texto)) return;
            string linha;
            try { linha = DateTime.Now.ToString("HH:mm:ss") + "  " + texto; }
            catch { linha = texto; }
            // Caps a line at 400 characters plus "…", so a 1000-character stack trace becomes 401
            // characters in the mail.
            if (linha.Length > 400) linha = linha.Substring(0, 400) + "…";
            // Warnings can arrive from any logging thread, so every access to the queue and the
            // list holds _trava.
            lock (_trava)
            {
                _avisos.Enqueue(linha);
                while (_avisos.Count > TETO) _avisos.Dequeue();
            }
        }

        /// <summary>Plugin.Avisar passa por aqui: vai ao log e à fila do diagnóstico.</summary>
        internal static void LogarAviso(string texto)
        {
            // Registro may still be null early in loading. A failing log call must not stop the
            // note below.
            try { Plugin.Registro?.LogWarning(texto); } catch { }
            // o ouvido de LogEvent (abaixo) já colhe os WARN de qualquer fonte — anotar duas vezes era ruído.
            if (!OuvindoLog) Anotar(texto);
        }

        /// <summary>um gancho (ou um grupo de ganchos) ligado? estado no formato "847 padrões" ou "falhou: ...".</summary>
        public static void Grupo(string nome, string estado)
        {
            if (string.IsNullOrEmpty(nome)) return;
            lock (_trava)
            {
                // A repeated name replaces its state in place and keeps its position. A null state
                // is stored as "".
                for (var i = 0; i < _grupos.Count; i++)
                    if (_grupos[i].Key == nome) { _grupos[i] = new KeyValuePair<string, string>(nome, estado ?? ""); return; }
                _grupos.Add(new KeyValuePair<string, string>(nome, estado ?? ""));
            }
        }

        /// <summary>
        /// Both return copies taken under the lock, so callers iterate without holding it.
        /// </summary>
        public static string[] Avisos() { lock (_trava) return _avisos.ToArray(); }
        public static KeyValuePair<string, string>[] Grupos() { lock (_trava) return _grupos.ToArray(); }

        /// <summary>as linhas do diagnóstico (texto do e-mail: copiar de uma tela só).</summary>
        public static string[] Linhas()
        {
            var l = new List<string>(64);
            Ficha(() => "BelreRen Replay v1.8.0", l);
            Ficha(
                () => "plataforma: " + (Plataforma.Android ? "Android" : Plataforma.Windows ? "Windows" : "outra")
                    + (Toque.SimularNoPC ? " (simulando celular: [Celular] SimularNoPC)" : ""), l);
            Ficha(() => "pasta: " + Plataforma.PastaDoUsuario + " (" + Plataforma.Origem + ")", l);
            // A null from the lambda adds no line, so the Android-only lines vanish on other
            // platforms.
            Ficha(() => !Plataforma.Android ? null : "sentinela: " + Sentinela.Arquivo, l);
            Ficha(() => "tela: " + Screen.width + "x" + Screen.height + " · Screen.dpi " + Screen.dpi.ToString("0") + " · área segura " + Retangulo(Screen.safeArea), l);
            Ficha(() => !Toque.Celular ? "toque: desligado (mouse)"
                : "toque: dpi usado " + Toque.DpiUsado.ToString("0") + " · lado curto nativo " + Toque.LadoCurtoNativo.ToString("0")
                  + " px · 1 dp = " + Toque.PxPorDpBase.ToString("0.00") + " px (sem zoom) · zoom " + Toque.Zoom.ToString("0.00")
                  + " · alvo 48 dp = " + Toque.Alvo.ToString("0") + " px", l);
            Ficha(() => !Toque.Celular ? null
                : "entrada: " + Toque.ToquesVistos + " toque(s) visto(s) · " + Toque.VoltaresVistos + " VOLTAR visto(s) · Input.backButtonLeavesApp " + Compat.VoltarSaiDoApp
                  + (Toque.DpiFoiSuposto ? " · Screen.dpi inválido (dpi suposto pela resolução)" : "")
                  + (Toque.DedosPeloMouse != null ? " · DEDOS PELO MOUSE IMITADO (" + Toque.DedosPeloMouse + ")" : " · dedos pelo Input.touchCount"), l);
            Ficha(() => "gravador: " + (Recursos.GravadorLigado ? "ligado" : "DESLIGADO — " + Recursos.PorqueGravadorDesligado), l);
            Ficha(
                () => !Plataforma.Android ? null : "proteção da partida: "
                    + (Protecao.GanchosOk ? "ok" : "NÃO INSTALOU — o replay não abre ("
                       + (Protecao.PorqueNaoInstalou ?? "?") + ")"), l);
            Ficha(
                () => !Plataforma.Android ? null : "rede: "
                    + (Comunidade.PorqueSemRede ?? (Comunidade.RedeLiberada ? "liberada (a aba COMUNIDADE abriu)" : "ainda não usada (só liga ao abrir a aba COMUNIDADE)")), l);
            Ficha(() => "ganchos da reunião: " + (Recursos.GanchosDaReuniao ? "ligados" : "desligados"), l);
            var grupos = Grupos();
            l.Add("grupos de ganchos (" + grupos.Length + "):");
            foreach (var g in grupos) l.Add("  " + g.Key + ": " + g.Value);
            try
            {
                // Kept in its own try so a failing Sentinela still lets the probe and warnings
                // lines follow.
                foreach (var s in Sentinela.Desligados()) l.Add("  DESLIGADO pela sentinela: " + s.Key + " — " + s.Value);
            }
            catch { }
            l.Add("comunidade (sonda HTTPS): " + Sonda);
            var avisos = Avisos();
            l.Add("últimos avisos (" + avisos.Length + "):");
            if (avisos.Length == 0) l.Add("  nenhum");
            // Newest first: the queue holds the oldest first, so it is walked from the end.
            for (var i = avisos.Length - 1; i >= 0; i--) l.Add("  " + avisos[i]);
            return l.ToArray();
        }

        /// <summary>as linhas do diagnóstico num texto único (o que o painel exibir e o e-mail levar).</summary>
        public static string Texto() => string.Join("\n", Linhas());

        private static string Retangulo(Rect r)
            => "(" + r.x.ToString("0") + ", " + r.y.ToString("0") + ", " + r.width.ToString("0") + "x" + r.height.ToString("0") + ")";

        /// <summary>
        /// UMA linha = UM try: uma leitura que falha vira "(erro: ...)" e deixa as outras aparecerem.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void Ficha(Func<string> f, List<string> l)
        {
            try { var s = f(); if (s != null) l.Add(s); }
            catch (Exception e) { l.Add("(erro: " + e.Message + ")"); }
        }

        /// <summary>abre o ouvido no log do jogo (Plugin.Awake, no fim).</summary>
        internal static void OuvirLog(ManualLogSource fonte)
        {
            // Only one listener is ever registered. Later calls, and a null source, do nothing.
            if (_ouvido != null || fonte == null) return;
            // Only on Android or when simulating a phone on PC. Elsewhere warnings reach the queue
            // only through LogarAviso.
            if (!Plataforma.Android && !Toque.SimularNoPC) return;
            try
            {
                _ouvido = new Ouvido(fonte);
                BepInEx.Logging.Logger.Listeners.Add(_ouvido);
                // Set only after the listener is in place. From then on LogarAviso stops noting
                // directly, so each warning appears once.
                OuvindoLog = true;
            }
            catch (Exception e)
            {
                // Reset so LogarAviso keeps noting warnings itself.
                _ouvido = null;
                OuvindoLog = false;
                try { fonte.LogWarning("[replay] diagnóstico: sem ouvido do log (" + e.Message + ") — só os avisos do Plugin.Avisar"); }
                catch { }
            }
        }

        /// <summary>o log do jogo está sendo ouvido (BepInEx.Logging.Logger.Listeners)?
        /// False: só os avisos do Plugin.Avisar chegam ao diagnóstico.</summary>
        public static bool OuvindoLog { get; private set; }

        /// <summary>um erro num listener pode derrubar o log do jogo, então TUDO aqui é em try.</summary>
        private sealed class Ouvido : ILogListener
        {
            private readonly ILogSource _fonte;
            public Ouvido(ILogSource fonte) { _fonte = fonte; }
            public LogLevel LogLevelFilter => LogLevel.Fatal | LogLevel.Error | LogLevel.Warning;
            public void LogEvent(object sender, LogEventArgs e)
            {
                try
                {
                    // Only events from the source given to OuvirLog count, compared by reference.
                    if (e == null || !ReferenceEquals(e.Source, _fonte)) return;
                    if ((e.Level & (LogLevel.Warning | LogLevel.Error | LogLevel.Fatal)) == 0) return;
                    // Warnings go in bare. Errors and fatals get their level as a prefix, as in
                    // "Error: text".
                    Anotar((e.Level == LogLevel.Warning ? "" : e.Level + ": ") + e.Data);
                }
                catch { }
            }
            public void Dispose() { }
        }
    }
}
