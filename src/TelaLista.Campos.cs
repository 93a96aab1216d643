/*
 * Holds the shared static state of the list screen: the selected tab, fixed pools of row, tab,
 * comment and option widgets, filter and count caches, per-item text caches, cover caches for
 * community and saved entries, and the colors used to draw them. It also draws the diagnostic
 * panel. DesenharDiagnostico calls MontarLinhasDoDiagnostico to re-wrap the raw text only when the
 * usable width changes by more than one unit. It then rebuilds the visible block of lines only
 * when the first visible line or the number of lines that fit has changed. Esquecer releases the
 * cover textures and then destroys the layer _c.
 */
namespace PribeTia;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using TMPro;
using UnityEngine;

public static partial class TelaLista
{
    /// <summary>
    /// Four tab values; the per-tab widget arrays below each hold four entries, one slot per value.
    /// </summary>
    private enum Aba { Historico, Salvos, Comunidade, AoVivo }
    private static Aba _aba = Aba.Historico;

    private static readonly List<Collider2D> _desligados = new();

    /// <summary>
    /// Esquecer destroys this layer.
    /// </summary>
    private static readonly Camada _c = new("lista", 900, false);
    private static readonly Caixa[] _abaFundo = new Caixa[4];
    private static readonly Caixa[] _abaMarca = new Caixa[4];
    private static readonly Rotulo[] _abaNome = new Rotulo[4];
    private static readonly Rotulo[] _abaConta = new Rotulo[4];
    private static readonly string[] ABAS = { "HISTÓRICO", "SALVOS", "COMUNIDADE" };

    /// <summary>
    /// Each array in this group holds twelve entries, the same size as _lB6 declared further down.
    /// </summary>
    private static readonly Caixa[] _lFundo = new Caixa[12];
    private static readonly Caixa[] _lFaixa = new Caixa[12];
    private static readonly Imagem[] _lCapa = new Imagem[12];
    private static readonly Icone[] _lIcone = new Icone[12];
    private static readonly Rotulo[] _l1 = new Rotulo[12];
    private static readonly Rotulo[] _l2 = new Rotulo[12];
    private static readonly Rotulo[] _lSelo = new Rotulo[12];
    private static readonly Botao[] _lB1 = new Botao[12];
    private static readonly Botao[] _lB2 = new Botao[12];
    private static readonly Botao[] _lB3 = new Botao[12];
    private static readonly Botao[] _lB4 = new Botao[12];
    private static readonly Botao[] _lB5 = new Botao[12];
    private static readonly Caixa[] _lPonto = new Caixa[12];
    private static readonly Caixa[] _lSeloFundo = new Caixa[12];
    private static readonly Rotulo[] _lData = new Rotulo[12];
    private static readonly Rotulo[] _lNumeros = new Rotulo[12];

    private enum Pop { Nada, Papel, Mapa, Roupa }
    /// <summary>
    /// Starts at Nada.
    /// </summary>
    private static Pop _pop = Pop.Nada;
    /// <summary>
    /// Sized by the OPCOES constant, which MontarLinhasDoDiagnostico also uses as the minimum
    /// characters per line.
    /// </summary>
    private static readonly Botao[] _popBotao = new Botao[OPCOES];
    private static readonly List<KeyValuePair<string, string>> _popOpcoes = new();

    private static readonly Catalogo.Filtro _filtro = new();
    private static int _mostrar = 10;
    private static List<ItemReplay> _hist = new();
    private static int _refMapa = int.MinValue;
    private static int _refRoupa = int.MinValue;
    private static int _versaoFiltro = -1;
    private static int _versaoContagem = -1;
    private static Catalogo.Busca _buscaAtual = new("");
    private static readonly Dictionary<string, int> _contaPapel = new();
    private static readonly Dictionary<string, bool> _ladoPapel = new();
    private static readonly Dictionary<int, int> _contaMapa = new();
    /// <summary>
    /// Three counters, one per entry index 0 to 2.
    /// </summary>
    private static readonly int[] _contaRoupa = new int[3];
    private static float _filtroMudouEm = -1f;

    private static string _chipPapel = "FUNÇÃO";
    private static string _chipMapa = "MAPA";
    private static string _chipRoupa = "ROUPA";
    private static string _filtroLogado = "";
    private static string _chipRefPapel = "";
    private static int _chipRefMapa = -1;
    private static readonly Dictionary<int, string> _glifos = new();

    private static readonly Regua _reguaChip = new(17f, true);
    private static readonly Regua _reguaPapel = new(24f, true);
    private static readonly Regua _reguaTitulo = new(22f, true);
    private static readonly Regua _reguaSelo = new(15f, false);
    private static readonly Caixa[] _cantoTela = new Caixa[8];

    /// <summary>
    /// Seven abbreviations in System.DayOfWeek order, where Sunday is 0, so casting a DayOfWeek to
    /// int picks the matching entry.
    /// </summary>
    private static readonly string[] DIAS_DA_SEMANA = { "dom", "seg", "ter", "qua", "qui", "sex", "sáb" };
    private static string _textoAchadas = "";
    private static string _textoLendo = "";
    private static int _lidasDoTexto = -1, _totalDoTexto = -1, _quadroDoHoje = -1;
    private static readonly Dictionary<ItemReplay, string> _textoLinha1 = new();
    private static readonly Dictionary<ItemReplay, string> _textoLinha2 = new();
    private static readonly Dictionary<DateTime, string> _textoData = new();
    private static readonly Dictionary<ItemReplay, KeyValuePair<string, string>> _textoDica = new();
    private static readonly Botao[] _lB6 = new Botao[12];
    private static int _limparDoTexto = -1;
    private static string _textoDisco = "DISCO", _textoDiscoLateral = "";
    private static int _dicaIdx = -1;

    /// <summary>
    /// Matches one angle-bracket tag of up to 64 inner characters with no nested brackets. In
    /// "&lt;b&gt;x&lt;/b&gt;" it matches "&lt;b&gt;" and "&lt;/b&gt;" but not "x". CultureInvariant
    /// keeps matching independent of the current culture.
    /// </summary>
    private static readonly Regex Marca = new("<[^<>]{0,64}>", RegexOptions.CultureInvariant);

    private static readonly System.Collections.Generic.Dictionary<Salvo, KeyValuePair<string, string>>
        _textoSalvo = new(),
        _textoDicaSalvo = new();
    private static readonly Dictionary<ItemComunidade, TextosCom> _textoCom = new();
    private static readonly Dictionary<int, string> _numeros = new();
    private static readonly Dictionary<Comentario, string> _textoComentario = new();
    private static string _textoConectado = "";
    private static int _limpTxtManter = -1;
    private static int _restoDoTexto = -1;
    private static string _textoResto = "";

    /// <summary>
    /// A ConcurrentQueue allows one thread to enqueue while another dequeues, which a plain List
    /// does not allow.
    /// </summary>
    private static readonly ConcurrentQueue<System.Action> _prontos = new();
    private static int _perguntarDesde = int.MaxValue;

    /// <summary>
    /// ORDENS, ORDENS_NOME and ORDENS_CURTOS each hold four entries at matching indexes, one per
    /// button in _ordens. The default _ordem equals ORDENS[0].
    /// </summary>
    private static readonly Botao[] _ordens = new Botao[4];
    private static readonly string[] ORDENS = { "recomendados", "curtidos", "admin", "recentes" };
    private static readonly string[] ORDENS_NOME = { "RECOMENDADOS", "MAIS CURTIDOS", "CURTIDOS POR ADMIN", "RECENTES" };
    private static readonly string[] ORDENS_CURTOS = { "RECOMENDADOS", "CURTIDOS", "DO ADMIN", "RECENTES" };
    private static string _ordem = "recomendados";
    private static readonly List<ItemComunidade> _itensCom = new();
    /// <summary>
    /// Declared volatile, so a write from one thread is not held in a cached copy on reads from
    /// another.
    /// </summary>
    private static volatile string _msgCom = "";
    private static readonly Dictionary<string, Texture2D> _capasCom = new();
    private static readonly Dictionary<string, float> _capaUsada = new();
    private static readonly Dictionary<string, float> _capaDeNovoEm = new();
    private static readonly Dictionary<string, Task<Comunidade.Resposta<byte[]>>> _tCapas = new();
    private static readonly ConcurrentQueue<string> _apagados = new();
    private static readonly Caixa[] _cmFundo = new Caixa[7];
    private static readonly Rotulo[] _cmTxt = new Rotulo[7];
    private static readonly Botao[] _cmApagar = new Botao[7];
    private static readonly Botao[] _cmCurtir = new Botao[7];
    private static readonly Botao[] _cmResponder = new Botao[7];
    /// <summary>
    /// A dedicated object used only as a lock target.
    /// </summary>
    private static readonly object _travaComent = new();
    private static int _detCurtidas = -1, _detComentarios = -1;
    private static string _detTitulo = "", _detAutor = "", _detInfo = "";

    /// <summary>
    /// Two option slots: a name, a value and a button at the same index.
    /// </summary>
    private static readonly string[] _mOpNome = new string[2];
    private static readonly bool[] _mOpValor = new bool[2];
    private static readonly Botao[] _mBOp = new Botao[2];
    private static float _modalDesde = -10f;

    private static List<Salvo> _salvos = new();
    private static readonly System.Collections.Generic.Dictionary<string, Texture2D> _capasSalvos = new();
    private static readonly System.Collections.Generic.Dictionary<string, Task<byte[]>> _tCapasSalvos = new();
    private static readonly List<string> _capasProntas = new();
    /// <summary>
    /// Three sheet entries, each pairing a label with the action at the same index.
    /// </summary>
    private static readonly string[] _folhaNome = new string[3];
    private static readonly System.Action[] _folhaAcao = new System.Action[3];

    private static readonly List<string> _diagLinhas = new();
    /// <summary>
    /// A value of -1 never equals a real first line or count, so the next draw rebuilds the visible
    /// block. MontarLinhasDoDiagnostico resets _diagPrimeira to -1 for this reason.
    /// </summary>
    private static int _diagPrimeira = -1, _diagVis = -1;
    private static string _diagJanela = "";
    /// <summary>
    /// DesenharDiagnostico overwrites this with 20.8 on every draw.
    /// </summary>
    private static float _diagLinhaH = 21f;
    /// <summary>
    /// Starts at -1, so the first draw with any positive width differs by more than 1 and triggers
    /// wrapping.
    /// </summary>
    private static float _diagLargura = -1;
    private static readonly Rolagem _arrastoLista = new(), _arrastoComent = new();
    private static readonly Rolagem _arrastoDiag = new();
    private static float _passoComent = 50f;
    /// <summary>
    /// Initial capacity of 24 buttons.
    /// </summary>
    private static readonly List<Botao> _disputa = new(24);

    /// <summary>
    /// Color32 takes 0–255 byte components and converts implicitly to Color. CorFlutuante below
    /// uses 0–1 floats directly.
    /// </summary>
    private static readonly Color CorMudo = new Color32(143, 160, 189, 255);
    private static readonly Color CorSelo = new Color32(52, 62, 88, 255);
    private static readonly Color CorResposta = new Color32(26, 32, 50, 255);
    private static readonly Color CorMoldura = new Color32(38, 46, 70, 255);
    private static readonly Color CorMolduraHover = new Color32(70, 86, 128, 255);
    private static readonly Color CorAutor = new Color32(196, 210, 236, 255);
    private static readonly Color CorNumeros = new Color32(150, 164, 192, 255);
    private static readonly Color CorCartaoApagado = new Color32(22, 28, 44, 255);
    private static readonly Color CorCartaoApagadoHover = new Color32(32, 40, 62, 255);
    private static readonly Color CorSemTime = new Color32(110, 118, 140, 255);
    private static readonly Color CorFlutuante = new(0.05f, 0.07f, 0.12f, 0.99f);
    private static readonly Color CorRecadoNovo = new Color32(64, 224, 200, 255);
    private static float _recadoDesde = -100f;

    /// <summary>
    /// The counts start at -1, a value no real count takes.
    /// </summary>
    private sealed class TextosCom
    {
        public bool TemData;
        public DateTime Quando;
        public int Curtidas = -1;
        public int Comentarios = -1;
        public string Autor = "";
        public string Onde = "";
        public string Numeros = "";
        public string Titulo = "";
        public string Meta = "";
    }

    /// <summary>
    /// Draws the diagnostic panel over the screen. It hides the four _fB buttons and _mX, lays out
    /// a title, a scrolling text area and two or three buttons along the bottom edge, each alvo
    /// high.
    /// </summary>
    private static void DesenharDiagnostico(Rect tela, float alvo)
    {
        if (_fB != null)
            foreach (var b in _fB.AsSpan(0, 4)) b.Esconder();
        _mX.Esconder();
        // The panel is capped at 1200 wide and centered. For example, on a 1600-wide screen at x 0
        // it spans x 200 to 1400.
        var larg = Mathf.Min(1200f, tela.width);
        _caixaCelular = new Rect(tela.x + (tela.width - larg) / 2f,
            tela.y, larg, tela.height);
        _mCaixa.Por(_caixaCelular, new Color(0.09f, 0.1f, 0.15f, 1f), true);
        _mT.Por(new Rect(_caixaCelular.x + CURTA, _caixaCelular.y + 14, larg - CURTA * 2, 44f),
            "<b>DIAGNÓSTICO</b>", 28f, Color.white, TextAlignmentOptions.Left, true);
        // The text area starts 64 below the top to clear the title. It leaves room at the bottom
        // for the buttons and a CURTA margin, and never gets shorter than 40.
        var area = new Rect(_caixaCelular.x + CURTA, _caixaCelular.y + 64f,
            larg - CURTA * 2, Mathf.Max(40f, _caixaCelular.height - 64f - alvo - CURTA));
        _diagArea = area;
        _diagLinhaH = 20.8f;
        if (Mathf.Abs(area.width - _diagLargura) > 1f) MontarLinhasDoDiagnostico(area.width, 16f);
        // At least one line always fits. An area 416 high holds 416 / 20.8 = 20 lines.
        var cabem = Mathf.Max(1, Mathf.FloorToInt(area.height / _diagLinhaH));
        // The scroll offset is turned into a first line and clamped so the last page stays full.
        // With 100 lines, 20 fitting and a scroll value of 2500, 2500 / 20.8 floors to 120, which
        // clamps to 80.
        var comeco = Mathf.Clamp(Mathf.FloorToInt(_arrastoDiag.Valor / _diagLinhaH), 0, Mathf.Max(0, _diagLinhas.Count - cabem));
        // The string is rebuilt only when the first line or the visible count changed, not on
        // every frame.
        if (comeco != _diagPrimeira || cabem != _diagVis) { _diagPrimeira = comeco; _diagVis = cabem;
        var janela = new System.Text.StringBuilder(2048);
        for (var i = comeco; i < _diagLinhas.Count && i < comeco + cabem; i++)
        {
            if (i > comeco) janela.Append('\n');
            janela.Append(_diagLinhas[i]);
        }
        // The TextMeshPro noparse tag shows the text literally, so angle brackets in it are not
        // read as rich-text tags. Any literal closing noparse inside is altered so it cannot end
        // the block early.
        _diagJanela = "<noparse>" + janela.ToString().Replace("</noparse>", "</ noparse>") + "</noparse>"; }
        _diagTxt.Por(area, _diagJanela, 16f,
            Ui.CorTexto, TextAlignmentOptions.Left, true);
        var n = _diagComReligar ? 3 : 2;
        // Button width is the space left after the gaps, shared among n buttons, with a cap of
        // 260.
        var lb = Mathf.Min(260f, (larg - CURTA * 2 - 16f * (n - 1)) / n);
        // COPIAR sits on the left, RELIGAR TUDO is centered when shown, and FECHAR sits on the
        // right, all on the same row.
        _diagCopiar.Por(new Rect(_caixaCelular.x + CURTA, _caixaCelular.yMax - 14f - alvo, lb, alvo),
            _diagCopiado ? "COPIADO" : "COPIAR", _diagCopiado, true, 22f);
        if (_diagComReligar)
            _diagReligar.Por(new Rect(_caixaCelular.x + (larg - lb) / 2f, _caixaCelular.yMax - 14f - alvo, lb, alvo),
                "RELIGAR TUDO", false, true, 22f);
        else _diagReligar.Esconder();
        _diagFechar.Por(new Rect(_caixaCelular.xMax - CURTA - lb, _caixaCelular.yMax - 14f - alvo, lb, alvo),
            "FECHAR", true, true, 22f);
    }

    /// <summary>
    /// Splits every raw block into display lines of roughly porLinha characters. The estimate
    /// assumes each character is about 0.55 times the font size wide.
    /// </summary>
    private static void MontarLinhasDoDiagnostico(float largura, float px)
    {
        _diagLinhas.Clear();
        _diagLargura = largura;
        _diagPrimeira = -1;
        // Width 1100 at size 16 gives 1100 / 8.8 = 125 characters, unless OPCOES is larger.
        var porLinha = Mathf.Max(OPCOES, Mathf.FloorToInt(largura / (px * 0.55f)));
        // A null raw array counts as empty, and a null block becomes one blank line.
        foreach (var bloco in _diagCru ?? Array.Empty<string>())
        {
            // Removing "\r" lets CRLF text split on "\n" without leaving stray carriage returns.
            foreach (var linha in (bloco ?? "").Replace("\r", "").Split('\n'))
            {
                // Blank lines are kept so paragraph gaps survive wrapping.
                if (linha.Length == 0) { _diagLinhas.Add(""); continue; }
                var pos = 0;
                while (pos < linha.Length)
                {
                    // Continuation lines get a three-space indent, so they take three fewer
                    // characters to stay within porLinha. A 300-character line at 125 becomes
                    // pieces of 125, 122 and 53.
                    var tam = Math.Min(pos == 0 ? porLinha : porLinha - 3, linha.Length - pos);
                    _diagLinhas.Add((pos == 0 ? "" : "   ") + linha.Substring(pos, tam));
                    pos += tam;
                }
            }
        }
    }

    /// <summary>
    /// Frees the cached cover textures before destroying the screen's layer.
    /// </summary>
    public static void Esquecer()
    {
        LiberarCapas();
        _c.Destruir();
    }
}
