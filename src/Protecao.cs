using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PribeTia
{
    /// <summary>
    /// Proteção das partidas online depois de um replay: tira da lista do jogo os jogadores destruídos, pula a limpeza de
    /// roupas do jogo quando ela tocaria em camada quebrada (ou quando já houve replay nesta sessão) e, quando o menu volta
    /// a abrir, restaura as opções da partida antes da tela de criar sala.
    /// </summary>
    public static partial class Protecao
    {
        private static string _cena = "";

        /// <summary>
        /// Set the first time Tick sees a mounted replay, and nothing here ever clears it. From
        /// then on every cosmetics cleanup is skipped for the rest of the game process.
        /// </summary>
        private static bool _replayNestaSessao;
        public static bool GanchosOk => _limpezaOk && _menuOk;
        private static int _puladas;
        private static bool _limpezaOk, _menuOk;
        public static string PorqueNaoInstalou { get; private set; } = "não instalou";

        public static void Instalar(Harmony h)
        {
            // Cleared at the start so the first failure below sets the reason. The menu hook uses
            // ??=, so an earlier cleanup-hook failure keeps its message.
            PorqueNaoInstalou = null;
            // a limpeza de roupas do jogo
            try
            {
                var clear = AccessTools.Method(typeof(CosmeticsCache), nameof(CosmeticsCache.ClearUnusedCosmetics));
                // This return also skips the menu hook. _menuOk then stays false and GanchosOk
                // reports false.
                if (clear == null) { Plugin.Registro.LogWarning("[proteção] CosmeticsCache.ClearUnusedCosmetics não achado"); PorqueNaoInstalou = "CosmeticsCache.ClearUnusedCosmetics não achado"; return; }
                h.Patch(clear, prefix: new HarmonyMethod(AccessTools.Method(typeof(Protecao), nameof(AntesDeLimparRoupas))));
                _limpezaOk = true;
                Plugin.Registro.LogInfo("[proteção] gancho ok: CosmeticsCache.ClearUnusedCosmetics (pula a limpeza se ela fosse derrubar o começo da partida)");
            }
            catch (Exception e) { Plugin.Registro.LogWarning($"[proteção] gancho: {e.Message}"); PorqueNaoInstalou = "gancho da limpeza: " + e.Message; }
            // o menu voltando a abrir
            try
            {
                var awake = AccessTools.Method(typeof(MainMenuManager), nameof(MainMenuManager.Awake));
                // Without this hook, restoring options on the menu depends only on the
                // scene-change check in Tick.
                if (awake == null) { Plugin.Registro.LogWarning("[proteção] MainMenuManager.Awake não achado — as opções da sala ficam só com a conferência por troca de cena"); PorqueNaoInstalou ??= "MainMenuManager.Awake não achado"; return; }
                h.Patch(awake, postfix: new HarmonyMethod(AccessTools.Method(typeof(Protecao), nameof(DepoisDoMenuAcordar))));
                _menuOk = true;
                Plugin.Registro.LogInfo("[proteção] gancho ok: MainMenuManager.Awake (as opções atuais voltam a ser as da SALA dele antes da tela de criar sala)");
            }
            catch (Exception e) { Plugin.Registro.LogWarning($"[proteção] gancho do menu: {e.Message}"); PorqueNaoInstalou ??= "gancho do menu: " + e.Message; }
        }

        /// <summary>O menu abriu: restaura as opções da partida, se as do replay ainda estão aplicadas, e arruma as opções atuais.</summary>
        public static void DepoisDoMenuAcordar()
        {
            // Restore runs before ArrumarOpcoesAtuais and its exception is swallowed, so the
            // current options are still fixed even if the restore throws.
            try { if (OpcoesDaPartida.Aplicada) OpcoesDaPartida.Restaurar("menu abriu"); } catch { }
            ArrumarOpcoesAtuais("menu abriu");
        }

        /// <summary>As opções atuais voltam a ser as da sala (as do host), que a tela de criar sala usa.</summary>
        private static void ArrumarOpcoesAtuais(string onde)
        {
            try
            {
                var m = GameOptionsManager.Instance;
                var sala = m?.normalGameHostOptions?.Cast<AmongUs.GameOptions.IGameOptions>();
                if (sala == null) return;
                // Already the room's: nothing to write, nothing to log.
                if (m.CurrentGameOptions != null && m.CurrentGameOptions.Pointer == sala.Pointer) return;
                m.CurrentGameOptions = sala;
                Plugin.Registro.LogInfo($"[proteção] {onde}: as opções atuais voltaram a ser as da sala ({Resumo(sala)})");
            }
            catch (Exception e) { Plugin.Registro.LogWarning($"[proteção] arrumar as opções ({onde}): {e.Message}"); }
        }

        /// <summary>
        /// Each option is read in its own try, so one failing read drops only that field and keeps
        /// the rest of the summary.
        /// </summary>
        private static string Resumo(AmongUs.GameOptions.IGameOptions o)
        {
            var sb = new System.Text.StringBuilder();
            try { sb.Append("impostores=").Append(o.GetInt(AmongUs.GameOptions.Int32OptionNames.NumImpostors)); } catch { }
            try { sb.Append(" matarCd=").Append(o.GetFloat(AmongUs.GameOptions.FloatOptionNames.KillCooldown).ToString("0.##")); } catch { }
            try { sb.Append(" velocidade=").Append(o.GetFloat(AmongUs.GameOptions.FloatOptionNames.PlayerSpeedMod).ToString("0.##")); } catch { }
            return sb.ToString();
        }

        /// <summary>1x por quadro: marca se houve replay nesta sessão e vigia a troca de cena.</summary>
        public static void Tick()
        {
            try
            {
                if (Palco.Montado && !_replayNestaSessao) { _replayNestaSessao = true; Plugin.Registro.LogInfo("[proteção] replay montado nesta sessão do jogo: a limpeza de roupas do começo das partidas fica PULADA até fechar o jogo"); }
                string cena = SceneManager.GetActiveScene().name ?? "";
                // Work runs only on a scene change. _cena starts as "", so the first named scene
                // always triggers it.
                if (cena == _cena) return;
                _cena = cena;
                TirarJogadoresDestruidos("troca de cena → " + cena);
                // volta para o menu com as opções do replay ainda aplicadas
                try { if (UnityEngine.Object.FindObjectOfType<MainMenuManager>() != null) { try { if (OpcoesDaPartida.Aplicada) OpcoesDaPartida.Restaurar("troca de cena → menu"); } catch { } ArrumarOpcoesAtuais("troca de cena → menu"); } } catch { }
                int ruins = ContarCamadasRuins(true);
                if (ruins > 0) Plugin.Registro.LogWarning($"[proteção] cena {cena}: {ruins} camada(s) de roupa quebrada(s) (detalhe acima)");
            }
            catch { }
        }

        /// <summary>Roda antes da limpeza de roupas. true continua, false pula.</summary>
        public static bool AntesDeLimparRoupas()
        {
            try
            {
                TirarJogadoresDestruidos("antes da limpeza de roupas");
                // Destroyed players were just removed, so this count mostly reflects cosmetics
                // layers that throw when listed.
                int ruins = ContarCamadasRuins(true);
                // a partir da 1ª montagem nesta sessão ela sempre se pula
                if (ruins > 0 || _replayNestaSessao)
                {
                    _puladas++;
                    Plugin.Registro.LogWarning($"[proteção] limpeza de roupas do jogo PULADA ({_puladas}ª): {(ruins > 0 ? ruins + " camada(s) quebrada(s)" : "houve replay nesta sessão")} — sem isso o começo da partida caía (ClientTimeout)");
                    // Returning false from a Harmony prefix skips the original
                    // ClearUnusedCosmetics.
                    return false;
                }
                return true;
            }
            catch (Exception e)
            {
                try { Plugin.Registro.LogWarning($"[proteção] conferência das roupas falhou ({e.Message}) — limpeza pulada por segurança"); } catch { }
                // If the check itself fails, the cleanup is skipped too, the same as when broken
                // layers are found.
                return false;
            }
        }

        /// <summary>Tira da lista de jogadores do jogo todo jogador nulo ou destruído; devolve quantos tirou.</summary>
        public static int TirarJogadoresDestruidos(string onde)
        {
            int tirados = 0;
            var ids = new System.Text.StringBuilder();
            try
            {
                var todos = PlayerControl.AllPlayerControls;
                if (todos == null) return 0;
                // The loop walks backwards so RemoveAt(i) does not shift entries that are still
                // unvisited.
                for (int i = todos.Count - 1; i >= 0; i--)
                {
                    var p = todos[i]; bool vivo;
                    // `is not null` catches a real null reference, and Unity's overloaded != also
                    // treats destroyed objects as null. Both checks are needed.
                    try { vivo = p is not null && p != null; } catch { vivo = false; } // se a conferência lançar: trata como morto
                    if (vivo) continue;
                    // Reading PlayerId on a destroyed object can throw, and in that case the id is
                    // logged as "?".
                    try { ids.Append(p is null ? "null" : p.PlayerId.ToString()).Append(' '); } catch { ids.Append("? "); }
                    todos.RemoveAt(i);
                    tirados++;
                }
            }
            catch (Exception e) { try { Plugin.Registro.LogWarning($"[proteção] faxina da lista de jogadores: {e.Message}"); } catch { } }
            // Runs even after an exception part way through, so the count covers only the removals
            // actually made.
            if (tirados > 0) { try { Plugin.Registro.LogWarning($"[proteção] {onde}: {tirados} jogador(es) DESTRUÍDO(S) tirado(s) da lista do jogo (ids {ids.ToString().Trim()})"); } catch { } }
            return tirados;
        }

        /// <summary>Conta os jogadores destruídos e as camadas de roupa que lançam ao listar os seus assets.</summary>
        private static int ContarCamadasRuins(bool logar)
        {
            int ruins = 0;
            try
            {
                var todos = PlayerControl.AllPlayerControls;
                if (todos == null) return 0;
                for (int i = 0; i < todos.Count; i++)
                {
                    CosmeticsLayer camada = null;
                    try
                    {
                        var p = todos[i];
                        // A null or destroyed player counts as a bad entry, the same as a broken
                        // layer.
                        if (p is null || p == null) { ruins++; continue; }
                        camada = p.cosmetics;
                        if (camada is null || camada == null) continue;
                        // lista os assets das roupas do jogador
                        camada.GetAllLoadedAssets();
                    }
                    catch (Exception e)
                    {
                        ruins++;
                        // Only the first five failures are logged, which keeps the log bounded
                        // when many layers break.
                        if (logar && ruins <= 5) { try { Plugin.Registro.LogWarning($"[proteção] camada de roupa quebrada: {Caminho(camada)} — {e.GetType().Name}"); } catch { } }
                    }
                }
            }
            catch { }
            return ruins;
        }

        private static string Caminho(Component c)
        {
            try
            {
                Transform t = c.transform; string caminho = t.name;
                // The path shows at most six ancestors. A component ten levels deep shows only its
                // last seven names.
                for (int i = 0; i < 6 && t.parent != null; i++) { t = t.parent; caminho = t.name + "/" + caminho; }
                return caminho;
            }
            catch { return "(sem caminho)"; }
        }
    }
}
