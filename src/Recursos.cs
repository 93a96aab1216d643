using System;
using System.Runtime.Versioning;
using UnityEngine;

namespace PribeTia
{
    /// <summary>
    /// O que está disponível neste aparelho: partes que só valem fora do celular, o gravador (no Android depende do .cfg,
    /// de pasta gravável e da sentinela) e os ganchos da reunião. Também religa o que a sentinela desligou.
    /// </summary>
    public static class Recursos
    {
        // fica true quando o gancho do gravador instalou
        private static bool _gravadorInstalado;

        /// <summary>Quem instala o gancho do gravador. Setado pelo Plugin.Load.</summary>
        internal static Action InstaladorDoGravador;

        /// <summary>
        /// The guard attribute lets the platform analyzer accept Windows-only calls after a true
        /// check.
        /// </summary>
        [SupportedOSPlatformGuard("windows")]
        public static bool Video => Plataforma.TemVideo && !Toque.Celular;
        [SupportedOSPlatformGuard("windows")]
        public static bool AbrirPasta => Plataforma.TemExplorer && !Toque.Celular;
        public static bool Importar => !Toque.Celular;
        public static bool Editor => !Toque.Celular;
        /// <summary>Salvar rápido: sempre ligado.</summary>
        public static bool SalvarRapido => true;
        public static bool Ajustar => true;
        /// <summary>Compartilhar: desligado no celular.</summary>
        public static bool Publicar => !Toque.Celular;
        public static bool Social => !Toque.Celular;
        public static bool Bonecos => !Toque.Celular;
        public static bool Atalhos => !Toque.Celular;
        public static bool AvisoDeZip => !Toque.Celular;

        private static bool _vitoriaCfg = true;
        /// <summary>Liga ou desliga a troca da tela de vitória.</summary>
        internal static void ConfigurarTelas(bool telaDeVitoria) => _vitoriaCfg = telaDeVitoria;
        public static bool TelaDeVitoria => _vitoriaCfg;

        private static bool _gravadorCfg = true;
        private static bool _reuniaoCfg = true;
        internal static void Configurar(bool gravador, bool ganchosDaReuniao) { _gravadorCfg = gravador; _reuniaoCfg = ganchosDaReuniao; }
        /// <summary>
        /// Outside Android this is always true. On Android it is true only after the hook reported
        /// a successful install.
        /// </summary>
        public static bool GravadorLigado => !Plataforma.Android || _gravadorInstalado;
        private static string _porqueGravador = "";
        /// <summary>
        /// A reason is given only while the recorder is off, with a default when none was stored.
        /// </summary>
        public static string PorqueGravadorDesligado => GravadorLigado ? "" : string.IsNullOrEmpty(_porqueGravador) ? "não foi instalado" : _porqueGravador;
        public static bool GanchosDaReuniao => !Plataforma.Android || (_reuniaoCfg && !Sentinela.Desligado("reuniao"));

        /// <summary>Se o gancho do gravador pode ser instalado: fora do Android sempre; no Android depende do .cfg, de pasta gravável e da sentinela.</summary>
        internal static bool PodeInstalarGravador()
        {
            // Checks run in order (cfg, writable folder, sentinel), and the first failing one sets
            // the reason.
            if (!Plataforma.Android) return true;
            if (!_gravadorCfg) { _porqueGravador = "desligado no com.belreren.replay.cfg ([Celular] Gravador = false)"; Diagnostico.Grupo("gravador", "pulado: .cfg"); return false; }
            if (!Plataforma.TemPastaGravavel) { _porqueGravador = "nenhuma pasta gravável (STAR_DATA_PATH, persistentDataPath e Paths.ConfigPath recusaram)"; Diagnostico.Grupo("gravador", "pulado: sem pasta"); return false; }
            string porque = Sentinela.MotivoDesligado("gravador");
            if (porque != null) { _porqueGravador = porque; Diagnostico.Grupo("gravador", "pulado pela sentinela"); return false; }
            return true;
        }

        internal static void GravadorInstalou(bool ok, string erro = null)
        {
            // Success clears any previous reason.
            _gravadorInstalado = ok;
            if (!ok) _porqueGravador = "falhou ao instalar: " + (erro ?? "?");
            else _porqueGravador = "";
        }

        /// <summary>Religa o gravador: tira o desligamento da sentinela, marca o .cfg como ligado e instala o gancho se ainda não estiver instalado.</summary>
        public static bool ReligarGravador()
        {
            if (!Plataforma.Android) return true;
            try
            {
                // The sentinel must be lifted first, or ComSentinela would skip the group as
                // disabled.
                Sentinela.Religar("gravador");
                _gravadorCfg = true;
                // A failed cfg write is ignored. The in-memory flag is already on for this
                // session.
                try { Plugin.LigarGravadorNoCfg(); } catch { }
                // If the hook is already installed, it is not installed a second time.
                if (_gravadorInstalado) return true;
                if (InstaladorDoGravador == null) { _porqueGravador = "sem instalador (o Plugin.Load não chegou nos ganchos)"; return false; }
                // ComSentinela may throw. The catch below records the install as failed.
                bool ok = ComSentinela("gravador", InstaladorDoGravador);
                GravadorInstalou(ok, ok ? null : "a sentinela barrou");
                Plugin.Registro.LogInfo("[replay] RELIGAR gravador: " + (ok ? "ligado" : PorqueGravadorDesligado));
                return ok;
            }
            catch (Exception e)
            {
                GravadorInstalou(false, e.Message);
                try { Plugin.Registro.LogWarning("[replay] RELIGAR gravador: " + e.Message); } catch { }
                return false;
            }
        }

        /// <summary>Motivo para ASSISTIR estar barrado, ou null se o replay liga.</summary>
        public static string PorqueNaoAssistir()
        {
            if (!Plataforma.Android) return null;
            // On Android, watching is blocked only while the protection hooks are not both
            // installed.
            if (Protecao.GanchosOk) return null;
            string porque = Sentinela.MotivoDesligado("protecao");
            // The sentinel's reason takes precedence over the install failure reason.
            return "Replay desligado neste aparelho: a proteção da partida não instalou (" + (porque ?? Protecao.PorqueNaoInstalou ?? "motivo desconhecido") + "). Sem ela, uma partida online depois do replay pode cair. Veja o DIAGNÓSTICO.";
        }

        /// <summary>Limpa os desligamentos marcados pela sentinela e religa o gravador; os demais ganchos voltam ao reabrir o jogo.</summary>
        public static string ReligarTudo()
        {
            if (!Plataforma.Android) return "";
            try { Sentinela.ReligarTudo(); }
            catch (Exception e) { return "Não religuei: " + e.Message; }
            // If the recorder is already on, the reinstall is skipped.
            bool gravador = GravadorLigado || ReligarGravador();
            try { Plugin.Registro.LogInfo("[replay] RELIGAR TUDO: sentinela zerada; gravador " + (gravador ? "ligado" : "continua desligado (" + PorqueGravadorDesligado + ")")); } catch { }
            return "Tudo religado. Feche e abra o jogo pra os ganchos que estavam desligados voltarem." + (gravador ? "" : " O Gravador continua desligado: " + PorqueGravadorDesligado);
        }

        /// <summary>
        /// Instala um grupo de ganchos com a guarda da sentinela. Fora do Android instala sem guarda. No Android o grupo
        /// desligado pela sentinela não sobe; durante a instalação o grupo fica marcado e a marca sai no fim.
        /// </summary>
        public static bool ComSentinela(string grupo, Action instalar)
        {
            if (instalar == null) return false;
            // Outside Android, an install error is logged and then rethrown to the caller.
            if (!Plataforma.Android) { try { instalar(); } catch (Exception e) { Diagnostico.Grupo(grupo, "falhou: " + e.Message); throw; } Diagnostico.Grupo(grupo, "ok"); return true; }
            string porque = Sentinela.MotivoDesligado(grupo);
            if (porque != null) { Diagnostico.Grupo(grupo, "pulado pela sentinela: " + porque); return false; }
            string item = "ganchos:" + grupo;
            // The mark is cleared in finally on success and on throw. It remains only if the
            // install never returns.
            Sentinela.Marcar(item);
            try { instalar(); Diagnostico.Grupo(grupo, "ok"); return true; }
            catch (Exception e) { Diagnostico.Grupo(grupo, "falhou: " + e.Message); throw; }
            finally { Sentinela.Limpar(item); }
        }
    }
}
