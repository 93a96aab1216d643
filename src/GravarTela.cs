using System;
using System.IO;
using System.Threading;
using TMPro;
using UnityEngine;

namespace PribeTia
{
    /// <summary>
    /// <b>GRAVAR TELA</b>: abre o replay <b>limpo</b> — tela PRETA → o replay começa → fim: o
    /// último quadro fica + cartão do fim — sem <i>nada</i> do mod em cima. O ponteiro do mouse
    /// fica invisível enquanto o replay toca e volta ao abrir o menu (ESC).
    /// Grava sozinho um vídeo .mp4 (com o som do jogo) na pasta do usuário
    /// (BelreRen Replay\videos) e, quando o replay foi publicado, manda o vídeo pra Comunidade.
    /// Enquanto grava ou manda, uma tela de progresso cobre o jogo (essa tela não sai no vídeo).
    /// </summary>
    public static class GravarTela
    {
        // ---------- RÓTULO + PEDIDO ----------

        public const string TEXTO_DA_CAIXA = "Abre em tela cheia, sem nada do mod na tela, e grava sozinho um vídeo .mp4 (60 fps, com o som do jogo) na pasta do usuário → BelreRen Replay\\videos. A tela mostra o progresso da gravação, e esse progresso não sai no vídeo.\n⚠️ A gravação é em TEMPO REAL: um replay de 15 min ocupa o jogo por 15 min. Não mexa até acabar — o Esc abre o menu do jogo e CANCELA o vídeo.";

        private static string _videoArquivo;     // caminho do .mp4 a ser gravado
        private static string _videoId;           // id do replay publicado — null: o vídeo é SÓ no próprio PC
        private static bool _gravarVideo;         // liga na fase Preto — a gravação começa quando o preto acaba
        // o ENVIO do vídeo corre FORA do tick do jogo: um .mp4 grande leva tempo pra subir
        private static System.Threading.Tasks.Task<Comunidade.Resposta<string>> _tEnvio;
        private static bool _envioDesteVideo;     // a tela do vídeo mostra o progresso do ENVIO (enquanto o mp4 é postado)
        public static bool RecadoRuim;            // o recado acima é de erro/aviso
        public static string RecadoVideo = "";
        // o pedido do vídeo (caminho + id) veio de PedirVideo antes do Pedir
        private static bool _videoJaPedido;

        private static Fase _fase;
        private static float _faseDesde = -1f;
        private static bool _avisouPlay;
        private static bool _pularRevelacao;
        private static bool _hudDoClipe;
        private static bool _visaoDeQuemGravou;
        private static bool _daComunidade;
        private static bool _comunidadeInteira;
        private static int _povDoClipe = -1;
        private static string _titulo = "";
        private static string _deOnde = "";

        private enum Fase
        {
            Nada,
            Preto,
            Tocando,
            Segurando,
            Fim,
        }

        /// <summary>O texto da caixa de pedido com a duração do replay e o tamanho estimado do vídeo.</summary>
        public static string TextoDaCaixaPara(float duracaoSeg, bool praComunidade)
        {
            // The size estimate depends on the length and on whether the video is for the
            // Community.
            return TEXTO_DA_CAIXA + "\nEste replay tem " + Gravacao.Relogio(duracaoSeg) + " — o vídeo deve dar uns " + GravadorDeVideo.EstimativaMB(duracaoSeg, praComunidade) + ".";
        }

        /// <summary>O pedido do vídeo: onde gravar o .mp4 e, se o replay foi publicado, o id pra mandar o vídeo pra Comunidade.</summary>
        public static void PedirVideo(string arquivo, string idPublicado)
        {
            _videoArquivo = arquivo;
            _videoId = idPublicado;
            RecadoVideo = "";
            RecadoRuim = false;
            _videoJaPedido = true;
        }

        public static bool VideoPedido => true;

        public static bool Pedido { get; private set; }     // "fechada a galeria, começa o vídeo" — o chamador arranca o replay
        public static bool Ativo { get; private set; }

        public static void Pedir(Salvo s)
        {
            // When no .mp4 can be made here, Recusar has already cancelled the request, and
            // nothing below runs.
            if (Recusar()) return;
            // só apaga o pedido do vídeo se ele NÃO veio de PedirVideo antes deste Pedir
            if (!_videoJaPedido)
            {
                _videoArquivo = null;
                _videoId = null;
                RecadoVideo = "";
                RecadoRuim = false;
            }
            _videoJaPedido = false;
            Pedido = true;
            // zera o pedido de VISÃO no começo e deixa o bloco do meio dizer qual é o caso
            _visaoDeQuemGravou = false;
            _povDoClipe = -1;
            // The community flag is single-use. It is consumed here so a later local Pedir falls
            // back to the "saved on this PC" defaults.
            if (_daComunidade)
            {
                _daComunidade = false;
                // A whole match from the Community skips the role reveal, while a moment starts
                // where it was cut.
                _pularRevelacao = _comunidadeInteira;
                _hudDoClipe = false;
                _deOnde = "trecho PUBLICADO na Comunidade · " + (_comunidadeInteira
                    ? "partida inteira: pulo a revelação de função"
                    : "momento: começa onde foi cortado")
                    + " · sem o HUD da pessoa (o padrão do botão GRAVAR TELA da partida)";
            }
            else
            {
                _pularRevelacao = false;
                _hudDoClipe = true;               // momento salvo neste PC: com o HUD da pessoa
                _deOnde = "momento salvo neste PC · com o HUD da pessoa";
            }
            _titulo = s?.Titulo ?? "momento";
            Plugin.Registro.LogInfo($"[replay] GRAVAR TELA pedido: \"{Textos.Limpo(_titulo, 60)}\" — {_deOnde}");
        }

        /// <summary>Sem vídeo .mp4 aqui o jogo só TOCA o replay — GRAVAR TELA: nem abre.</summary>
        private static bool Recusar()
        {
            if (Recursos.Video) return false;
            Cancelar("GRAVAR TELA recusado: sem vídeo .mp4 aqui");
            Plugin.Registro.LogInfo("[replay] GRAVAR TELA recusado: vídeo .mp4 só no PC — o replay abre só pra assistir");
            return true;
        }

        /// <summary>O pedido veio do botão "GRAVAR TELA" da caixa da Comunidade. Partida INTEIRA: sem a tela da função <i>e</i> sem o HUD da pessoa (o padrão do botão GRAVAR TELA da partida).</summary>
        public static void PedirDaComunidade(bool partidaInteira) { _daComunidade = true; _comunidadeInteira = partidaInteira; }

        /// <summary>Pedido do botão GRAVAR TELA do HISTÓRICO: a partida inteira, pulando a revelação de função,
        /// pela visão de quem gravou, com ou sem o HUD da pessoa (<paramref name="hudDaPessoa"/>).</summary>
        public static void PedirPartida(ItemReplay it, bool hudDaPessoa)
        {
            if (Recusar()) return;
            Pedido = true;
            _pularRevelacao = true;               // a partida inteira começa antes da escolha de função
            _hudDoClipe = hudDaPessoa;
            _visaoDeQuemGravou = true;
            _povDoClipe = -1;
            // A leftover flag from PedirDaComunidade would otherwise change the next Pedir.
            _daComunidade = false;                // não foi o botão da Comunidade (que também liga essa bandeira)
            _comunidadeInteira = false;
            _deOnde = "partida do HISTÓRICO · visão de quem gravou · HUD da pessoa " + (hudDaPessoa ? "SIM" : "NÃO");
            _videoArquivo = null;
            _videoId = null;
            _videoJaPedido = false;
            RecadoVideo = "";
            RecadoRuim = false;
            // Without an item, the title is just "partida".
            _titulo = it != null ? $"partida de {it.Quando:dd/MM HH:mm}" : "partida";
            Plugin.Registro.LogInfo($"[replay] GRAVAR TELA pedido: {_titulo} (visão de quem gravou, HUD da pessoa {(hudDaPessoa ? "SIM" : "NÃO")}) — com vídeo{(it != null && it.Duracao > 0 ? $" (~{GravadorDeVideo.EstimativaMB(it.Duracao, false)} em {Gravacao.Relogio(it.Duracao)} de gravação em tempo real)" : "")}");
        }

        /// <summary>Clicou outra coisa antes do replay: a intenção morre.</summary>
        public static void Cancelar(string porque)
        {
            _videoArquivo = null;
            _videoId = null;
            _videoJaPedido = false;
            _daComunidade = false;                // ver PedirDaComunidade
            _comunidadeInteira = false;
            _povDoClipe = -1;
            // The video fields are always cleared. The log line only appears when a request was
            // actually pending.
            if (!Pedido) return;
            Pedido = false;
            Plugin.Registro.LogInfo($"[replay] GRAVAR TELA: pedido esquecido ({porque})");
        }

        /// <summary>
        /// O replay acabou de abrir: guarda as preferências de agora, prepara o .mp4, desliga o que
        /// atrapalha o vídeo e abre o preto. A gravação começa quando o preto acaba.
        /// </summary>
        public static void Comecar()
        {
            // The request is cleared first, even if no replay is loaded, so the caller does not
            // try to start it again.
            Pedido = false;
            var g = Tocador.G;
            if (g == null) return;
            try
            {
                // The preferences are saved only once per session. A second Comecar without
                // Esquecer would otherwise save the values forced below (meetings on, 1x speed, no
                // outline) as the "before" values, and Esquecer would never restore the user's own
                // settings.
                if (!_mexeu)
                {
                    _mexeu = true;
                    _pularAntes = TelaReplay.PularReunioes;
                    _semContornoAntes = Olhos.SemContorno;
                    _hudAntes = HudPessoa.Ligado;
                    _velAntes = Tocador.Vel;
                }
                Ativo = true;
                _avisouPlay = false;
                // A path given by PedirVideo is kept. Otherwise a new one is made from the replay
                // title.
                if (string.IsNullOrEmpty(_videoArquivo))
                    _videoArquivo = GravadorDeVideo.ArquivoPara(g.Titulo ?? _titulo);
                _gravarVideo = true;
                _videoJaPedido = false;
                _videoNestaVez = true;            // a tela do replay sai de cena e o visor de gravar aparece
                _envioDesteVideo = false;
                _vSubTxt = null;
                // These overrides are undone in Esquecer, but only when _mexeu is set.
                TelaReplay.PularReunioes = false;   // o vídeo sempre passa pelas reuniões
                Tocador.Vel = 1f;                 // 1x fixo
                Olhos.SemContorno = true;         // sem o contorno mudando de cor quando a pessoa some/aparece
                // o módulo do save fica OFF enquanto o vídeo toca
                try { if (Salvar.Ativo) Salvar.Fechar(); } catch { }
                Reiniciar("começo");
                Plugin.Registro.LogInfo($"[replay] GRAVAR TELA: começou \"{Textos.Limpo(g.Titulo ?? _titulo, 60)}\" — {Gravacao.Relogio(Tocador.DuracaoClipe)} · {_deOnde} · sem interface do mod, sem contorno, sem ponteiro · Esc abre o menu do jogo");
            }
            catch (Exception e)
            {
                Plugin.Registro.LogWarning($"[replay] GRAVAR TELA: não consegui começar ({e.Message}) — o replay segue normal");
                // On failure, Esquecer restores the saved preferences and any partial state.
                Esquecer();
            }
        }

        /// <summary>Volta o gravar pro começo do clipe (inclusive na hora de ASSISTIR DE NOVO do cartão do fim).</summary>
        private static void Reiniciar(string porque)
        {
            var g = Tocador.G;
            if (g == null) return;
            _fase = Fase.Preto;
            // -1 means the black clock has not started yet. Update stamps it on the first tick
            // after loading, and OpacidadeDoPreto treats it as full black.
            _faseDesde = -1f;                     // o relógio do preto começa quando o carregamento some (ver Update)
            // The replay stays paused through the black. Update pauses it again every tick in case
            // something resumes it.
            if (Tocador.Tocando) Tocador.AlternarPlay();     // pausado no preto
            // partida inteira: o vídeo pode começar depois da revelação de função
            float comeco = Tocador.Inicio;
            string revelacao = "";
            if (_pularRevelacao)
                try
                {
                    float corteFun = RevelacaoGravada.Inicio(g, out var palavras, true);
                    // The start is only moved if the reveal ends more than 0.5 s after the clip
                    // start. If the lookup throws, the catch keeps the normal start.
                    if (corteFun > comeco + 0.5f)
                    {
                        comeco = corteFun;
                        revelacao = $" (pulei a revelação de função: {palavras})";
                    }
                }
                catch { }
            Tocador.Pular(comeco);
            // a câmera: a de quem salvou (quando o replay a traz e não é a visão de quem gravou),
            // senão a visão do jogador, senão a câmera livre
            string degControle;
            // The camera is chosen in this order: the saver's camera (only when the replay carries
            // one and the request was not for the recorder's view), then the chosen or own
            // player's view, then the free camera.
            if (!_visaoDeQuemGravou
                && (g.Camera.Count > 0 || g.CameraDirigida.Count > 0))
            {
                HudPessoa.Ligado = false;
                Olhos.CameraDoAutor = true;
                degControle = "câmera de quem salvou"
                    + (g.CameraDirigida.Count > 0 ? $" (dirigida, {g.CameraDirigida.Count} pontos)" : "");
            }
            else if (Palco.Achar(_povDoClipe >= 0 ? _povDoClipe : g.Eu) != null)
            {
                int quem = _povDoClipe >= 0 ? _povDoClipe : g.Eu;
                Olhos.VerJogador(quem);
                HudPessoa.Ligado = _hudDoClipe;
                degControle = $"visão de {g.NomeDe(quem)}{(quem != g.Eu ? $" (id {quem})" : "")}" + (
                    HudPessoa.Ligado ? " com o HUD da pessoa" : " sem HUD");
            }
            else
            {
                Olhos.CameraLivre();
                HudPessoa.Ligado = false;
                degControle = "câmera livre (a gravação não diz quem gravou)";
            }
            Olhos.Seguir = false;
            try { Olhos.Encaixar(); } catch { }
            Plugin.Registro.LogInfo($"[replay] GRAVAR TELA: {porque} em {Gravacao.Relogio(Mathf.Max(0f, comeco - Tocador.Inicio))}{revelacao} · {degControle} · 3 s de tela preta antes");
        }

        /// <summary>O gravador terminou o .mp4: erro (recado ruim), salvo só no PC, ou o envio pra Comunidade começa.</summary>
        private static void AoTerminarVideo(string arquivo, bool ok)
        {
            // On failure, the recorder's own message is shown in red, and nothing is uploaded.
            if (!ok) { RecadoVideo = GravadorDeVideo.Recado; RecadoRuim = true; return; }
            // Any cleanup message from the recorder is added on its own line.
            string quem = string.IsNullOrEmpty(GravadorDeVideo.RecadoLimpeza) ? "" : "\n" + GravadorDeVideo.RecadoLimpeza;
            if (string.IsNullOrEmpty(_videoId))
            {
                RecadoVideo = $"Vídeo salvo em BelreRen Replay\\videos ({Path.GetFileName(arquivo)}).{quem}";
                RecadoRuim = false;
                return;
            }

            // o envio corre em outra thread (Task.Run); o tick pergunta QUANDO terminou (TickDoEnvio)
            const long limiteMb = 256;
            long tam = 0;
            // If the size cannot be read, tam stays 0, the limit check passes, and the upload is
            // attempted anyway.
            try { tam = new FileInfo(arquivo).Length; } catch { }
            // The limit is 256 MB, which is 256 * 1024 * 1024 = 268,435,456 bytes.
            if (tam > limiteMb * 1024L * 1024L)
            {
                RecadoVideo = $"O vídeo ficou com {tam / 1048576f:0} MB e a Comunidade só aceita até {limiteMb} MB — NÃO mandei. Ele está salvo no PC, em BelreRen Replay\\videos.";
                RecadoRuim = true;
                Plugin.Registro.LogWarning($"[vídeo] não mandei pra Comunidade: {tam / 1048576f:0.0} MB passa do teto de {limiteMb} MB (replay {_videoId}) — o replay continua publicado, só sem vídeo");
                return;
            }

            RecadoVideo = "Mandando o vídeo pra Comunidade…";
            RecadoRuim = false;
            // The id is copied into a local before Task.Run because Esquecer can null _videoId
            // while the upload is still running, and the lambda must keep sending to the replay it
            // started with.
            string id = _videoId;
            _envioDesteVideo = true;              // a tela do vídeo mostra o envio até a resposta do servidor chegar
            _tEnvio = System.Threading.Tasks.Task.Run(() => Comunidade.EnviarVideo(id, arquivo));
        }

        /// <summary>Confere a tarefa do envio do vídeo (Comunidade.EnviarVideo). Roda no tick — a tarefa não bloqueia o jogo.</summary>
        public static void TickDoEnvio()
        {
            // This does nothing until the task has finished, so the game tick never blocks on the
            // upload.
            if (_tEnvio == null || !_tEnvio.IsCompleted) return;
            var t = _tEnvio;
            _tEnvio = null;
            _envioDesteVideo = false;
            Comunidade.Resposta<string> r = null;
            // t.Result throws if the task faulted. The exception is logged and r stays null, which
            // shows as "o envio caiu".
            try { r = t.Result; }
            catch (Exception ex) { Plugin.Registro.LogWarning($"[vídeo] envio quebrou: {ex.Message}"); }
            bool ok = r != null && r.Ok;
            RecadoVideo = ok ? "Vídeo na Comunidade! Todo mundo já pode assistir pelo site."
                : $"NÃO consegui mandar o vídeo ({r?.Erro ?? "o envio caiu"}) — ele ficou salvo no PC, em BelreRen Replay\\videos.";
            RecadoRuim = !ok;
            if (ok) Plugin.Registro.LogInfo($"[vídeo] envio: {RecadoVideo}");
            else Plugin.Registro.LogWarning($"[vídeo] envio: {RecadoVideo} ⚠️ não existe reenvio automático: o token do servidor é de uso único");
        }

        public static void Update()
        {
            // While the game menu (ESC) is open, no phase changes and the end card ignores input.
            if (!Ativo || Tocador.G == null) return;
            // o menu do jogo aberto (ESC) congela tudo: sem relógio, sem correr do preto, sem cartão do fim
            if (Tocador.MenuDoJogoAberto()) return;
            float agora = Time.unscaledTime;
            switch (_fase)
            {
                case Fase.Preto:
                    if (Tocador.Tocando) Tocador.AlternarPlay();                 // garante parado enquanto o preto dura
                    // o relógio do preto só corre depois que o carregamento sumiu
                    if (Carregando.Visivel && !Carregando.Sumindo) { _faseDesde = -1f; break; }
                    if (_faseDesde < 0) _faseDesde = agora;
                    // When recording, the black lasts 1 s instead of PRETO (3 s).
                    float pretoSeg = _gravarVideo ? 1.0f : PRETO;
                    if (agora - _faseDesde >= pretoSeg)
                    {
                        _fase = Fase.Tocando;
                        // This time stamp starts the FADE_ENTRADA (0.8 s) fade out of the black.
                        _faseDesde = agora;                       // começa o fade do preto
                        if (!Tocador.Tocando) Tocador.AlternarPlay();
                        if (_gravarVideo)
                        {
                            _gravarVideo = false;
                            // This is the length left to record from the current playhead, never
                            // below 1 s. For example, a 600 s clip starting at 45 s after the role
                            // reveal is skipped gives 555 s.
                            float durGrav = Mathf.Max(1f, Tocador.DuracaoClipe - Tocador.ParaClipe(Tocador.T));
                            if (!GravadorDeVideo.Comecar(_videoArquivo, durGrav, !string.IsNullOrEmpty(_videoId), AoTerminarVideo))
                            {
                                // não deu pra gravar — o clipe segue, sem o vídeo
                                RecadoVideo = GravadorDeVideo.Recado;
                                RecadoRuim = true;
                            }
                            else
                            {
                                RecadoVideo = "Gravando o vídeo…";
                                RecadoRuim = false;
                            }
                        }
                        Plugin.Registro.LogInfo($"[replay] GRAVAR TELA: {PRETO:0} s de preto — play em {Gravacao.Relogio(Mathf.Max(0f, Tocador.ParaClipe(Tocador.T)))}");
                    }
                    break;

                case Fase.Tocando:
                    // o FIM do clipe: parado no último quadro
                    if (!Tocador.Tocando && Tocador.T >= Tocador.Fim - 0.05f)
                    {
                        // Terminar(true) finishes the .mp4, and the result comes back through
                        // AoTerminarVideo.
                        if (GravadorDeVideo.Gravando)
                            GravadorDeVideo.Terminar(true, "fim do momento");
                        _fase = Fase.Segurando;
                        _faseDesde = agora;
                        Plugin.Registro.LogInfo($"[replay] GRAVAR TELA: chegou no fim — segura o último quadro {SEGURAR:0} s e escurece em {FADE_SAIDA:0} s");
                        break;
                    }
                    // A pause in the middle of the clip is undone every tick, except while the
                    // native meeting is being rebuilt, because that step pauses and resumes on its
                    // own. The log line fires only once until _avisouPlay is reset.
                    if (!Tocador.Tocando && !ReuniaoNativa.Reconstruindo)        // pausado fora da reconstrução (que pausa e despausa sozinha)
                    {
                        Tocador.AlternarPlay();                                  // sem o fim à vista: o play volta
                        if (!_avisouPlay)
                        {
                            _avisouPlay = true;
                            Plugin.Registro.LogInfo($"[replay] GRAVAR TELA: o replay parou no meio ({Gravacao.Relogio(Tocador.T)}) — play devolvido");
                        }
                    }
                    break;

                case Fase.Segurando:
                    // último quadro na tela, depois escurece
                    if (Tocador.Tocando) Tocador.AlternarPlay();
                    // The last frame is held for SEGURAR + FADE_SAIDA = 4 s before the card
                    // appears.
                    if (agora - _faseDesde >= SEGURAR + FADE_SAIDA)
                    {
                        _fase = Fase.Fim;
                        _faseDesde = agora;
                        Plugin.Registro.LogInfo($"[replay] GRAVAR TELA: fim — cartão ASSISTIR DE NOVO / SAIR ({SEGURAR + FADE_SAIDA:0} s depois do fim)");
                    }
                    break;

                case Fase.Fim:
                    // com a tela do vídeo por cima, o cartão não recebe clique
                    if (Input.GetMouseButtonDown(0) && !TelaDoVideoVisivel)
                    {
                        // The retry button is checked first, and break stops the same click from
                        // also reaching ASSISTIR DE NOVO.
                        if (PodeGravarDeNovo && _bVideoDeNovo != null && _bVideoDeNovo.Clicou()) { GravarVideoDeNovo(); break; }

                        if (_bDeNovo != null && _bDeNovo.Clicou())
                        {
                            Reiniciar("ASSISTIR DE NOVO");
                            // This lets the "parou no meio" log fire again on the new run.
                            _avisouPlay = false;
                        }
                        else if (_bSair != null && _bSair.Clicou())
                        {
                            Plugin.Registro.LogInfo("[replay] GRAVAR TELA: SAIR");
                            Palco.Sair();
                        }
                    }
                    break;
            }
        }

        // ---------- TELA PRETA ----------

        // o preto dura PRETO s antes do replay (1 s quando vai gravar); na entrada ele apaga em
        // FADE_ENTRADA s; no fim o último quadro fica SEGURAR s e escurece em FADE_SAIDA s
        private const float PRETO = 3f;
        private const float FADE_ENTRADA = 0.8f, SEGURAR = 3f, FADE_SAIDA = 1f;

        /// <summary>As preferências de antes já foram guardadas (voltam no <see cref="Esquecer"/>).</summary>
        private static bool _mexeu;
        private static bool _pularAntes, _semContornoAntes, _hudAntes;
        private static float _velAntes = 1f;

        /// <summary>
        /// NascerEmOrdem and the order value 2600 are handed to Camada as they are.
        /// </summary>
        private static readonly Camada _c = new Camada("gravartela", 2600, false) { NascerEmOrdem = true };
        private static bool _criado;
        private static Caixa _veu, _fimFundo, _fimBorda;
        private static Rotulo _fimTitulo, _fimDica;
        private static Botao _bDeNovo, _bSair, _bVideoDeNovo;

        /// <summary>Próxima hora de esconder as peças do jogo (uma vez por segundo).</summary>
        private static float _proximasPecas;
        private static float _avisoHud = -100f;

        private static bool _escondeuPonteiro;

        /// <summary>O ponteiro do mouse só aparece no menu do ESC e no cartão do fim.</summary>
        private static void CuidarDoPonteiro(bool menu)
        {
            try
            {
                // no preto e no tocando o ponteiro FICA ESCONDIDO (vídeo "sem nada do mod")
                bool mostrar = menu || _fase == Fase.Fim;
                // Cursor.visible is only written when it changes. The "hidden" log appears once
                // per session.
                if (Cursor.visible != mostrar)
                {
                    Cursor.visible = mostrar;
                    if (!mostrar && !_escondeuPonteiro) { _escondeuPonteiro = true; Plugin.Registro.LogInfo("[replay] GRAVAR TELA: ponteiro do mouse escondido (volta no menu do ESC e no cartão do fim)"); }
                }
            }
            catch { }
        }

        /// <summary>Esconde as peças do jogo e, sem o HUD da pessoa, a engrenagem e o mapa do jogo.</summary>
        private static void EsconderHudSemPessoa()
        {
            try
            {
                // Nothing runs without a HudManager or while the native meeting screen is open.
                if (!DestroyableSingleton<HudManager>.InstanceExists || ReuniaoNativa.TelaAberta) return;
                var hud = DestroyableSingleton<HudManager>.Instance;
                // The freeplay pieces are hidden at most once per second, and not while the map
                // belongs to the screen.
                if (Time.unscaledTime >= _proximasPecas
                    && !TelaDaPessoa.MapaEhDaTela)
                {
                    _proximasPecas = Time.unscaledTime + 1f;
                    try { Palco.EsconderPecasDoFreeplay(hud, HudPessoa.AtivoAgora); } catch { }
                }
                if (HudPessoa.AtivoAgora) return;            // o HUD da pessoa fica como está
                bool mexeu = false;
                if (hud.SettingsButton != null && hud.SettingsButton.activeSelf) { hud.SettingsButton.SetActive(false); mexeu = true; }
                if (hud.MapButton != null && hud.MapButton.gameObject.activeSelf) { hud.MapButton.gameObject.SetActive(false); mexeu = true; }
                // This log appears at most once every 10 s, even if the game keeps turning the
                // buttons back on.
                if (mexeu && Time.unscaledTime - _avisoHud > 10f)
                {
                    _avisoHud = Time.unscaledTime;
                    Plugin.Registro.LogInfo("[replay] GRAVAR TELA: engrenagem/mapa do jogo escondidos (sem o HUD da pessoa na tela)");
                }
            }
            catch { }
        }

        /// <summary>O replay sai de cena: o pedido morre, a gravação em curso é cancelada e a aparência volta ao normal.</summary>
        public static void Esquecer()
        {
            // Terminar(false) discards a recording that is still running.
            if (GravadorDeVideo.Gravando) GravadorDeVideo.Terminar(false, "você saiu do replay antes do fim");
            _videoArquivo = null;
            _videoId = null;
            _gravarVideo = false;
            _videoJaPedido = false;
            _daComunidade = false;                // os pedidos morrem com o replay (PedirDaComunidade/PedirPartida)
            _comunidadeInteira = false;
            _povDoClipe = -1;
            _videoNestaVez = false;
            TelaDoVideoVisivel = false;
            // _tEnvio is left running here. TickDoEnvio still collects the result after the replay
            // closes, and PodeGravarDeNovo stays false until it does.
            _envioDesteVideo = false;             // o envio mesmo segue (só some do visor): vai chegar no recado quando terminar
            bool estava = Ativo;
            Pedido = Ativo = false;
            _fase = Fase.Nada;
            _faseDesde = -1f;
            // The saved preferences and the cursor only come back if Comecar actually changed
            // them.
            if (_mexeu)
            {
                _mexeu = false;
                TelaReplay.PularReunioes = _pularAntes;
                Olhos.SemContorno = _semContornoAntes;
                HudPessoa.Ligado = _hudAntes;
                Tocador.Vel = _velAntes;
                try { Cursor.visible = true; } catch { }
            }
            _escondeuPonteiro = false;
            // The layer is destroyed, but _criado stays set.
            try { _c.Destruir(); } catch { }
            if (estava) Plugin.Registro.LogInfo("[replay] GRAVAR TELA: encerrado (preferências devolvidas, ponteiro de volta)");
        }

        // a etapa do meio do visor de gravar: a qualidade que está sendo gravada agora
        private static string TextoDaEtapaDeGravar()
        {
            var q = GravadorDeVideo.UltimaQualidade;     // a do clipe que está gravando agora
            return $"Gravando — {q.Altura}p, {q.Fps} fps, {q.Kbps} kbps, com o som do jogo";
        }

        /// <summary>A tela de progresso do vídeo está cobrindo o jogo.</summary>
        public static bool TelaDoVideoVisivel { get; private set; }

        /// <summary>A hora de mostrar o visor: preparando a gravação, gravando ou mandando o vídeo.</summary>
        private static bool QuerTelaDoVideo()
        {
            if (!Ativo || !_videoNestaVez) return false;
            if (Tocador.MenuDoJogoAberto()) return false;
            if (Carregando.Visivel && !Carregando.Sumindo) return false;
            // The progress screen already shows during the black when a recording is about to
            // start.
            if (_fase == Fase.Preto && _gravarVideo) return true;
            return GravadorDeVideo.Gravando || _envioDesteVideo;
        }

        /// <summary>No cartão do fim, quando o vídeo deu errado, dá pra gravar de novo.</summary>
        public static bool PodeGravarDeNovo => _fase == Fase.Fim && RecadoRuim
                                               && !GravadorDeVideo.Gravando
                                               && _tEnvio == null;

        public static bool EnviandoVideo => _tEnvio != null;

        private static void GravarVideoDeNovo()
        {
            var g = Tocador.G;
            // Each retry gets its own file path from ArquivoPara.
            _videoArquivo = GravadorDeVideo.ArquivoPara(g != null && !string.IsNullOrEmpty(g.Titulo) ? g.Titulo : _titulo);
            _gravarVideo = true;
            _videoNestaVez = true;                 // o visor de gravar volta
            _envioDesteVideo = false;
            RecadoVideo = "";
            RecadoRuim = false;
            // Setting these to -1 makes the percent and detail texts rebuild on the next frame.
            _vPctNum = _vDetNum = -1;             // o texto do percentual e do detalhe refazem
            Plugin.Registro.LogInfo($"[replay] GRAVAR TELA: GRAVAR O VÍDEO DE NOVO — {Path.GetFileName(_videoArquivo)}");
            Reiniciar("GRAVAR O VÍDEO DE NOVO");
            _avisouPlay = false;
        }

        /// <summary>Opacidade do véu preto em cada fase.</summary>
        private static float OpacidadeDoPreto(float agora)
        {
            // Before the clock starts, the elapsed time is 0, which means full black in Preto and
            // Tocando.
            float desdeFade = _faseDesde < 0 ? 0 : agora - _faseDesde;   // ainda esperando: preto cheio
            switch (_fase)
            {
                case Fase.Preto:    return 1f;
                // For example, 0.4 s into Tocando gives 1 - 0.4 / 0.8 = 0.5 opacity.
                case Fase.Tocando:  return 1f - Mathf.Clamp01(desdeFade / FADE_ENTRADA);
                // The veil stays at 0 for the first 3 s, then rises over 1 s. For example, 3.5 s
                // into Segurando gives 0.5.
                case Fase.Segurando: return Mathf.Clamp01((desdeFade - SEGURAR) / FADE_SAIDA);
                case Fase.Fim:      return 1f;
                default:            return 0f;
            }
        }

        private static void Criar()
        {
            if (_criado) return;
            _criado = true;
            _veu = _c.NovaCaixa(false);
            _fimBorda = _c.NovaCaixa(true);
            _fimFundo = _c.NovaCaixa(true);
            _fimTitulo = _c.NovoRotulo(true);
            _fimTitulo.FonteNativa = true;
            _fimDica = _c.NovoRotulo(false);
            _fimDica.FonteNativa = true;
            _bDeNovo = _c.NovoBotao();
            _bDeNovo.Estilo = 2;
            _bSair = _c.NovoBotao();
            _bSair.Estilo = 1;
            _bVideoDeNovo = _c.NovoBotao();
            _bVideoDeNovo.Estilo = 2;
        }

        /// <summary>Desenha o véu preto e, no fim, o cartão ASSISTIR DE NOVO / SAIR.</summary>
        public static void Desenhar()
        {
            if (!Ativo) { _c.Mostrar(false); return; }
            bool menu = Tocador.MenuDoJogoAberto();
            // The cursor and HUD are handled before the menu check, so the cursor can show while
            // the ESC menu is open.
            CuidarDoPonteiro(menu);
            EsconderHudSemPessoa();
            if (menu) { _c.Mostrar(false); return; }
            Criar();
            // If the layer cannot be prepared, nothing is drawn this frame.
            if (!_c.Preparar()) return;
            _c.NascerSePendente();
            _c.Mostrar(true);
            try
            {
                float largura = _c.Largura;
                float altura = _c.Altura;
                float preto = OpacidadeDoPreto(Time.unscaledTime);
                // The veil reaches 20 px past every edge, and it is hidden once its opacity is at
                // or below 0.002.
                _veu.Por(new Rect(-20f, -20f, largura + 40f, altura + 40f), new Color(0f, 0f, 0f, preto), preto > 0.002f);
                if (_fase != Fase.Fim) return;

                bool temDeNovo = PodeGravarDeNovo;
                // The card is wider when the retry button adds a third button.
                float cw = temDeNovo ? 900f : 660f;
                Rect card = new Rect(largura / 2 - cw / 2, altura / 2 - 150, cw, 300);
                _fimBorda.Por(new Rect(card.x - 2, card.y - 2, card.width + 4, card.height + 4), RecadoRuim ? Nativo.Vermelho : Nativo.BordaPainel, true);
                _fimFundo.Por(card, Nativo.PainelForte, true);
                var g = Tocador.G;
                _fimTitulo.Por(new Rect(card.x + 24f, card.y + 18f, card.width - 48f, 60f), Textos.Limpo(g != null && !string.IsNullOrEmpty(g.Titulo) ? g.Titulo : "Fim", 40), 34f, Color.white, TextAlignmentOptions.Center, true);
                _fimDica.Por(new Rect(card.x + 24f, card.y + 76f, card.width - 48f, 110f), string.IsNullOrEmpty(RecadoVideo) ? "pode parar a gravação · Esc abre o menu do jogo" : RecadoVideo, 19f, RecadoRuim ? Nativo.Vermelho : Nativo.Apagado, TextAlignmentOptions.Center, true);
                if (temDeNovo)
                {
                    _bVideoDeNovo.Por(new Rect(card.x + 30f, card.yMax - 92f, 330f, 64f), "GRAVAR O VÍDEO DE NOVO", true, true, 22f);
                    _bDeNovo.Por(new Rect(card.x + 380f, card.yMax - 92f, 280f, 64f), "SÓ ASSISTIR DE NOVO", false, true, 22f);
                    _bSair.Por(new Rect(card.xMax - 30f - 180f, card.yMax - 92f, 180f, 64f), "SAIR", false, true, 24f);
                    return;
                }
                _bDeNovo.Por(new Rect(card.x + 40f, card.yMax - 92f, 320f, 64f), "ASSISTIR DE NOVO", false, true, 24f);
                _bSair.Por(new Rect(card.xMax - 40f - 220f, card.yMax - 92f, 220f, 64f), "SAIR", false, true, 24f);
            }
            catch (Exception e)
            {
                Plugin.Avisar("[replay] GRAVAR TELA (desenho): " + e.Message);
            }
            finally
            {
                // Varrer runs even when drawing throws.
                _c.Varrer();
            }
        }

        // ---------- TELA DO VÍDEO ----------
        // o progresso da gravação e do envio; esta tela não sai no vídeo

        private const string DICA_GRAVANDO = "Esta tela não sai no vídeo: ele grava sozinho o que o replay mostra, com o som do jogo.\nA gravação é em tempo real — não precisa fazer nada · o Esc abre o menu do jogo (e CANCELA a gravação)";
        private const string DICA_ENVIO = "Pode esperar aqui: assim que terminar de subir, o vídeo aparece no site pra todo mundo.\nNão feche o jogo até acabar.";
        private const string DICA_NAO_CABE = "⚠️ Este replay é longo demais pro limite de vídeo da Comunidade: o .mp4 vai ficar SÓ NO PC\n(em BelreRen Replay\\videos) e o replay continua no site sem vídeo. Pode cancelar no Esc se não quiser esperar.";

        private static readonly string[] ETAPAS_COMUNIDADE = { "Preparando o replay", "Gravando", "Mandando pra Comunidade" };
        private static readonly string[] ETAPAS_PC = { "Preparando o replay", "Gravando", "" };

        private static readonly Camada _cv = new Camada("gravandovideo", 995, true);
        private static bool _cvCriado;
        private static bool _videoNestaVez;
        private static Caixa _vFundo, _vFaixa, _vBarraFundo, _vBarra, _vBrilho;
        private static Rotulo _vTitulo, _vSub, _vPct, _vDet, _vDica;
        private static readonly Caixa[] _vBola = new Caixa[3];
        private static readonly Caixa[] _vMiolo = new Caixa[3];
        private static readonly Rotulo[] _vEtapa = new Rotulo[3];
        private static string _vPctTxt, _vDetTxt, _vSubTxt;
        private static int _vPctNum = -1;
        private static int _vDetNum = -1;

        public static void DesenharTelaDoVideo()
        {
            bool quer = QuerTelaDoVideo();
            // This is updated every frame before any drawing, and Update reads it to block clicks
            // on the end card.
            TelaDoVideoVisivel = quer;
            if (!quer) { _cv.Mostrar(false); return; }
            if (!_cv.Preparar()) return;
            CriarTelaDoVideo();
            _cv.Mostrar(true);
            try
            {
                DesenharTelaDoVideoTudo();
            }
            catch (Exception e)
            {
                Plugin.Avisar("[replay] tela do vídeo (desenho): " + e.Message);
            }
            finally
            {
                _cv.Varrer();
            }
        }

        private static void CriarTelaDoVideo()
        {
            if (_cvCriado) return;
            _cvCriado = true;
            _vFundo = _cv.NovaCaixa(false);
            _vFaixa = _cv.NovaCaixa(false);
            _vTitulo = _cv.NovoRotulo(true);
            _vSub = _cv.NovoRotulo(false);
            for (int i = 0; i < 3; i++)
            {
                _vBola[i] = _cv.NovaCaixa(true);
                _vMiolo[i] = _cv.NovaCaixa(true);
                _vEtapa[i] = _cv.NovoRotulo(true);
            }
            _vBarraFundo = _cv.NovaCaixa(true);
            _vBarra = _cv.NovaCaixa(true);
            _vBrilho = _cv.NovaCaixa(true);
            _vPct = _cv.NovoRotulo(true);
            _vDet = _cv.NovoRotulo(false);
            _vDica = _cv.NovoRotulo(false);
        }

        private static void DesenharTelaDoVideoTudo()
        {
            float agora = Time.unscaledTime;
            float largura = Camada.W;
            float altura = Camada.H;
            // The stages are 0 preparing, 1 recording, and 2 uploading. The upload stage wins over
            // recording.
            int etapa = _envioDesteVideo ? 2 : GravadorDeVideo.Gravando ? 1 : 0;   // 0 preparando · 1 gravando · 2 mandando
            bool praComunidade = !string.IsNullOrEmpty(_videoId);
            // A PC-only video shows two stages, so the empty third name in ETAPAS_PC is never
            // drawn.
            int etapas = praComunidade ? 3 : 2;

            _vFundo.Por(new Rect(0f, 0f, largura, altura), Ui.CorDoCarregamento, true);
            float w = Mathf.Min(860f, largura - 80f);
            float x = (largura - w) / 2f;
            float y = altura / 2f - 250f;
            _vFaixa.Por(new Rect(x, y, 90f, 6f), etapa == 1 ? Ui.CorVermelho : Ui.CorAtivo, true);
            _vTitulo.Por(new Rect(x, y + 18f, w, 64f), etapa == 2 ? "MANDANDO O VÍDEO" : "GRAVANDO O VÍDEO", 50f, Color.white, TextAlignmentOptions.Left, true);
            // The subtitle is built once per recording. Comecar resets it to null.
            if (_vSubTxt == null)
            {
                var g = Tocador.G;
                _vSubTxt = Textos.Limpo(g != null && !string.IsNullOrEmpty(g.Titulo) ? g.Titulo : _titulo, 60);
            }
            _vSub.Por(new Rect(x, y + 86f, w, 34f), _vSubTxt, 24f, Ui.CorApagado, TextAlignmentOptions.Left, _vSubTxt.Length > 0);

            // as etapas: feita (verde), atual (pulsando) e a seguir
            string[] nomes = praComunidade ? ETAPAS_COMUNIDADE : ETAPAS_PC;
            float topoEtapas = y + 150f;
            for (int i = 0; i < 3; i++)
            {
                bool visivel = i < etapas;
                bool feita = i < etapa;
                bool atual = i == etapa;
                Rect bola = new Rect(x + 2f, topoEtapas + i * 58f + 7f, 30f, 30f);
                Color corBola = feita ? Ui.CorVerde : atual ? (i == 1 ? Ui.CorVermelho : Ui.CorAtivo) : Ui.CorBotao;
                _vBola[i].Por(bola, corBola, visivel);
                Rect miolo = new Rect(bola.x + 7f, bola.y + 7f, 16f, 16f);
                Color pulso = Color.white;
                // The alpha pulses between 0.5 and 1, about once per 0.98 s (π / 3.2).
                pulso.a = 0.5f + 0.5f * Mathf.Abs(Mathf.Sin(agora * 3.2f));
                _vMiolo[i].Por(miolo, feita ? Color.white : atual ? pulso : Ui.CorDoCarregamento, visivel);
                Color corTexto = feita ? Ui.CorApagado : atual ? Color.white : new Color(0.55f, 0.6f, 0.7f, 1f);
                // The recording stage shows the current quality in place of its fixed name.
                string texto = i == 1 ? TextoDaEtapaDeGravar() : nomes[i];
                _vEtapa[i].Por(new Rect(bola.xMax + 18f, topoEtapas + i * 58f, w - 60f, 44f), texto, i == 1 ? 24f : 28f, corTexto, TextAlignmentOptions.Left, visivel);
            }

            // o progresso: o tempo gravado ou os MB mandados (o texto só refaz quando muda)
            float progresso = 0f;
            int chave;
            if (etapa == 1)
            {
                // The 0.01 floor avoids dividing by zero on an empty clip.
                float total = Mathf.Max(0.01f, Tocador.DuracaoClipe);
                float feito = Mathf.Clamp(Tocador.ParaClipe(Tocador.T), 0f, total);
                progresso = feito / total;
                // The detail text is rebuilt once per recorded second, not every frame.
                chave = 100000 + Mathf.FloorToInt(feito);
                if (chave != _vDetNum)
                {
                    _vDetNum = chave;
                    _vDetTxt = Gravacao.Relogio(feito) + " de " + Gravacao.Relogio(total) + "  ·  o vídeo deve dar uns " + (GravadorDeVideo.UltimaQualidade.BytesEstimados(total) / 1048576f).ToString("0") + " MB";
                }
            }
            else if (etapa == 2)
            {
                // The upload thread writes these 64-bit counters, so they are read with
                // Interlocked.Read to avoid torn values.
                long total = Interlocked.Read(ref Comunidade.VideoTotal);
                // The sent count is capped at the total, so the text never shows more than 100%.
                long enviado = Math.Min(total, Interlocked.Read(ref Comunidade.VideoEnviado));
                if (total > 0L)
                    progresso = Mathf.Clamp01((float)((double)enviado / total));
                // 104858 bytes is about a tenth of a MB (1048576 / 10, rounded up), so the text is
                // rebuilt once per tenth of a MB, matching the "0.0" format. For example, 5 MB
                // sent gives 5242880 / 104858 = 50, so the key is 200050. The 200000 offset keeps
                // upload keys apart from recording keys (100000 + seconds) and the preparing key
                // (1).
                chave = 200000 + (int)(enviado / 104858L);
                if (chave != _vDetNum)
                {
                    _vDetNum = chave;
                    _vDetTxt = total > 0L ? (enviado / 1048576f).ToString("0.0") + " de " + (total / 1048576f).ToString("0.0") + " MB" : "começando…";
                }
            }
            else
            {
                chave = 1;
                if (chave != _vDetNum)
                {
                    _vDetNum = chave;
                    _vDetTxt = "o momento começa em instantes";
                }
            }

            // The bar sits under the last visible stage, so it moves up when there are two stages.
            float barraY = topoEtapas + etapas * 58f + 20f;
            Rect barra = new Rect(x, barraY, w - 90f, 14f);
            _vBarraFundo.Por(barra, Ui.CorLinha, true);
            // The bar is at least 14 px wide, so it stays visible at 0%.
            float cheio = Mathf.Max(14f, barra.width * Mathf.Clamp01(progresso));
            _vBarra.Por(new Rect(barra.x, barra.y, cheio, barra.height), etapa == 1 ? Ui.CorVermelho : Ui.CorAtivo, true);
            // o brilho que corre pela parte cheia da barra
            float ciclo = agora * 0.7f % 1f;
            float brilhoLargura = Mathf.Min(120f, cheio * 0.5f);
            // The glow starts fully left of the bar and slides until it passes the end of the
            // filled part. de and ate clip it to the filled part.
            float brilhoX = barra.x + (cheio + brilhoLargura) * ciclo - brilhoLargura;
            float de = Mathf.Max(barra.x, brilhoX);
            float ate = Mathf.Min(barra.x + cheio, brilhoX + brilhoLargura);
            // The glow is only shown when more than 2 px of it is inside the filled part.
            _vBrilho.Por(new Rect(de, barra.y + 2f, Mathf.Max(0.01f, ate - de), barra.height - 4f), new Color(1f, 1f, 1f, 0.35f), ate - de > 2f);

            int pct = Mathf.RoundToInt(Mathf.Clamp01(progresso) * 100f);
            // The "%" string is only rebuilt when the rounded value changes.
            if (pct != _vPctNum || _vPctTxt == null)
            {
                _vPctNum = pct;
                _vPctTxt = pct + "%";
            }
            _vPct.Por(new Rect(barra.xMax + 12f, barraY - 12f, 78f, 38f), _vPctTxt, 24f, Color.white, TextAlignmentOptions.Right, true);
            _vDet.Por(new Rect(x, barraY + 28f, w, 30f), _vDetTxt ?? "", 21f, Ui.CorApagado, TextAlignmentOptions.Left, !string.IsNullOrEmpty(_vDetTxt));

            // The size warning only shows before or during recording, and only for a video meant
            // for the Community.
            bool naoCabe = praComunidade && !GravadorDeVideo.UltimaQualidade.CabeNaComunidade && etapa <= 1;
            string dica = etapa == 2 ? DICA_ENVIO : naoCabe ? DICA_NAO_CABE : DICA_GRAVANDO;
            _vDica.Por(new Rect(x, altura - 120f, w, 70f), dica, 19f, naoCabe ? Ui.CorVermelho : Ui.CorApagado, TextAlignmentOptions.Left, true);
        }
    }
}
