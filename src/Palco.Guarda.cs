/*
 * While a replay is mounted, this suspends parts of Freeplay's own rules. Harmony prefixes on
 * reviving everyone, ShipStatus.Begin, task-completion checks, pop-ups and dialogue boxes skip the
 * game's method whenever Palco.Montado is true, and otherwise let it run. Ligar installs the hooks
 * once, turns off GameManager.ShouldCheckForGameEnd, and remembers the old value and which
 * GameManager held it. Conferir, called from Vigiar on each frame, turns the flag off again and
 * closes an already open dialogue. Desligar logs the counters, resets them, and gives the flag
 * back only to that same GameManager.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace PribeTia;

public static partial class Palco
{
    // Enquanto o replay está montado, o Freeplay não revive todo mundo, não recomeça a nave (ShipStatus.Begin), não confere o fim
    // da partida e não mostra os avisos dele.
    public static class GuardaDoFreeplay
    {
        /// <summary>
        /// Makes Instalar run once per process. Nothing clears it, so the patches stay applied
        /// after the replay and go inert through their Palco.Montado checks.
        /// </summary>
        private static bool _instalado;
        /// <summary>
        /// The value ShouldCheckForGameEnd had before this class changed it. Desligar writes it
        /// back.
        /// </summary>
        private static bool _tinhaChecagem;
        /// <summary>
        /// True while this class owns the flag change. It stops a second Ligar, such as the one in
        /// Montar's failure path, from saving the already-forced false as the original value.
        /// </summary>
        private static bool _mexeuNaChecagem;
        /// <summary>
        /// Native pointer of the GameManager whose flag was changed. Desligar compares against it
        /// so a replaced GameManager is never given the old value.
        /// </summary>
        private static nint _gm;
        public static int Segurados;
        private static int _avisosSegurados;
        private static bool _avisouReligada;

        public static void Ligar()
        {
            Instalar();
            // Ligar is idempotent. The hooks are installed at most once, and the saved flag is
            // captured only on the first call that found a GameManager.
            if (_mexeuNaChecagem) { return; }
            try
            {
                GameManager gm = GameManager.Instance;
                if (gm != null)
                {
                    _tinhaChecagem = gm.ShouldCheckForGameEnd;
                    // Identity is kept as the IL2CPP native pointer, because two managed wrappers
                    // can stand for the same object.
                    _gm = ((Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase)gm).Pointer;
                    gm.ShouldCheckForGameEnd = false;
                    _mexeuNaChecagem = true;
                    Plugin.Registro.LogInfo("[replay] regra de fim do Freeplay desligada durante o replay (ShouldCheckForGameEnd era " + _tinhaChecagem + ")");
                }
            }
            catch (Exception e) { Plugin.Registro.LogWarning("[replay] regra de fim do Freeplay: " + e.Message); }
        }

        public static void Desligar()
        {
            if (Segurados > 0) { Plugin.Registro.LogInfo("[replay] regra de fim do Freeplay: segurei " + Segurados + " tentativa(s) durante o replay"); }
            if (_avisosSegurados > 0) { Plugin.Registro.LogInfo("[replay] avisos do Freeplay segurados durante o replay: " + _avisosSegurados); }
            // Counters and the one-time warning reset even when the flag was never touched, so
            // each replay starts counting from zero.
            Segurados = 0; _avisosSegurados = 0; _avisouReligada = false;
            if (!_mexeuNaChecagem) { return; }
            // Ownership is dropped before the restore is tried, so a failed restore doesn't leave
            // the class believing it still holds the flag.
            _mexeuNaChecagem = false;
            try
            {
                GameManager gm = GameManager.Instance;
                // If GameManager.Instance is null or a different object now, nothing is restored.
                if (gm != null && ((Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase)gm).Pointer == _gm)
                {
                    gm.ShouldCheckForGameEnd = _tinhaChecagem;
                }
            }
            catch { }
        }

        // A defesa por quadro: a regra de fim desligada de novo se o jogo a religar, e um diálogo do jogo já aberto fechado na hora.
        public static void Conferir()
        {
            // The flag check runs before, and independently of, the HUD checks below.
            DesligarRegraDeFim();
            try
            {
                if (!DestroyableSingleton<HudManager>.InstanceExists) { return; }
                DialogueBox db = DestroyableSingleton<HudManager>.Instance.Dialogue;
                if (db != null && db.gameObject.activeSelf)
                {
                    string texto = "";
                    // The dialogue text is read before Hide so it can appear in the log.
                    try { texto = db.target != null ? db.target.text : ""; } catch { }
                    db.Hide();
                    AnotarAviso("DialogueBox já aberto, fechado", texto);
                }
            }
            catch { }
        }

        /// <summary>
        /// Both timestamps start at -100 so the first 10-second throttle test passes right away.
        /// </summary>
        private static float _ultimoAviso = -100f;
        private static float _ultimoAvisoDoAviso = -100f;

        private static void Instalar()
        {
            if (_instalado) { return; }
            _instalado = true;
            // Each hook group is installed separately, so a failure in one still lets the other
            // install.
            try { Recursos.ComSentinela("fidelidade", InstalarFidelidade); }
            catch (Exception e) { Plugin.Registro.LogWarning("[replay] ganchos da guarda do Freeplay: " + e.Message); }
            try { Recursos.ComSentinela("aviso-freeplay", InstalarAvisos); }
            catch (Exception e) { Plugin.Registro.LogWarning("[replay] ganchos do aviso do Freeplay: " + e.Message); }
        }

        private static void InstalarFidelidade()
        {
            try
            {
                // The patch target is looked up by name. If it's missing, only a warning is logged
                // and that behaviour stays with the game.
                var harmony = new Harmony("com.belreren.replay.fidelidade");
                var metodo = AccessTools.Method(typeof(GameManager), "ReviveEveryoneFreeplay");
                if (metodo != null)
                {
                    // A Harmony prefix that returns false skips the patched method. Returning true
                    // lets it run.
                    harmony.Patch(metodo, prefix: new HarmonyMethod(AccessTools.Method(typeof(GuardaDoFreeplay), nameof(AntesDeReviverTodos))));
                    Plugin.Registro.LogInfo("[replay] gancho ok: GameManager.ReviveEveryoneFreeplay (só segura com o replay montado)");
                }
                else { Plugin.Registro.LogWarning("[replay] gancho ausente: GameManager.ReviveEveryoneFreeplay"); }
                var comeco = AccessTools.Method(typeof(ShipStatus), "Begin");
                if (comeco != null)
                {
                    harmony.Patch(comeco, prefix: new HarmonyMethod(AccessTools.Method(typeof(GuardaDoFreeplay), nameof(AntesDeComecarANave))));
                    Plugin.Registro.LogInfo("[replay] gancho ok: ShipStatus.Begin (só segura com o replay montado)");
                }
                else { Plugin.Registro.LogWarning("[replay] gancho ausente: ShipStatus.Begin"); }
            }
            catch (Exception e) { Plugin.Registro.LogWarning("[replay] ganchos da guarda do Freeplay: " + e.Message); }
        }

        // Os avisos do Freeplay: conferência de tarefas, pop-ups e diálogos.
        private static void InstalarAvisos()
        {
            // Each hook is installed on its own through GanchoDoAviso, so one missing method
            // doesn't stop the others.
            GanchoDoAviso(typeof(GameManager), "CheckTaskCompletion", nameof(AntesDeConferirTarefas));
            GanchoDoAviso(typeof(HudManager), "ShowPopUp", nameof(AntesDoAviso));
            GanchoDoAviso(typeof(DialogueBox), "Show", nameof(AntesDoDialogo));
        }

        private static void GanchoDoAviso(Type tipo, string metodo, string prefixo)
        {
            try
            {
                var original = AccessTools.Method(tipo, metodo);
                if (original == null) { Plugin.Registro.LogWarning("[replay] gancho ausente: " + tipo.Name + "." + metodo); return; }
                // Every hook gets its own Harmony instance, all under the same id.
                var harmony = new Harmony("com.belreren.replay.aviso-freeplay");
                harmony.Patch(original, prefix: new HarmonyMethod(AccessTools.Method(typeof(GuardaDoFreeplay), prefixo)));
                Plugin.Registro.LogInfo("[replay] gancho ok: " + tipo.Name + "." + metodo + " (aviso do Freeplay; só segura com o replay montado)");
            }
            catch (Exception e) { Plugin.Registro.LogWarning("[replay] gancho " + tipo.Name + "." + metodo + ": " + e.Message); }
        }

        // Conta quantos seguramos; avisa os 3 primeiros e depois no máximo 1 a cada 10 s
        private static void AnotarAviso(string onde, string texto)
        {
            _avisosSegurados++;
            // Every held notice is counted, but only some are logged. Example: the first three are
            // always logged; if the third was logged at t=2 s, a fourth at t=5 s is silent and one
            // at t=13 s is logged.
            if (_avisosSegurados <= 3 || Time.unscaledTime - _ultimoAvisoDoAviso > 10f)
            {
                _ultimoAvisoDoAviso = Time.unscaledTime;
                string um = texto ?? "";
                // Text longer than 120 characters is cut to 120 plus an ellipsis.
                if (um.Length > 120) { um = um.Substring(0, 120) + "…"; }
                Plugin.Registro.LogWarning("[replay] aviso do Freeplay SEGURADO (" + onde + "): \"" + um + "\" — " + _avisosSegurados + "x neste replay");
            }
        }

        /// <summary>
        /// __result is Harmony's handle on the method's return value. Setting it to false and
        /// skipping the original makes callers see the tasks as not completed. On any exception the
        /// original runs.
        /// </summary>
        public static bool AntesDeConferirTarefas(ref bool __result)
        {
            try
            {
                if (!Palco.Montado) { return true; }     // fora do replay: o jogo normalmente
                __result = false;
                AnotarAviso("GameManager.CheckTaskCompletion", "tarefas do Freeplay conferidas (ReportDeadBody)");
                return false;
            }
            catch { return true; }
        }

        /// <summary>
        /// Harmony binds this parameter by name, so `text` has to match the parameter name of the
        /// patched ShowPopUp.
        /// </summary>
        public static bool AntesDoAviso(string text)
        {
            try
            {
                if (!Palco.Montado) { return true; }     // fora do replay: mostra o aviso normal
                AnotarAviso("HudManager.ShowPopUp", text);
                return false;
            }
            catch { return true; }
        }

        /// <summary>
        /// As with the pop-up, `dialogue` is matched by name to the patched Show's parameter.
        /// </summary>
        public static bool AntesDoDialogo(string dialogue)
        {
            try
            {
                if (!Palco.Montado) { return true; }     // fora do replay: mostra o diálogo normal
                AnotarAviso("DialogueBox.Show", dialogue);
                return false;
            }
            catch { return true; }
        }

        /// <summary>
        /// This and AntesDeComecarANave share Segurados and _ultimoAviso. A revive and a Begin
        /// within 10 s of each other produce a single log line, though both are counted.
        /// </summary>
        public static bool AntesDeReviverTodos()
        {
            try
            {
                if (!Palco.Montado) { return true; }
                Segurados++;
                if (Time.unscaledTime - _ultimoAviso > 10f)
                {
                    _ultimoAviso = Time.unscaledTime;
                    Plugin.Registro.LogWarning("[replay] o Freeplay tentou REVIVER TODO MUNDO (regra de fim dele) — segurei (" + Segurados + "x)");
                }
                return false;
            }
            catch { return true; }
        }

        /// <summary>
        /// Skipping ShipStatus.Begin keeps the ship running as it is while the replay is mounted.
        /// </summary>
        public static bool AntesDeComecarANave()
        {
            try
            {
                if (!Palco.Montado) { return true; }
                Segurados++;
                if (Time.unscaledTime - _ultimoAviso > 10f)
                {
                    _ultimoAviso = Time.unscaledTime;
                    Plugin.Registro.LogWarning("[replay] o Freeplay tentou RECOMEÇAR A NAVE (ShipStatus.Begin) — segurei (" + Segurados + "x)");
                }
                return false;
            }
            catch { return true; }
        }

        // Desliga a regra de fim se o jogo a religou; avisa uma vez por replay.
        private static void DesligarRegraDeFim()
        {
            try
            {
                GameManager gm = GameManager.Instance;
                if (gm != null && gm.ShouldCheckForGameEnd)
                {
                    // If Ligar never saved the flag (no GameManager at that moment), the original
                    // is recorded as true together with this instance's pointer, so Desligar can
                    // still turn it back on.
                    if (!_mexeuNaChecagem) { _tinhaChecagem = true; _gm = ((Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase)gm).Pointer; _mexeuNaChecagem = true; }
                    gm.ShouldCheckForGameEnd = false;
                    // The warning appears once per replay, because Desligar clears
                    // _avisouReligada.
                    if (!_avisouReligada)
                    {
                        _avisouReligada = true;
                        Plugin.Registro.LogWarning("[replay] ⚠\uFE0F o jogo RELIGOU a regra de fim do Freeplay (ShouldCheckForGameEnd) com o replay montado — desliguei de novo (aviso 1×)");
                    }
                }
            }
            catch { }
        }

        // A conferência por quadro da regra de fim, só no Android.
        internal static void RegraDeFimPorQuadro()
        {
            // Does nothing off Android or when no replay is mounted. On Android this is an extra
            // call to the same routine Conferir already uses.
            if (!Plataforma.Android || !Palco.Montado) { return; }
            DesligarRegraDeFim();
        }
    }
}
