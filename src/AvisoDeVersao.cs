using System;
using System.Threading.Tasks;
using UnityEngine;

namespace PribeTia
{
    /// <summary>
    /// O aviso de versão nova do mod: pergunta uma vez, em segundo plano, qual é a
    /// versão publicada e, se for mais nova que a instalada, mostra o aviso no botão
    /// do menu e na tela de Replays.
    /// </summary>
    public static class AvisoDeVersao
    {
        public static string Nova { get; private set; }
        /// <summary>
        /// O que mudou nessa versão. Vazio se a versão veio sem nota.
        /// </summary>
        public static string Notas { get; private set; } = "";
        /// <summary>
        /// O texto do aviso na tela de Replays (null sem aviso: não desenha).
        /// </summary>
        public static string Texto { get; private set; }

        /// <summary>
        /// A versão desse PribeTia (do BepInEx, sem o "v").
        /// </summary>
        public static string Minha =>
            (BotaoMenu.TextoVersao ?? "").StartsWith("v", StringComparison.OrdinalIgnoreCase)
                ? (BotaoMenu.TextoVersao ?? "").Substring(1) : (BotaoMenu.TextoVersao ?? "");

        private static bool _perguntou;
        private static Task<Comunidade.VersaoDoServidor> _t;

        /// <summary>
        /// Chamado a cada quadro: na primeira vez com a rede liberada pergunta a
        /// versão; quando a resposta chega, monta o aviso se ela for mais nova.
        /// </summary>
        public static void Tick()
        {
            // Until Comunidade is configured and the network allowed, this retries every frame.
            // Once it has asked, it never asks again in this session.
            if (!_perguntou)
            {
                if (!Comunidade.Configurada || !Comunidade.RedeLiberada) return;
                _perguntou = true;
                // Task.Run keeps the network call off the frame loop.
                _t = Task.Run(() => Comunidade.Versao());
                return;
            }
            if (_t == null || !_t.IsCompleted) return;
            Task<Comunidade.VersaoDoServidor> t = _t;
            // Clearing _t makes sure the answer is handled only once.
            _t = null;
            Comunidade.VersaoDoServidor v = null;
            // A faulted or cancelled request yields no notice.
            try { v = t.Status == TaskStatus.RanToCompletion ? t.Result : null; } catch { }
            if (v == null || string.IsNullOrEmpty(v.Versao)) return;
            if (!MaisNova(v.Versao, Minha)) return;
            Nova = Textos.Limpo(v.Versao, 12);
            Notas = Textos.Limpo(v.Notas ?? "", 120);
            Texto = "Saiu a versão " + Nova + " do BelreRen Replay" + (Notas.Length > 0 ? ": " + Notas : "") +
                (Recursos.AvisoDeZip ? " — clique em ATUALIZAR." : " — atualize pelo Starlight.");
            Plugin.Registro.LogInfo("[replay] versão publicada " + Nova + " (a minha é " + Minha + ") — aviso no menu e na tela de Replays");
            // A failure in the menu button must not undo the notice already built.
            try { BotaoMenu.MostrarAtualizacao(Nova); } catch { }
        }

        /// <summary>
        /// O clique em ATUALIZAR (botão e Replays). No desktop abre a página no
        /// navegador. No celular recusa: lá se atualiza pelo Starlight.
        /// </summary>
        public static void AbrirPagina()
        {
            if (!Recursos.AvisoDeZip)
            {
                Plugin.Registro.LogInfo("[replay] ATUALIZAR recusado no celular: atualize pelo Starlight");
                return;
            }
            try
            {
                string baseUrl = (Comunidade.Url ?? "").TrimEnd('/');
                // Without a URL nothing is opened.
                if (baseUrl.Length == 0) return;
                Application.OpenURL(baseUrl + "/#atualizar");
                Plugin.Registro.LogInfo("[replay] ATUALIZAR: abri a página no navegador");
            }
            catch (Exception ex) { Plugin.Avisar("[replay] abrir a página: " + ex.Message); }
        }

        /// <summary>
        /// "1.7.0" é mais novo que "1.6.2"? Versões que nem parseiam valem falso e o
        /// aviso não toca.
        /// </summary>
        private static bool MaisNova(string dela, string minha)
        {
            System.Version a, b;
            if (!System.Version.TryParse(Normalizar(dela), out a) ||
                !System.Version.TryParse(Normalizar(minha), out b)) return false;
            // Components compare numerically. A missing component ranks below zero, so 1.7.0
            // counts as newer than 1.7.
            return a > b;
        }

        private static string Normalizar(string v)
        {
            v = (v ?? "").Trim();
            if (v.StartsWith("v", StringComparison.OrdinalIgnoreCase)) v = v.Substring(1);
            // System.Version needs at least major.minor, so "2" or "v2" becomes "2.0".
            return v.IndexOf('.') < 0 ? v + ".0" : v;
        }
    }
}
