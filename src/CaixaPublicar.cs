using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using TMPro;
using UnityEngine;

namespace PribeTia;

/// <summary>
/// A caixa de PUBLICAR na Comunidade — a que dá NOME ao momento que vai a público, com as opções
/// ESCONDER NOMES DOS OUTROS e ESCONDER CHAT, e avisa como o vídeo do momento vai ser gravado.
///
/// Aberta por <see cref="Abrir"/> de dentro do replay (cartão do SALVAR) ou pela aba SALVOS.
/// <see cref="Fechar"/> fecha a caixa; <see cref="Esquecer"/> a destrói quando a tela é desmontada.
/// A publicação corre fora da thread do jogo, e o resultado sai por <see cref="Tirar"/>.
/// </summary>
public static class CaixaPublicar
{
    public const string TITULO = "PUBLICAR NA COMUNIDADE";
    public const string EXPLICACAO = "Nome que todo mundo vai ver. Cada momento só pode ser publicado uma vez.";

    public const string CAPA_COM_NOMES =
        "A capa deste salvo mostra os nomes. Abra EDITAR → MAIS → CAPA: AUTOMÁTICA, aperte PRONTO e publique de novo.";
    public const string CAPA_COM_NOMES_DENTRO =
        "A capa deste salvo mostra os nomes. Aperte AJUSTAR → MAIS → CAPA: AUTOMÁTICA, depois PRONTO, e publique de novo.";

    /// <summary>
    /// Shared between the game thread and the background publish tasks, so every read and write
    /// locks on the set itself. Ids are compared ordinally.
    /// </summary>
    private static readonly HashSet<string> _publicando = new HashSet<string>(StringComparer.Ordinal);
    private static readonly Queue<Resultado> _prontos = new Queue<Resultado>();

    private static readonly Camada _c = new Camada("publicar", 2400, false) { NascerEmOrdem = true };
    private static readonly List<Rect> _areas = new List<Rect>();

    private static Salvo _s;
    private static bool _dentro;          // aberta dentro do replay
    private static bool _escNomes, _escChat;
    private static string _semNicks;      // o titulo de quando a banda nao tem nicks — nil = nao checado
    private static string _comNicks;      // o titulo como o salvo esta
    private static string _erro;
    private static float _abriuEm;
    private static Action<Salvo, string> _aoComecar;            // se publicou, roda ja com o nome
    private static Task<KeyValuePair<string, string>> _tNomes;  // (comNicks, semNicks) do trecho

    public sealed class Resultado
    {
        public Salvo Salvo;
        public string Titulo;
        public string Id;
        public string Erro;
        public string Ressalva;
        public bool Ok;
        public bool DeDentroDoReplay;
        /// <summary>
        /// This stays -1 unless the upload succeeded and the video request returned a position.
        /// </summary>
        public int Fila = -1;          // posicao na fila da Comunidade (-1 se nao chegou)
    }

    public static bool Aberta { get; private set; }

    /// <summary>O aviso de que a capa do salvo mostra os nomes, com o caminho certo de dentro ou de fora do replay.</summary>
    public static string CapaComNomes(bool dentro) =>
        dentro ? CAPA_COM_NOMES_DENTRO : CAPA_COM_NOMES;

    public static string GrandeDemais(bool dentro) =>
        "A Comunidade aceita até " + Gravacao.Relogio(3600f) +
        " — publique um pedaço dela (" + (dentro ? "AJUSTAR" : "EDITAR") + ").";

    public static bool Publicando(string id)
    {
        // A null id is never reported as publishing.
        lock (_publicando) return id != null && _publicando.Contains(id);
    }

    public static void Abrir(Salvo s, bool dentroDoReplay, string semNicks, Action<Salvo, string> aoComecar)
    {
        if (s == null) return;
        _s = s;
        _dentro = dentroDoReplay;
        _aoComecar = aoComecar;
        _escNomes = false; _escChat = false;
        _erro = null;
        // Reset on every opening, because the same save can be opened again.
        _comNicks = s.Titulo;            // um salvo pode ser aberto de novo: voltar do zero
        _semNicks = semNicks;            // nil = confere no disco
        _abriuEm = Time.unscaledTime;

        Criar();
        _campo.Texto = s.Titulo ?? "";
        Teclado.Foco = null;
        Aberta = true;

        // Any result still pending from an earlier opening is dropped here and never read.
        _tNomes = null;
        // Only when the caller gave no nick-free title and the clip file exists. Otherwise
        // _semNicks stays as given, and a null value means the toggle never changes the text.
        if (semNicks == null && File.Exists(s.ArquivoTrecho))
        {
            // le o trecho do disco fora da thread do jogo
            string arq = s.ArquivoTrecho;
            // The path and title are copied so the task does not read _s, which a reopen replaces.
            string titulo = s.Titulo ?? "";
            _tNomes = Task.Run(() => NomesDoTrecho(arq, titulo));
        }

        Plugin.Registro.LogInfo("[replay] caixa PUBLICAR aberta (" + (dentroDoReplay ? "cartão do SALVAR, dentro do replay" : "aba SALVOS") + "): \"" +
            Textos.Limpo(s.Titulo, 60) + "\" " + Gravacao.Relogio(s.Duracao));
    }

    /// <summary>Os dois titulos que o botao alterna: com os nomes e sem eles.</summary>
    private static KeyValuePair<string, string> NomesDoTrecho(string arquivo, string titulo)
    {
        try
        {
            Gravacao g = Gravacao.CarregarTrecho(File.ReadAllBytes(arquivo), "publicar");
            string com = JanelaAutomatica.NomeDosCortes(g, g.Cortes, true, null, false);
            string sem = JanelaAutomatica.NomeDosCortes(g, g.Cortes, false, null, false);
            // On any read or parse failure the pair is (null, null), which PollNomes ignores,
            // leaving _semNicks null.
            return new KeyValuePair<string, string>(com, SemNicks(titulo, com, sem));
        }
        catch { return new KeyValuePair<string, string>(null, null); }
    }

    /// <summary>
    /// O titulo sem os nomes: a parte do titulo do salvo que tinha os nicks e trocada pela versao sem eles.
    /// </summary>
    public static string SemNicks(string titulo, string comNicks, string semNicks) =>
        TextosDoSalvar.SemNicks(titulo, comNicks, semNicks);

    public static void Fechar(string porque)
    {
        if (!Aberta) return;
        Aberta = false;
        if (_campo != null && ReferenceEquals(Teclado.Foco, _campo)) Teclado.Foco = null;
        Plugin.Registro.LogInfo("[replay] caixa PUBLICAR fechada (" + porque + ")");
    }

    public static string AvisoDoVideo(float duracao, bool dentro)
    {
        // Above 3600.5 s publishing is refused. Between 1800.5 and 3600.5 s, for example 2000 s,
        // it is published without video.
        if (duracao > 3600.5f)
            return GrandeDemais(dentro);
        if (duracao > 1800.5f)
            return "⚠ ESTA PARTIDA ENTRA SEM VÍDEO na Comunidade (tem " + Gravacao.Relogio(duracao) +
                "; o vídeo vai até " + Gravacao.Relogio(1800f) + "). Quem abrir assiste no mapa.";
        return "⚠ O VÍDEO: " + (dentro ? "quando você sair do replay" : "assim que você fechar esta caixa") +
            ", o jogo abre este momento em tela cheia e grava o vídeo sozinho, em tempo real (leva " +
            Gravacao.Relogio(duracao) + ").\n" +
            "Não precisa fazer nada. Se apertar Esc no meio, o vídeo para e você grava de novo pela aba SALVOS (REFAZER VÍDEO).";
    }

    /// <summary>
    /// Allows half a second of slack: 3600.3 s can still be published, 3600.6 s cannot.
    /// AvisoDoVideo uses the same limit.
    /// </summary>
    private static bool PodePublicar => _s != null && _s.Duracao <= 3600.5f;

    // ================================ uso (a thread do jogo) =====================================

    public static void Update()
    {
        if (!Aberta) return;
        PollNomes();
        // Read before _campo.Tratar, so an Esc that only ends typing in the field does not also
        // close the dialog.
        bool digitandoJaNoInicio = Teclado.Digitando;
        _campo.Tratar();
        if (Entrada.Voltar && !digitandoJaNoInicio) { Fechar("Esc"); return; }

        if (!(Entrada.Clique || Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))) return;
        if (_bNomes.Clicou())
        {
            // o campo segue o botao enquanto o jogador nao mexeu no nome
            string atual = _campo.Texto ?? "";
            // This is what the field would show if the player never edited it. While hiding, it
            // falls back to _comNicks when no nick-free title is known.
            string antes = _escNomes ? (_semNicks ?? _comNicks) : _comNicks;
            bool naoMexeu = atual == antes;
            _escNomes = !_escNomes;
            // An edited name is kept. The text only swaps when untouched and a non-empty nick-free
            // title exists.
            if (naoMexeu && !string.IsNullOrEmpty(_semNicks)) _campo.Texto = _escNomes ? _semNicks : _comNicks;
            _erro = null;
            Plugin.Registro.LogInfo("[replay] caixa PUBLICAR: ESCONDER NOMES DOS OUTROS " + (_escNomes ? "SIM" : "NÃO"));
            return;
        }
        if (_bChat.Clicou()) { _escChat = !_escChat; Plugin.Registro.LogInfo("[replay] caixa PUBLICAR: ESCONDER CHAT " + (_escChat ? "SIM" : "NÃO")); return; }
        // CANCELAR and PUBLICAR are ignored for 0.6 s after opening, while the two toggles above
        // already respond. Desenhar draws PUBLICAR disabled for the same span.
        if (Time.unscaledTime - _abriuEm < 0.6f) return;

        if (_bCancelar.Clicou()) { Fechar("CANCELAR"); return; }

        // Enter dentro do campo também publica
        bool enterNoCampo = ReferenceEquals(Teclado.Foco, _campo) && (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter));
        // Over-long saves make both the PUBLICAR click and Enter in the field do nothing here;
        // TentarPublicar would otherwise set the error.
        if (!PodePublicar) return;
        if (_bPublicar.Clicou() || enterNoCampo) TentarPublicar();
    }

    private static void PollNomes()
    {
        Task<KeyValuePair<string, string>> t = _tNomes;
        // Only a finished task is consumed, and only once. A faulted task throws from Result and
        // is swallowed.
        if (t == null || !t.IsCompleted) return;
        _tNomes = null;
        try
        {
            KeyValuePair<string, string> nomes = t.Result;
            if (nomes.Value != null) _semNicks = nomes.Value;
        }
        catch { }
    }

    /// <summary>
    /// Confere o nome, a Comunidade e o salvo; com ESCONDER NOMES ligado, exige que o salvo tenha a capa
    /// sem nomes (<see cref="Comunidade.TemCapaSemNomes"/>). Passando, fecha a caixa e começa a publicar.
    /// </summary>
    private static void TentarPublicar()
    {
        Salvo s = _s;
        if (s == null) return;
        if (!PodePublicar) { _erro = GrandeDemais(_dentro); return; }
        // Trimmed first, so "  ab " counts as 2 letters and is refused.
        string titulo = (_campo.Texto ?? "").Trim();
        if (titulo.Length < 3) { _erro = "O nome precisa de pelo menos 3 letras."; return; }
        if (!Comunidade.Configurada) { _erro = "A Comunidade ainda não está no ar."; return; }
        if (!string.IsNullOrEmpty(s.PublicadoId)) { _erro = "Este momento já está na Comunidade."; return; }
        if (Publicando(s.Id)) { _erro = "Publicando este momento… espere terminar."; return; }

        if (_escNomes)
        {
            string motivo = "não conferido";
            bool temMapa = false;
            // If the check throws, its message becomes the reason and temMapa stays false, so
            // publishing is refused.
            try { temMapa = Comunidade.TemCapaSemNomes(s, out motivo); } catch (Exception e) { motivo = e.Message; }
            if (!temMapa)
            {
                _erro = CapaComNomes(_dentro);
                Plugin.Registro.LogWarning("[replay] publicar recusado na caixa: o salvo " + s.Id + " não tem capa sem nomes (" + motivo + ") e ESCONDER NOMES está SIM");
                return;
            }
        }

        // These are copied into locals before Fechar because the background task must not read
        // statics that a later Abrir resets.
        bool escNomes = _escNomes, escChat = _escChat;
        bool dentro = _dentro;

        // fecha a caixa e começa a publicar em segundo plano
        Fechar("PUBLICAR");
        Publicar(s, titulo, escNomes, escChat, dentro);
        // Runs after the publish has started, so an exception from the callback is only reported
        // and never stops the upload.
        try { _aoComecar?.Invoke(s, titulo); }
        catch (Exception e) { Plugin.Avisar("[replay] caixa PUBLICAR, recado: " + e.Message); }
    }

    private static void Publicar(Salvo s, string titulo, bool escNomes, bool escChat, bool dentro)
    {
        // The id is added before the task starts, so Publicando(s.Id) is true at once and a second
        // TentarPublicar is refused. The finally block removes it on every path, including the
        // early return after a failed login.
        lock (_publicando) _publicando.Add(s.Id);
        Salvos.MarcarEmUso(s.Id, true);
        // Read here on the game thread and passed into the task.
        string token = Plugin.TokenDaConta, nomeConta = Plugin.NomeDaConta;
        Plugin.Registro.LogInfo("[replay] publicando \"" + Textos.Limpo(titulo, 60) + "\" (" + (dentro ? "dentro do replay" : "aba SALVOS") +
            ") · esconder nomes dos outros " + (escNomes ? "SIM" : "NÃO") + " · esconder chat " + (escChat ? "SIM" : "NÃO"));
        Task.Run(async () =>
        {
            Resultado res = new Resultado { Salvo = s, Titulo = titulo, DeDentroDoReplay = dentro };
            try
            {
                if (!Comunidade.Logado)
                {
                    Comunidade.Resposta<bool> en = await Comunidade.Entrar(token, nomeConta);
                    if (!en.Ok) { res.Erro = "não entrei na Comunidade (" + en.Erro + ")"; return; }
                }
                Comunidade.Resposta<string> r = await Comunidade.Publicar(s, titulo, escNomes, escChat);
                try { res.Ressalva = Comunidade.RessalvaCurta(r.Detalhe); } catch { }
                if (r.Detalhe != null) Plugin.Registro.LogInfo("[replay] publicar " + s.Id + ": " + (r.Ok ? "ok" : "recusado") + " · " + r.Detalhe);
                if (r.Ok)
                {
                    res.Ok = true;
                    res.Id = r.Valor;
                    // A failure to store the id does not undo the success; the result still goes
                    // out as Ok with the id.
                    if (!Salvos.MarcarPublicado(s, r.Valor, false))
                        Plugin.Registro.LogWarning("[replay] o momento \"" + Textos.Limpo(titulo, 60) + "\" subiu (" + r.Valor +
                            ") mas o id NÃO ficou no info.json — a aba SALVOS vai oferecer PUBLICAR de novo e o servidor vai recusar com 409");
                    res.Fila = GravadorDeVideo.PedirParaComunidade(r.Valor, titulo, s.Duracao, GravadorDeVideo.ClipeComecaNoComecoDaPartida(s));
                }
                else
                {
                    // A 409 marks the save as published with a placeholder id so SALVOS stops
                    // offering it. res.Ok stays false and the error is still reported.
                    if (r.Status == 409) Salvos.MarcarPublicado(s, "ja-publicado", true);   // já está lá: não oferecer de novo
                    res.Erro = r.Erro;
                }
            }
            catch (Exception e) { res.Erro = e.Message; }
            finally
            {
                lock (_publicando) _publicando.Remove(s.Id);
                Salvos.MarcarEmUso(s.Id, false);
                // Enqueued last, after the id has left _publicando, so by the time Tirar hands
                // this result out, Publicando(s.Id) is already false.
                lock (_prontos) _prontos.Enqueue(res);
            }
        });
    }

    /// <summary>O recado (na thread do jogo) do que aconteceu na caixa de PUBLICAR.</summary>
    public static bool Tirar(out Resultado r)
    {
        lock (_prontos)
        {
            if (_prontos.Count == 0) { r = null; return false; }
            r = _prontos.Dequeue();
            return true;
        }
    }

    // ================================ tela ========================================================

    private static Caixa _veu, _borda, _fundo, _avisoFundo;
    private static Rotulo _titulo, _texto, _aviso, _erroTxt;
    private static CampoTexto _campo;
    private static Botao _bNomes, _bChat, _bCancelar, _bPublicar;
    private static bool _criada;

    private static void Criar()
    {
        // Widgets are built once and reused by every later opening.
        if (_criada) return;
        _criada = true;
        _veu = _c.NovaCaixa(false);
        _borda = _c.NovaCaixa(true);
        _fundo = _c.NovaCaixa(true);
        _avisoFundo = _c.NovaCaixa(true);
        _titulo = _c.NovoRotulo(true);
        _texto = _c.NovoRotulo(false);
        _aviso = _c.NovoRotulo(false);
        _erroTxt = _c.NovoRotulo(false);
        _aviso.Quebrar = true; _erroTxt.Quebrar = true; _texto.Quebrar = true;
        _campo = _c.NovoCampo();
        _campo.Limite = 60;
        _campo.Dica = "Nome do momento";
        _bNomes = _c.NovoBotao(); _bChat = _c.NovoBotao(); _bCancelar = _c.NovoBotao(); _bPublicar = _c.NovoBotao();
        foreach (Botao b in new[] { _bNomes, _bChat, _bCancelar, _bPublicar }) b.Estilo = BotaoEstilo.Secundario;
        _titulo.FonteNativa = true;
    }

    public static bool MouseNaCaixa()
    {
        if (!Aberta) return false;
        Vector2 m = _c.MouseAqui;
        foreach (Rect r in _areas) if (r.Contains(m)) return true;
        return false;
    }

    public static void Desenhar()
    {
        // Rebuilt on every frame it is drawn. MouseNaCaixa reads the areas from the last drawn
        // frame, and because the full-screen veil is one of them, any mouse position counts while
        // the dialog is shown.
        _areas.Clear();
        if (!Aberta || _s == null) { if (_criada) _c.Mostrar(false); return; }
        // O menu do jogo (Esc) não fica sobre outra caixa: ela reaparece ao fechar o menu
        if (Tocador.MenuDoJogoAberto() && Palco.Montado) { _c.Mostrar(false); return; }

        Criar();
        if (!_c.Preparar()) return;
        _c.NascerSePendente();
        _c.Mostrar(true);
        try
        {
            float w = _c.Largura, h = _c.Altura;
            Rect tela = new Rect(0, 0, w, h);
            _veu.Por(tela, new Color(0f, 0f, 0f, 0.6f), true);
            _areas.Add(tela);

            // The width is capped at 820 px and keeps 20 px on each side on narrow screens.
            float largura = Mathf.Min(820f, w - 40f);
            // The panel grows 60 px to fit the error line.
            float altura = 520f + (_erro != null ? 60f : 0f);
            Rect f = new Rect((w - largura) / 2f, (h - altura) / 2f, largura, altura);
            _borda.Por(new Rect(f.x - 2, f.y - 2, f.width + 4, f.height + 4), Nativo.BordaPainel, true);
            _fundo.Por(f, new Color(0.09f, 0.10f, 0.15f, 1f), true);

            float margem = 30f;
            float x = f.x + margem, larg = largura - 60f;
            float y = f.y + 20f;
            _titulo.Por(new Rect(x, y, larg, 48f), "<b>" + TITULO + "</b>", 30f, Color.white, TextAlignmentOptions.Left, true);
            y += 52f;
            _texto.Por(new Rect(x, y, larg, 30f), EXPLICACAO, 20f, Ui.CorTexto, TextAlignmentOptions.Left, true);
            y += 36f;
            _campo.Por(new Rect(x, y, larg, 54f), true, 22f);
            y += 64f;

            // Two buttons with a 12 px gap. For example, width 820 gives larg 760 and metade 374.
            float metade = (larg - 12f) / 2f;
            _bNomes.Por(new Rect(x, y, metade, 50f), "ESCONDER NOMES DOS OUTROS: " + (_escNomes ? "SIM" : "NÃO"), _escNomes, true, 18f);
            _bChat.Por(new Rect(x + metade + 12f, y, metade, 50f), "ESCONDER CHAT: " + (_escChat ? "SIM" : "NÃO"), _escChat, true, 18f);
            y += 62f;

            // aviso do vídeo
            Rect aviso = new Rect(x, y, larg, 150f);
            _avisoFundo.Por(aviso, new Color(0.30f, 0.24f, 0.05f, 0.55f), true);
            _aviso.Por(new Rect(aviso.x + 14f, aviso.y + 10f, aviso.width - 28f, aviso.height - 20f),
                "<color=#ffe08a>" + AvisoDoVideo(_s.Duracao, _dentro) + "</color>", 19f, Color.white, TextAlignmentOptions.TopLeft, true);
            y += 160f;

            if (_erro != null)
                _erroTxt.Por(new Rect(x, y, larg, 56f), "<color=#ff7a7a>" + _erro + "</color>", 18f, Color.white, TextAlignmentOptions.TopLeft, true);
            else _erroTxt.Esconder();

            bool aberturaAntiga = Time.unscaledTime - _abriuEm >= 0.6f;
            _bPublicar.Por(new Rect(f.xMax - 30f - 220f, f.yMax - 76f, 220f, 56f), PodePublicar ? "PUBLICAR" : "<color=#6b7080>PUBLICAR</color>",
                aberturaAntiga && PodePublicar, true, 26f);
            // Placed left of PUBLICAR: 30 px margin + 220 px PUBLICAR + 16 px gap + 190 px for
            // this button.
            _bCancelar.Por(new Rect(f.xMax - 30f - 220f - 16f - 190f, f.yMax - 76f, 190f, 56f), "CANCELAR", false, true, 24f);
        }
        finally { _c.Varrer(); }
    }

    /// <summary>A caixa está aberta e foi aberta de dentro do replay.</summary>
    public static bool AbertaDentroDoReplay => Aberta && _dentro;

    /// <summary>Fecha a caixa, esquece o salvo e destrói a tela (quando o replay desmonta o mundo).</summary>
    public static void Esquecer()
    {
        // Fechar does nothing if the dialog is already closed, but the save is still forgotten and
        // the layer destroyed.
        Fechar("tela desmontada");
        _s = null;
        _c.Destruir();
    }
}
