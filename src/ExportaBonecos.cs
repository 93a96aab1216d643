/*
 * Takes still photos of every character in an open replay and stores them in a per-user folder,
 * skipping anyone whose outfit and colour already have a photo. The button call plans one job per
 * character, pauses playback and starts a background search for an instant when the targets are
 * clean and out of meetings. The per-frame ticks then jump there, wait for each character to stand
 * still, and render them with a private orthographic camera on a private layer. A whole-outfit
 * shot can be followed by a pet-less body, the pet alone and an on-screen check shot. Encoding and
 * writing run on worker tasks that are harvested on the main thread. After up to three rounds the
 * replay returns to where it was, the JSON index is written and a summary is shown and logged.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using BepInEx.Unity.IL2CPP.Utils.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace PribeTia;

/// <summary>
/// O botão FOTO DOS BONECOS (PRO STUDIO). Fotografa cada personagem do replay — a roupa inteira parada, o boneco
/// sem o pet e o pet sozinho — e guarda o resultado numa pasta do usuário, não na pasta da partida: quem já tem
/// foto com a mesma roupa e cor é pulado.
///
/// Pasta: BelreRen Replay/bonecos/ (bonecos.json, pecas/, conferencia/).
/// </summary>
public static class ExportaBonecos
{
    /// <summary>
    /// Seconds passed to Tocador.AssentarPor after the jump to the chosen instant.
    /// </summary>
    private const float ASSENTAR_JOGO = 2f;
    /// <summary>
    /// Passo does nothing until this many unscaled seconds have passed since the round started, so
    /// the jumped-to scene has time to settle.
    /// </summary>
    private const float ESPERA_ASSENTAR = 0.6f;
    /// <summary>
    /// A character must read as not moving for this long, measured from the first still check,
    /// before Pronto accepts it.
    /// </summary>
    private const float TEMPO_PARADO = 0.35f;
    /// <summary>
    /// Once a round is older than this, Pronto tolerates unloaded cosmetics, a left-facing body or
    /// a distant pet, and marks the photo as relaxed.
    /// </summary>
    private const float PRAZO_PREFERENCIA = 2.5f;
    /// <summary>
    /// When a round reaches this age, every character still waiting is moved to the deferred list,
    /// which ends the round.
    /// </summary>
    private const float PRAZO_RODADA = 15f;
    /// <summary>
    /// Upper bound on search rounds, the first one included, before deferred characters are
    /// reported as having no photo.
    /// </summary>
    private const int RODADAS = 3;
    /// <summary>
    /// Time step in seconds handed to the candidate-time generator and to the chooser.
    /// </summary>
    private const float PASSO_DA_BUSCA = 0.5f;
    /// <summary>
    /// Distance handed to the candidate generator together with the instants already tried.
    /// </summary>
    private const float LONGE_DA_RODADA = 3f;
    /// <summary>
    /// Largest 2D distance, in world units, between the pet and the centre of the body sprite for
    /// the pet to count as near.
    /// </summary>
    private const float PET_PERTO = 1.6f;
    /// <summary>
    /// Renderers whose bounds centre lies farther than this from the anchor point are not
    /// photographed.
    /// </summary>
    private const float RAIO_DO_BONECO = 2.5f;
    /// <summary>
    /// A whole-outfit photo that fails this many times is given up and listed without a photo.
    /// </summary>
    private const int TENTATIVAS = 3;
    /// <summary>
    /// At most this many worker tasks may be in flight before a new photo or sequence step is
    /// started.
    /// </summary>
    private const int FILA_DE_FUNDO = 2;
    private const float RECADO_SEGUNDOS = 8f;
    /// <summary>
    /// Seconds allowed between a whole-outfit photo and the last of its follow-up pieces before the
    /// remaining pieces are dropped.
    /// </summary>
    private const float PRAZO_SEQUENCIA = 6f;

    /// <summary>
    /// Indexed by (int)Etapa, so its order must match the Etapa enum values 0 to 3.
    /// </summary>
    private static readonly string[] NOME_DA_ETAPA = { "inteira", "boneco", "pet", "conferência" };
    /// <summary>
    /// Indexed in the same slot order that PecasDaOrdem fills: hat back, hat front, visor, body.
    /// </summary>
    private static readonly string[] NOMES_DA_ORDEM = { "chapéu-trás", "chapéu-frente", "visor", "corpo" };

    /// <summary>
    /// Recording the session belongs to. ReplayAberto compares the stage and the player against it
    /// to detect that the replay changed or closed.
    /// </summary>
    private static Gravacao _g;
    private static float _inicioRodada;
    private static string _pasta;
    /// <summary>
    /// Parsed bonecos.json. Null means the folder could not be opened or nothing was planned, and
    /// Fechar then writes nothing.
    /// </summary>
    private static FotoDeBoneco.Arquivo _doc;
    /// <summary>
    /// Number of characters planned for a photo. The progress text and button show _tiradas against
    /// it.
    /// </summary>
    private static int _total;
    /// <summary>
    /// Whole-outfit captures taken so far. Colher lowers it when a worker fails, so the counter can
    /// go down as well as up.
    /// </summary>
    private static int _tiradas;
    /// <summary>
    /// Whole-outfit photos whose files were written and registered in the document.
    /// </summary>
    private static int _feitos;
    private static int _falhas;
    private static int _apagados;
    private static int _novos;
    private static int _refeitos;
    private static int _jaTinham;
    /// <summary>
    /// Photo handed to the end-of-frame coroutine, with its stage and the frame it was queued on.
    /// The coroutine or the watchdog clears it.
    /// </summary>
    private static Pendente _daVez;
    private static Etapa _daVezEtapa;
    private static int _daVezQuadro;
    /// <summary>
    /// Character whose follow-up pieces are in progress. While it is set, Passo only advances this
    /// one sequence and starts no other character.
    /// </summary>
    private static Pendente _seq;
    private static int _pets;
    private static int _pecasBoneco;
    private static int _conferencias;
    /// <summary>
    /// True while the WaitForEndOfFrame coroutine is believed to be running, so only one is
    /// started.
    /// </summary>
    private static bool _corrotina;
    /// <summary>
    /// Latched fallback: once end-of-frame capture is found unusable, photos are taken immediately
    /// from the tick and no check shot is possible.
    /// </summary>
    private static bool _semFimDoQuadro;
    private static bool _diagFeito;
    private static string _ordemLogada;
    private static double _quadroMaisCaroMs;
    private static double _fundoMaisCaroMs;
    /// <summary>
    /// Cached by LerCorEGpu: whether the project renders in linear colour space, and the largest
    /// texture side the GPU accepts.
    /// </summary>
    private static bool _linear;
    private static bool _corLida;
    private static bool _texturaAnotada;
    private static int _maxTextura;
    /// <summary>
    /// Playback time and play state at the click, restored by Voltar unless the user moved the
    /// replay.
    /// </summary>
    private static float _voltarT;
    private static bool _voltarTocando;
    /// <summary>
    /// Set when a jump to a chosen instant succeeded, so Voltar knows it must jump back.
    /// </summary>
    private static bool _pulou;
    /// <summary>
    /// Latched once the user plays or scrubs during the session. After that no further jumps or
    /// rounds happen and the replay is left where it is.
    /// </summary>
    private static bool _mexeu;
    /// <summary>
    /// Set when the replay has no per-instant state, which disables the search and further rounds.
    /// </summary>
    private static bool _semBusca;
    private static int _rodada;
    /// <summary>
    /// Background search for the photo instant. TickDoUpdate polls it, and it is null when no
    /// search is running.
    /// </summary>
    private static Task<FotoDeBoneco.Escolha> _busca;
    /// <summary>
    /// True only while this class turned off the selection outline, so DevolverContorno never
    /// re-enables an outline that someone else turned off.
    /// </summary>
    private static bool _contornoDesligado;
    private static int _contornoQuadro;
    /// <summary>
    /// Notice text this class put on screen and the unscaled time at which it expires.
    /// </summary>
    private static string _recado;
    private static float _recadoAte;
    private static string _progressoTexto;
    private static GameObject _goCam;
    private static Camera _cam;
    private static bool _botaoCurto;
    private static string _botaoTexto;

    private static Estado _estado = Estado.Ocioso;
    private static readonly List<Pendente> _pendentes = new List<Pendente>();
    private static readonly List<Pendente> _adiados = new List<Pendente>();
    private static readonly List<Task<Resultado>> _emAndamento = new List<Task<Resultado>>();
    private static readonly List<string> _semFoto = new List<string>();
    private static readonly List<Pendente> _concluidos = new List<Pendente>();
    /// <summary>
    /// Most expensive main-thread cost per stage, in milliseconds, indexed by Etapa.
    /// </summary>
    private static readonly double[] _custoEtapa = new double[4];
    /// <summary>
    /// World positions of the four ordered pieces captured in the late update before an
    /// end-of-frame photo, compared later by DiagnosticoDaOrdem.
    /// </summary>
    private static readonly Vector3[] _zNoLate = new Vector3[4];
    private static readonly bool[] _zNoLateOk = new bool[4];
    private static string _quadroMaisCaroTam = "";
    /// <summary>
    /// Playback time right after the last pause or jump. NaN until the session pauses, which
    /// disables the scrub check.
    /// </summary>
    private static float _tPulo = float.NaN;
    /// <summary>
    /// Instants already chosen in earlier rounds, passed to the search so it looks elsewhere.
    /// </summary>
    private static readonly List<float> _instantesTentados = new List<float>();
    private static string _resumoDosPulos = "";
    /// <summary>
    /// The -1 values force the cached progress and button texts to be built on first use.
    /// </summary>
    private static int _progressoFeitas = -1;
    private static int _progressoTotal = -1;
    private static int _botaoN = -1;
    private static int _botaoTotal = -1;
    /// <summary>
    /// -2 means the free layer has not been looked up yet, and -1 means none was found. The result
    /// is cached for the process.
    /// </summary>
    private static int _camada = -2;

    public static bool Ocupado => _estado != Estado.Ocioso;

    /// <summary>
    /// Builds the label only when the shown count, total or length changes. For example, with 3
    /// photos taken of 7, the short form is "FOTO 3/7". The count is clamped to the total.
    /// </summary>
    public static string TextoDoBotao(bool curto)
    {
        if (_estado == Estado.Ocioso)
            return curto ? "BONECOS" : "FOTO DOS BONECOS (PRO STUDIO)";
        int feitas = Math.Min(_tiradas, _total);
        if (feitas != _botaoN || _total != _botaoTotal || curto != _botaoCurto || _botaoTexto == null)
        {
            _botaoN = feitas;
            _botaoTotal = _total;
            _botaoCurto = curto;
            _botaoTexto = (curto ? "FOTO " : "FOTOS DOS BONECOS ") + feitas.ToString(CultureInfo.InvariantCulture) + "/" + _total.ToString(CultureInfo.InvariantCulture);
        }
        return _botaoTexto;
    }

    /// <summary>
    /// Entry point for the button. It does nothing unless the feature is on, no session is running
    /// and the player is showing the mounted stage's recording.
    /// </summary>
    public static void PedirPeloBotao()
    {
        if (!Recursos.Bonecos)
            return;
        if (_estado != Estado.Ocioso)
            return;
        Gravacao g = Palco.G;
        if (!Palco.Montado || g == null || Tocador.G != g || Tocador.Saindo)
            return;
        // Refuses while video or screen recording is active and shows a notice instead. A failing
        // recorder query counts as not recording.
        bool gravando = false;
        try
        {
            gravando = GravadorDeVideo.Gravando || GravarTela.Ativo;
        }
        catch
        {
        }
        if (gravando)
        {
            Plugin.Registro.LogInfo("[replay] bonecos: botão com o vídeo gravando — recusado");
            Recado(g, "Espere o vídeo terminar pra salvar os bonecos", RECADO_SEGUNDOS);
            return;
        }
        Plugin.Registro.LogInfo("[replay] bonecos: botão SALVAR BONECOS em " + Gravacao.Relogio(Tocador.T) + (Tocador.Tocando ? " (tocando)" : " (pausado)"));
        Comecar(g);
    }

    /// <summary>
    /// Handles the two states that must run from the update loop: applying a finished instant
    /// search and jumping back at the end.
    /// </summary>
    public static void TickDoUpdate()
    {
        if (!Recursos.Bonecos)
            return;
        if (_estado != Estado.Procurando && _estado != Estado.Voltando)
            return;
        if (!ReplayAberto())
        {
            Abortar("o replay fechou");
            return;
        }
        VigiarMexeu();
        bool ocupado = false;
        try
        {
            // While the game menu is open or a meeting is being rebuilt, the session waits without
            // advancing.
            ocupado = Tocador.MenuDoJogoAberto() || ReuniaoNativa.Reconstruindo;
        }
        catch
        {
        }
        if (ocupado)
            return;
        // Jumps back once, then moves to Esperando so that Tick can close the session when workers
        // finish.
        if (_estado == Estado.Voltando)
        {
            Voltar();
            _estado = Estado.Esperando;
            return;
        }
        if (_busca == null || !_busca.IsCompleted)
            return;
        // A faulted search leaves the choice null, and AplicarEscolha then photographs at the
        // current instant.
        FotoDeBoneco.Escolha escolha = null;
        try
        {
            escolha = _busca.Result;
        }
        catch (Exception ex)
        {
            Plugin.Registro.LogWarning("[replay] bonecos: a busca do instante quebrou (" + (ex.InnerException ?? ex).Message + ") — fotografo onde está");
        }
        _busca = null;
        AplicarEscolha(escolha);
    }

    /// <summary>
    /// Main per-frame driver. It expires notices, takes at most one photo step, harvests worker
    /// results, ends the round when nothing is left, and closes the session once the return is
    /// done.
    /// </summary>
    public static void Tick()
    {
        if (!Recursos.Bonecos)
            return;
        if (_recado != null)
            CuidarDoRecado();
        if (_estado == Estado.Ocioso)
            return;
        if (_estado == Estado.Fotografando)
        {
            if (!ReplayAberto())
            {
                Abortar("o replay fechou");
            }
            else
            {
                VigiarMexeu();
                VigiarFimDoQuadro();
                Passo();
            }
        }
        Colher();
        // The round ends only when nothing is waiting, queued for end of frame, mid-sequence or
        // still being written.
        if (_estado == Estado.Fotografando && _pendentes.Count == 0 && _emAndamento.Count == 0 && _daVez == null && _seq == null)
            FimDaRodada();
        if (_estado == Estado.Esperando && _emAndamento.Count == 0 && _daVez == null && _seq == null)
        {
            Fechar();
            return;
        }
        if (_estado != Estado.Ocioso)
            Progresso();
    }

    /// <summary>
    /// True only while the stage is mounted on the session's recording and the player is on it and
    /// not exiting. Any exception counts as closed.
    /// </summary>
    private static bool ReplayAberto()
    {
        try
        {
            return Palco.Montado && Palco.G == _g && Tocador.G == _g && !Tocador.Saindo;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Detects user interaction: playback running, or the time drifting more than 0.05 s from where
    /// the session last left it.
    /// </summary>
    private static void VigiarMexeu()
    {
        if (_mexeu)
            return;
        bool mexeu = false;
        try
        {
            mexeu = Tocador.Tocando || !float.IsNaN(_tPulo) && Math.Abs(Tocador.T - _tPulo) > 0.05f;
        }
        catch
        {
        }
        if (!mexeu)
            return;
        _mexeu = true;
        Plugin.Registro.LogInfo("[replay] bonecos: você mexeu no replay durante as fotos (" + Gravacao.Relogio(Tocador.T) + (Tocador.Tocando ? ", tocando" : "") + ") — paro de pular, fotografo quem estiver limpo aí e não volto");
    }

    /// <summary>
    /// Resets every session counter, opens the folder and the index, and plans each character on
    /// stage. It then pauses playback and starts the first search round.
    /// </summary>
    private static void Comecar(Gravacao g)
    {
        _g = g;
        _pendentes.Clear();
        _adiados.Clear();
        _emAndamento.Clear();
        _semFoto.Clear();
        _instantesTentados.Clear();
        _total = 0;
        _tiradas = 0;
        _feitos = 0;
        _falhas = 0;
        _apagados = 0;
        _novos = 0;
        _refeitos = 0;
        _jaTinham = 0;
        _daVez = null;
        _diagFeito = false;
        _ordemLogada = null;
        _seq = null;
        _concluidos.Clear();
        _pets = 0;
        _pecasBoneco = 0;
        _conferencias = 0;
        for (int i = 0; i < _custoEtapa.Length; i++)
            _custoEtapa[i] = 0d;
        _quadroMaisCaroMs = 0d;
        _fundoMaisCaroMs = 0d;
        _quadroMaisCaroTam = "";
        _rodada = 0;
        _pulou = false;
        _mexeu = false;
        _semBusca = false;
        _tPulo = float.NaN;
        _busca = null;
        _resumoDosPulos = "";
        _progressoFeitas = -1;
        _progressoTotal = -1;
        LerCorEGpu();
        try
        {
            _pasta = Path.Combine(Catalogo.Usuario, "BelreRen Replay", "bonecos");
            // Opening or reading the folder can throw. In that case the session never leaves
            // Ocioso and only a notice is shown.
            Directory.CreateDirectory(_pasta);
            _doc = FotoDeBoneco.Ler(Path.Combine(_pasta, "bonecos.json"), out string aviso);
            if (aviso != null)
                Plugin.Registro.LogWarning("[replay] bonecos: " + aviso);
        }
        catch (Exception ex)
        {
            Plugin.Registro.LogWarning("[replay] bonecos: não abri a pasta (" + ex.Message + ") — sem fotos");
            Recado(g, "Não consegui abrir a pasta dos bonecos (" + ex.Message + ")", RECADO_SEGUNDOS);
            _doc = null;
            return;
        }
        string pasta = _pasta;
        var pulados = new List<string>();
        // Existence check used by planning. A path that cannot be checked is reported as existing.
        Func<string, bool> existe = arq =>
        {
            try
            {
                return File.Exists(Path.Combine(pasta, arq));
            }
            catch
            {
                return true;
            }
        };
        // File names already claimed in this session, compared case-insensitively, so planning and
        // AntigoDoPlano can see what other characters took.
        var arquivos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var nomes = new HashSet<string>(StringComparer.Ordinal);
        foreach (Palco.Ator ator in Palco.Lista)
        {
            if (ator == null || ator.P == null || ator.Pc == null)
                continue;
            Pessoa pessoa = ator.P;
            string nome = string.IsNullOrWhiteSpace(pessoa.Nome) ? "" : pessoa.Nome.Trim();
            // Characters without a name are skipped. A repeated name keeps only the first actor,
            // because nomes rejects the duplicate.
            if (nome.Length == 0 || !nomes.Add(nome))
                continue;
            // Older recordings that stored no cosmetics at all cannot be photographed faithfully,
            // so those characters are listed without a photo.
            bool semRoupa = string.IsNullOrEmpty(pessoa.Chapeu + pessoa.Pele + pessoa.Visor + pessoa.Pet);
            if (g.Legado && semRoupa)
            {
                _semFoto.Add(nome + " (partida antiga, sem a roupa gravada)");
                continue;
            }
            // A negative colour becomes 0, and each empty cosmetic id becomes the game's empty id,
            // so the hash and the planning always see concrete values.
            var pendente = new Pendente
            {
                Ator = ator,
                Nome = nome,
                Cor = pessoa.Cor >= 0 ? pessoa.Cor : 0,
                Chapeu = Vazio(pessoa.Chapeu, CosmeticsLayer.EMPTY_HAT_ID),
                Pele = Vazio(pessoa.Pele, CosmeticsLayer.EMPTY_SKIN_ID),
                Visor = Vazio(pessoa.Visor, CosmeticsLayer.EMPTY_VISOR_ID),
                Pet = Vazio(pessoa.Pet, CosmeticsLayer.EMPTY_PET_ID),
                Placa = pessoa.Placa ?? ""
            };
            pendente.Hash = FotoDeBoneco.HashDaRoupa(pendente.Cor, pendente.Chapeu, pendente.Pele, pendente.Visor, pendente.Pet);
            try
            {
                pendente.CorNome = Anonimato.NomeDaCor(pendente.Cor) ?? "";
            }
            catch
            {
                pendente.CorNome = "";
            }
            // Planning decides whether to skip, create or redo a photo. Skipped characters only
            // count as already having one.
            FotoDeBoneco.Plano plano = FotoDeBoneco.Planejar(nome, pendente.Cor, pendente.CorNome, pendente.Chapeu, pendente.Pele, pendente.Visor, pendente.Pet, _doc, arquivos, existe);
            if (plano.Acao == FotoDeBoneco.Acao.Pular)
            {
                _jaTinham++;
                pulados.Add(nome);
            }
            else
            {
                pendente.Plano = plano;
                pendente.Arquivo = plano.Arquivo;
                arquivos.Add(pendente.Arquivo);
                _pendentes.Add(pendente);
                Plugin.Registro.LogInfo("[replay] bonecos: " + nome + " → " + plano.Arquivo + " (" + plano.Porque + ")");
            }
        }
        // The previous file name is resolved only after every character is planned, because it
        // needs the complete set of claimed names.
        foreach (Pendente pendente in _pendentes)
            pendente.Antigo = FotoDeBoneco.AntigoDoPlano(pendente.Nome, pendente.Plano, _doc, arquivos);
        if (pulados.Count > 0)
            Plugin.Registro.LogInfo("[replay] bonecos: " + pulados.Count + " já tinham foto desta versão com a mesma roupa e cor (pulados): " + string.Join(", ", pulados));
        _total = _pendentes.Count;
        // Nothing to photograph: the user gets either the end summary (everyone skipped or
        // unrecordable) or a short notice, and the state stays Ocioso.
        if (_total == 0)
        {
            string texto = FotoDeBoneco.TextoDoFim(0, 0, _jaTinham, _pasta, _semFoto);
            if (_jaTinham > 0)
                Plugin.Registro.LogInfo("[replay] bonecos (botão): " + texto);
            else
                Plugin.Registro.LogWarning("[replay] bonecos: ninguém pra fotografar neste replay" + (_semFoto.Count > 0 ? ": " + string.Join(", ", _semFoto) : ""));
            Recado(g, _jaTinham > 0 || _semFoto.Count > 0 ? texto : "Nenhum boneco pra fotografar", RECADO_SEGUNDOS);
            _doc = null;
            return;
        }
        // Saves the return point before pausing. _tPulo is taken after the pause, so VigiarMexeu
        // measures drift from the paused time.
        _voltarT = Tocador.T;
        _voltarTocando = Tocador.Tocando;
        if (Tocador.Tocando)
        {
            Tocador.Tocando = false;
            Tocador.AplicarTempo();
        }
        _tPulo = Tocador.T;
        _estado = Estado.Procurando;
        Progresso();
        NovaRodada();
    }

    private static string Vazio(string id, string padrao)
    {
        return string.IsNullOrEmpty(id) ? padrao : id;
    }

    /// <summary>
    /// Reads colour space and maximum texture size once per process. A failed or zero size falls
    /// back to 8192.
    /// </summary>
    private static void LerCorEGpu()
    {
        if (_corLida)
            return;
        _corLida = true;
        try
        {
            _linear = QualitySettings.activeColorSpace == ColorSpace.Linear;
        }
        catch
        {
            _linear = false;
        }
        try
        {
            _maxTextura = SystemInfo.maxTextureSize;
        }
        catch
        {
            _maxTextura = 0;
        }
        if (_maxTextura <= 0)
            _maxTextura = 8192;
        Plugin.Registro.LogInfo("[replay] bonecos: espaço de cor " + (_linear ? "Linear" : "Gamma") + " · textura máx. " + _maxTextura + " · corpo 720 px com supersampling 2×");
    }

    /// <summary>
    /// Starts a search round. Without per-instant state, or after the user moved the replay, it
    /// photographs at the current time instead.
    /// </summary>
    private static void NovaRodada()
    {
        _rodada++;
        Instantes inst = null;
        try
        {
            inst = Tocador.InstantesDaPartida;
        }
        catch
        {
        }
        if (inst == null || _mexeu)
        {
            if (inst == null && !_semBusca)
            {
                _semBusca = true;
                Plugin.Registro.LogWarning("[replay] bonecos: sem o estado por instante (Instantes) — fotografo no instante de agora, sem pular");
            }
            ComecarFotos();
            return;
        }
        // Cuts, bounds, tried instants and actor ids are copied into locals so the worker thread
        // never reads the live lists.
        Gravacao g = _g;
        var cortes = new List<float[]>();
        foreach (float[] corte in g.Cortes)
        {
            if (corte != null && corte.Length >= 2)
                cortes.Add(new[] { corte[0], corte[1] });
        }
        float ini = g.T.Length != 0 ? g.T[0] : 0f;
        float fim = g.Duracao;
        var evitar = new List<float>(_instantesTentados);
        int[] ids = new int[_pendentes.Count];
        for (int i = 0; i < ids.Length; i++)
            ids[i] = _pendentes[i].Ator.Id;
        _busca = Task.Run(() =>
        {
            Stopwatch relogio = Stopwatch.StartNew();
            var tempos = FotoDeBoneco.TemposCandidatos(cortes, ini, fim, PASSO_DA_BUSCA, evitar, LONGE_DA_RODADA, out int olhados);
            // The worker scores candidate times by asking the per-instant state, through
            // inst.EstadoEm, which targets have a reason not to be photographed.
            FotoDeBoneco.Escolha escolha = FotoDeBoneco.Escolher(tempos, olhados, PASSO_DA_BUSCA, ids, t => FotoDeBoneco.MotivosNoInstante(inst.EstadoEm(t), ids));
            escolha.Ms = relogio.Elapsed.TotalMilliseconds;
            return escolha;
        });
        _estado = Estado.Procurando;
    }

    /// <summary>
    /// Applies the chosen instant. Targets with a reason at that time are removed, and the others
    /// are photographed after jumping there.
    /// </summary>
    private static void AplicarEscolha(FotoDeBoneco.Escolha e)
    {
        // With no choice, no clean index, or a user move, photos are taken where the replay
        // currently is.
        if (e == null || e.Indice < 0 || _mexeu)
        {
            if (e != null && e.Indice < 0)
                Plugin.Registro.LogWarning("[replay] bonecos: nenhum instante fora de reunião na gravação (" + e.Olhados + " olhados) — fotografo onde está");
            ComecarFotos();
            return;
        }
        // Walks backwards so RemoveAt does not skip entries. Targets never clean anywhere are
        // given up, and the rest are deferred with the reason and time.
        for (int i = _pendentes.Count - 1; i >= 0; i--)
        {
            Pendente pendente = _pendentes[i];
            int id = pendente.Ator.Id;
            if (e.Motivo.TryGetValue(id, out string motivo))
            {
                _pendentes.RemoveAt(i);
                if (e.NuncaLimpos.Contains(id))
                {
                    _semFoto.Add(pendente.Nome + " (" + motivo + " o replay inteiro)");
                }
                else
                {
                    pendente.Motivo = motivo + " em " + Gravacao.Relogio(e.T);
                    _adiados.Add(pendente);
                }
            }
        }
        _instantesTentados.Add(e.T);
        string resumo = "rodada " + _rodada + ": " + Gravacao.Relogio(e.T) + " (" + e.Limpos + "/" + e.Alvos + " limpos" + (e.Estavel ? ", estável" : "") + (e.DentroDosCortes ? "" : ", fora dos cortes") + ", " + e.Olhados + " instantes em " + e.Ms.ToString("0", CultureInfo.InvariantCulture) + " ms)";
        _resumoDosPulos = _resumoDosPulos + (_resumoDosPulos.Length > 0 ? " · " : "") + resumo;
        Plugin.Registro.LogInfo("[replay] bonecos: " + resumo + (e.NuncaLimpos.Count > 0 ? " · " + e.NuncaLimpos.Count + " nunca limpo(s) no replay" : ""));
        // If every target was deferred, the round ends at once, and FimDaRodada may start another
        // search.
        if (_pendentes.Count == 0)
        {
            FimDaRodada();
            return;
        }
        try
        {
            Tocador.Pular(e.T);
            Tocador.Tocando = false;
            Tocador.AssentarPor(ASSENTAR_JOGO);
            _pulou = true;
        }
        catch (Exception ex)
        {
            Plugin.Registro.LogWarning("[replay] bonecos: o pulo pra " + Gravacao.Relogio(e.T) + " quebrou (" + ex.Message + ") — fotografo onde está");
        }
        // Records the post-jump time so that the jump itself is not read as the user moving the
        // replay.
        _tPulo = Tocador.T;
        ComecarFotos();
    }

    /// <summary>
    /// Restarts stillness timing for everyone and begins the photo phase. Passo waits
    /// ESPERA_ASSENTAR seconds from this moment.
    /// </summary>
    private static void ComecarFotos()
    {
        _inicioRodada = Time.unscaledTime;
        foreach (Pendente pendente in _pendentes)
        {
            pendente.ParadoDesde = -1f;
            pendente.Motivo = "ainda não olhei";
        }
        _estado = Estado.Fotografando;
    }

    /// <summary>
    /// Deferred characters go back into the queue for another round while rounds remain (3 in
    /// total), the user has not moved, the search is available and the replay is open. Otherwise
    /// they are reported without a photo and the return jump is queued.
    /// </summary>
    private static void FimDaRodada()
    {
        if (_adiados.Count > 0 && _rodada < RODADAS && !_mexeu && !_semBusca && ReplayAberto())
        {
            _pendentes.AddRange(_adiados);
            _adiados.Clear();
            NovaRodada();
            return;
        }
        foreach (Pendente pendente in _adiados)
            _semFoto.Add(pendente.Nome + " (" + pendente.Motivo + ")");
        _adiados.Clear();
        DevolverContorno();
        _estado = Estado.Voltando;
    }

    /// <summary>
    /// Jumps back only if a jump was made, and resumes playing only if it was playing and is more
    /// than 0.05 s from the end.
    /// </summary>
    private static void Voltar()
    {
        if (!ReplayAberto())
            return;
        if (_mexeu)
        {
            Plugin.Registro.LogInfo("[replay] bonecos: não voltei pra " + Gravacao.Relogio(_voltarT) + " (você mexeu no replay durante as fotos)");
            return;
        }
        try
        {
            if (_pulou)
                Tocador.Pular(_voltarT);
            Tocador.Tocando = _voltarTocando && Tocador.T < Tocador.Fim - 0.05f;
            Tocador.AplicarTempo();
            if (_pulou)
                Plugin.Registro.LogInfo("[replay] bonecos: de volta em " + Gravacao.Relogio(_voltarT) + (Tocador.Tocando ? " (tocando)" : " (pausado)"));
        }
        catch (Exception ex)
        {
            Plugin.Registro.LogWarning("[replay] bonecos: a volta pra " + Gravacao.Relogio(_voltarT) + " quebrou (" + ex.Message + ")");
        }
    }

    /// <summary>
    /// Stops the session at once. Every waiting, deferred or queued whole photo is listed without a
    /// photo, and unfinished sequence pieces are recorded as missing.
    /// </summary>
    private static void Abortar(string motivo)
    {
        foreach (Pendente pendente in _pendentes)
            _semFoto.Add(pendente.Nome + " (" + motivo + ")");
        foreach (Pendente pendente in _adiados)
            _semFoto.Add(pendente.Nome + " (" + motivo + ")");
        // A queued follow-up piece is already covered by the sequence's missing list, so only a
        // queued whole photo is listed by name here.
        if (_daVez != null && _daVezEtapa == Etapa.Inteiro)
            _semFoto.Add(_daVez.Nome + " (" + motivo + ")");
        _daVez = null;
        if (_seq != null)
        {
            for (int i = _seq.Proxima; _seq.Etapas != null && i < _seq.Etapas.Count; i++)
                _seq.Faltou.Add(NOME_DA_ETAPA[(int)_seq.Etapas[i]] + ": " + motivo);
            // A whole photo whose worker failed mid-sequence still counts as a failure here,
            // because FimDaSequencia will not run for it.
            if (_seq.FalhaDoFundo != null)
            {
                _falhas++;
                _semFoto.Add(_seq.Nome + " (" + _seq.FalhaDoFundo + ")");
            }
            _seq = null;
        }
        _pendentes.Clear();
        _adiados.Clear();
        _busca = null;
        DevolverContorno();
        _estado = Estado.Esperando;
    }

    /// <summary>
    /// Starts at most one photo step per tick, and nothing while a photo is queued for end of frame
    /// or recording is active.
    /// </summary>
    private static void Passo()
    {
        if (_daVez != null)
            return;
        float agora = Time.unscaledTime;
        float decorrido = agora - _inicioRodada;
        if (decorrido < ESPERA_ASSENTAR)
            return;
        bool ocupado = false;
        try
        {
            ocupado = GravadorDeVideo.Gravando || GravarTela.Ativo || Tocador.Saindo;
        }
        catch
        {
        }
        if (ocupado)
            return;
        if (_seq != null)
        {
            PassoDaSequencia(agora);
            return;
        }
        // Past the round deadline, everyone left is deferred. Tick then sees an empty queue and
        // ends the round.
        if (decorrido > PRAZO_RODADA)
        {
            foreach (Pendente pendente in _pendentes)
                _adiados.Add(pendente);
            _pendentes.Clear();
            return;
        }
        bool relaxar = decorrido > PRAZO_PREFERENCIA;
        Pendente escolhido = null;
        bool relaxado = false;
        // The loop keeps going after a pick so that every candidate's reason and stillness timer
        // are refreshed, and it keeps the first ready one.
        for (int i = 0; i < _pendentes.Count; i++)
        {
            Pendente candidato = _pendentes[i];
            if (Pronto(candidato, agora, relaxar, out bool r) && escolhido == null)
            {
                escolhido = candidato;
                relaxado = r;
            }
        }
        if (escolhido == null)
            return;
        // Readiness is checked before the worker limit so stillness keeps counting while the photo
        // waits for a free slot.
        if (_emAndamento.Count >= FILA_DE_FUNDO)
            return;
        bool selecionado = false;
        try
        {
            selecionado = Olhos.Selecionado == escolhido.Ator.Id;
        }
        catch
        {
        }
        // For the selected character, the outline is turned off first and the photo waits until a
        // later frame, so the outline is not in the render.
        if (selecionado)
        {
            if (!Olhos.SemContorno)
            {
                Olhos.SemContorno = true;
                _contornoDesligado = true;
                _contornoQuadro = Time.frameCount;
                escolhido.Motivo = "tirando o contorno da seleção";
                return;
            }
            if (_contornoDesligado && Time.frameCount <= _contornoQuadro)
                return;
        }
        // The character leaves the queue. Failures put it back through Adiar or Falhou.
        _pendentes.Remove(escolhido);
        escolhido.NovaSequencia();
        escolhido.Selecionado = selecionado;
        escolhido.Relaxado = relaxado;
        Agendar(escolhido, Etapa.Inteiro);
    }

    /// <summary>
    /// Prefers end-of-frame capture and queues the photo for the coroutine, snapshotting piece
    /// positions for the whole stage. Without the coroutine it photographs immediately.
    /// </summary>
    private static void Agendar(Pendente p, Etapa etapa)
    {
        if (!_semFimDoQuadro && GarantirFimDoQuadro())
        {
            if (etapa == Etapa.Inteiro)
                AnotarZ(p, _zNoLate, _zNoLateOk);
            _daVez = p;
            _daVezEtapa = etapa;
            _daVezQuadro = Time.frameCount;
            return;
        }
        Executar(p, etapa, false);
    }

    /// <summary>
    /// Runs one stage. A successful whole photo opens the follow-up sequence, and every other stage
    /// always advances the sequence even when it fails.
    /// </summary>
    private static void Executar(Pendente p, Etapa etapa, bool noFimDoQuadro)
    {
        if (etapa == Etapa.Inteiro)
        {
            if (TirarFoto(p, Etapa.Inteiro, noFimDoQuadro))
            {
                _seq = p;
                p.SequenciaDesde = Time.unscaledTime;
                // A whole photo with no follow-up pieces finishes its sequence immediately.
                if (p.Etapas == null || p.Etapas.Count == 0)
                    FimDaSequencia(p);
            }
            else if (p.Selecionado)
            {
                DevolverContorno();
            }
            return;
        }
        try
        {
            if (etapa == Etapa.Conferencia)
                Conferir(p, noFimDoQuadro);
            else
                TirarFoto(p, etapa, noFimDoQuadro);
        }
        catch (Exception ex)
        {
            Peca(p, etapa, ex.Message);
        }
        p.Proxima++;
        if (p.Etapas == null || p.Proxima >= p.Etapas.Count)
            FimDaSequencia(p);
    }

    /// <summary>
    /// Advances the follow-up pieces one per tick. The character must be ready again with relaxed
    /// rules, because it may have moved since the whole photo.
    /// </summary>
    private static void PassoDaSequencia(float agora)
    {
        Pendente p = _seq;
        if (p.Etapas == null || p.Proxima >= p.Etapas.Count)
        {
            FimDaSequencia(p);
            return;
        }
        // Six seconds after the whole photo, the remaining pieces are recorded as missing with the
        // last readiness reason.
        if (agora - p.SequenciaDesde > PRAZO_SEQUENCIA)
        {
            string porque = "o boneco não ficou limpo e parado (" + p.Motivo + ")";
            for (int i = p.Proxima; i < p.Etapas.Count; i++)
                Peca(p, p.Etapas[i], porque);
            p.Proxima = p.Etapas.Count;
            FimDaSequencia(p);
            return;
        }
        if (_emAndamento.Count >= FILA_DE_FUNDO)
            return;
        if (!Pronto(p, agora, true, out _))
            return;
        Agendar(p, p.Etapas[p.Proxima]);
    }

    /// <summary>
    /// Closes the sequence and restores the outline. A worker failure of the whole photo that
    /// waited for the sequence is applied only now, and may requeue the character.
    /// </summary>
    private static void FimDaSequencia(Pendente p)
    {
        if (_seq == p)
            _seq = null;
        if (p.Selecionado)
            DevolverContorno();
        if (p.FalhaDoFundo != null)
        {
            string porque = p.FalhaDoFundo;
            p.FalhaDoFundo = null;
            Falhou(p, porque);
        }
    }

    private static void Peca(Pendente p, Etapa etapa, string porque)
    {
        string texto = NOME_DA_ETAPA[(int)etapa] + ": " + porque;
        p.Faltou.Add(texto);
        Plugin.Registro.LogWarning("[replay] bonecos: " + p.Nome + " sem a peça " + texto);
    }

    /// <summary>
    /// Failures of follow-up stages only record a missing piece. A whole photo is either deferred
    /// without using an attempt or counted as a failed attempt.
    /// </summary>
    private static void FalhaDaFoto(Pendente p, Etapa etapa, string porque, bool adiar)
    {
        if (etapa != Etapa.Inteiro)
        {
            Peca(p, etapa, porque);
            return;
        }
        if (adiar)
        {
            Adiar(p, porque);
            return;
        }
        Falhou(p, porque);
    }

    /// <summary>
    /// Starts the end-of-frame coroutine on the mod's behaviour once. On any problem it switches
    /// permanently to immediate capture.
    /// </summary>
    private static bool GarantirFimDoQuadro()
    {
        if (_corrotina)
            return true;
        try
        {
            if (Plugin.Pulso == null)
            {
                SemFimDoQuadro("o Pulso do mod não existe");
                return false;
            }
            _corrotina = true;
            Plugin.Pulso.StartCoroutine(FimDoQuadro().WrapToIl2Cpp());
            return true;
        }
        catch (Exception ex)
        {
            _corrotina = false;
            SemFimDoQuadro("não liguei a corrotina (" + ex.Message + ")");
            return false;
        }
    }

    private static void SemFimDoQuadro(string porque)
    {
        if (_semFimDoQuadro)
            return;
        _semFimDoQuadro = true;
        Plugin.Registro.LogWarning("[replay] bonecos: sem o fim do quadro — " + porque + "; fotografo no LateUpdate (como a v3)");
    }

    /// <summary>
    /// Each frame, after rendering, takes the queued photo if there is one. It stops once the
    /// session is idle and nothing is queued.
    /// </summary>
    private static System.Collections.IEnumerator FimDoQuadro()
    {
        var espera = new WaitForEndOfFrame();
        do
        {
            yield return espera;
            if (_daVez != null)
                FotografarNoFim();
        }
        while (_estado != Estado.Ocioso || _daVez != null);
        _corrotina = false;
    }

    /// <summary>
    /// Clears the queue slot before working so an exception cannot leave it set. It re-checks the
    /// replay, because the scene may have changed since the photo was queued.
    /// </summary>
    private static void FotografarNoFim()
    {
        Pendente p = _daVez;
        Etapa etapa = _daVezEtapa;
        _daVez = null;
        try
        {
            bool ocupado = false;
            try
            {
                ocupado = GravadorDeVideo.Gravando || GravarTela.Ativo || Tocador.Saindo;
            }
            catch
            {
            }
            if (_estado != Estado.Fotografando || !ReplayAberto() || ocupado)
            {
                // A whole photo is deferred without using an attempt, while a follow-up piece is
                // recorded as missing and the sequence moves on.
                if (etapa == Etapa.Inteiro)
                {
                    Adiar(p, "o replay mudou antes da foto");
                    if (p.Selecionado)
                        DevolverContorno();
                }
                else
                {
                    Peca(p, etapa, "o replay mudou antes da foto");
                    p.Proxima++;
                    if (p.Proxima >= p.Etapas.Count)
                        FimDaSequencia(p);
                }
                return;
            }
            Executar(p, etapa, true);
        }
        catch (Exception ex)
        {
            if (etapa == Etapa.Inteiro)
            {
                Falhou(p, "foto (fim do quadro): " + ex.Message);
                if (p.Selecionado)
                    DevolverContorno();
            }
            else
            {
                Peca(p, etapa, ex.Message);
                p.Proxima++;
                if (p.Etapas == null || p.Proxima >= p.Etapas.Count)
                    FimDaSequencia(p);
            }
        }
    }

    /// <summary>
    /// Watchdog: a photo queued more than 3 frames ago means the coroutine is not running, so the
    /// class switches to immediate capture and takes it now.
    /// </summary>
    private static void VigiarFimDoQuadro()
    {
        if (_daVez == null || Time.frameCount - _daVezQuadro <= 3)
            return;
        Pendente p = _daVez;
        Etapa etapa = _daVezEtapa;
        _daVez = null;
        _corrotina = false;
        SemFimDoQuadro("a corrotina não rodou em 3 quadros");
        Executar(p, etapa, false);
    }

    /// <summary>
    /// Stores the world positions of hat back, hat front, visor and body. Each slot is flagged only
    /// if its read succeeded.
    /// </summary>
    private static void AnotarZ(Pendente p, Vector3[] z, bool[] ok)
    {
        for (int i = 0; i < 4; i++)
            ok[i] = false;
        try
        {
            SpriteRenderer[] pecas = PecasDaOrdem(p.Ator.Pc.cosmetics);
            for (int i = 0; i < 4; i++)
            {
                try
                {
                    if (pecas[i] != null)
                    {
                        z[i] = pecas[i].transform.position;
                        ok[i] = true;
                    }
                }
                catch
                {
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Returns the four pieces in the fixed slot order. Any piece that cannot be read stays null.
    /// </summary>
    private static SpriteRenderer[] PecasDaOrdem(CosmeticsLayer cos)
    {
        var pecas = new SpriteRenderer[4];
        if (cos == null)
            return pecas;
        try
        {
            if (cos.hat != null)
            {
                pecas[0] = cos.hat.BackLayer;
                pecas[1] = cos.hat.FrontLayer;
            }
        }
        catch
        {
        }
        try
        {
            if (cos.visor != null)
                pecas[2] = cos.visor.Image;
        }
        catch
        {
        }
        pecas[3] = CorpoDe(cos);
        return pecas;
    }

    /// <summary>
    /// Turns the outline back on only if this class turned it off and no capture, screen recording,
    /// cover edit or preview is active. If that check fails, the outline stays off.
    /// </summary>
    private static void DevolverContorno()
    {
        if (!_contornoDesligado)
            return;
        _contornoDesligado = false;
        bool outroPediu;
        try
        {
            outroPediu = TelaReplay.CapturaLimpa || GravarTela.Ativo || Salvar.EditandoCapa || Salvar.PreviaAtiva;
        }
        catch
        {
            outroPediu = true;
        }
        if (!outroPediu && Olhos.SemContorno)
            Olhos.SemContorno = false;
    }

    /// <summary>
    /// Decides whether a character can be photographed now. Hard conditions always refuse. Loading,
    /// facing left and a distant pet refuse only when not relaxed, and otherwise set the relaxed
    /// flag. Each refusal stores its reason in Motivo.
    /// </summary>
    private static bool Pronto(Pendente p, float agora, bool relaxar, out bool relaxado)
    {
        relaxado = false;
        Palco.Ator ator = p.Ator;
        PlayerControl pc = ator.Pc;
        try
        {
            if (pc == null)
                return Nao(p, "o boneco sumiu");
            if (!ator.Presente)
                return Nao(p, "fora da partida");
            if (ator.Morto || ator.Fantasma)
                return Nao(p, "morto");
            if (ator.NoDuto || pc.inVent)
                return Nao(p, "no duto");
            if (ator.Invisivel)
                return Nao(p, "invisível");
            if (ator.Transformado >= 0 || pc.shapeshifting)
                return Nao(p, "transformado");
            if (!pc.Visible)
                return Nao(p, "escondido");
            if (!pc.moveable)
                return Nao(p, "numa animação");
            if (HudPessoa.AlvoDaFaca == ator.Id)
                return Nao(p, "alvo da faca (contorno vermelho)");
            CosmeticsLayer cos = pc.cosmetics;
            if (cos == null)
                return Nao(p, "sem roupa no corpo");
            bool andando = false;
            PlayerPhysics fisica = pc.MyPhysics;
            if (fisica != null)
            {
                // A squared speed above 0.0004 (0.02 units per second) or any run, vent, climb,
                // ladder or spawn animation counts as walking and restarts the stillness timer.
                if (fisica.body != null && fisica.body.velocity.sqrMagnitude > 0.0004f)
                    andando = true;
                PlayerAnimations anim = fisica.Animations;
                if (!andando && anim != null)
                    andando = anim.IsPlayingRunAnimation() || anim.IsPlayingEnterVentAnimation() || anim.IsPlayingClimbAnimation() || anim.IsPlayingAnyLadderAnimation() || anim.IsPlayingSpawnAnimation();
            }
            if (andando)
            {
                p.ParadoDesde = -1f;
                return Nao(p, "andando");
            }
            // The first still reading starts the timer. For example, first still at 10.00 s means
            // the character is ready from 10.35 s.
            if (p.ParadoDesde < 0f)
                p.ParadoDesde = agora;
            if (agora - p.ParadoDesde < TEMPO_PARADO)
                return Nao(p, "parando");
            string falta = FaltaCarregar(p, cos);
            if (falta != null)
            {
                if (!relaxar)
                    return Nao(p, "carregando " + falta);
                relaxado = true;
            }
            if (cos.FlipX)
            {
                if (!relaxar)
                    return Nao(p, "virado pra esquerda");
                relaxado = true;
            }
            if (TemPet(cos) && !PetPerto(cos))
            {
                if (!relaxar)
                    return Nao(p, "pet longe");
                relaxado = true;
            }
            p.Motivo = "pronto";
            return true;
        }
        catch (Exception ex)
        {
            return Nao(p, "erro lendo o boneco: " + ex.Message);
        }
    }

    private static bool Nao(Pendente p, string motivo)
    {
        p.Motivo = motivo;
        return false;
    }

    /// <summary>
    /// Returns the first cosmetic that is expected but not loaded, in the order hat, skin, visor.
    /// Empty ids are ignored, and a failed read counts as not loaded.
    /// </summary>
    private static string FaltaCarregar(Pendente p, CosmeticsLayer cos)
    {
        try
        {
            if (p.Chapeu != CosmeticsLayer.EMPTY_HAT_ID && (cos.hat == null || !cos.hat.IsLoaded))
                return "chapéu";
        }
        catch
        {
            return "chapéu";
        }
        try
        {
            if (p.Pele != CosmeticsLayer.EMPTY_SKIN_ID && (cos.skin == null || !cos.skin.IsLoaded))
                return "roupa";
        }
        catch
        {
            return "roupa";
        }
        try
        {
            if (p.Visor != CosmeticsLayer.EMPTY_VISOR_ID && (cos.visor == null || !cos.visor.IsLoaded))
                return "visor";
        }
        catch
        {
            return "visor";
        }
        return null;
    }

    private static bool TemPet(CosmeticsLayer cos)
    {
        try
        {
            return cos.HasPetEquipped() && cos.currentPet != null;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Compares positions in 2D only. A pet at (1, 0) with the body centre at (0, 0) is 1 unit
    /// away, which is within 1.6, so it is near.
    /// </summary>
    private static bool PetPerto(CosmeticsLayer cos)
    {
        try
        {
            PetBehaviour pet = cos.currentPet;
            SpriteRenderer corpo = CorpoDe(cos);
            if (pet == null || corpo == null)
                return false;
            Vector2 distancia = (Vector2)pet.transform.position - (Vector2)corpo.bounds.center;
            return distancia.magnitude <= PET_PERTO;
        }
        catch
        {
            return false;
        }
    }

    private static SpriteRenderer CorpoDe(CosmeticsLayer cos)
    {
        try
        {
            PlayerBodySprite corpo = cos.currentBodySprite;
            return corpo != null ? corpo.BodySprite : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Renders one stage of a character into memory with the private camera and hands encoding and
    /// writing to a worker. It returns false when nothing was captured.
    /// </summary>
    private static bool TirarFoto(Pendente p, Etapa etapa, bool noFimDoQuadro)
    {
        Stopwatch relogio = Stopwatch.StartNew();
        PlayerControl pc = p.Ator.Pc;
        CosmeticsLayer cos = pc.cosmetics;
        var camadas = new List<KeyValuePair<GameObject, int>>();
        var ordens = new List<KeyValuePair<Renderer, int>>();
        RenderTexture rt = null;
        Texture2D tex = null;
        RenderTexture ativa = RenderTexture.active;
        byte[] preto = null;
        byte[] branco = null;
        FotoDeBoneco.Quadro q = default;
        int fator = 2;
        bool espelhado = false;
        bool comPet = false;
        bool completo = false;
        bool petNoCorpo = false;
        string ordemLog = null;
        float petX = 0f;
        float petBaixo = 0f;
        // Renderer sets keyed by native pointer: name texts to exclude, pet renderers, and those
        // already gathered, so a renderer reached twice is kept once.
        var fora = new HashSet<nint>();
        var doPet = new HashSet<nint>();
        var ja = new HashSet<nint>();
        var renderers = new List<Renderer>();
        // -1 lets every layer through when the world camera's culling mask cannot be read.
        int mascaraJogo = -1;

        // Adds enabled renderers that pass the stage's pet rule, are visible to the game camera,
        // have non-zero bounds and lie within RAIO_DO_BONECO of the anchor.
        void Juntar(Il2CppArrayBase<Renderer> lista, bool saoDoPet, Vector2 perto)
        {
            foreach (Renderer r in lista)
            {
                if (r == null || !r.enabled || !ja.Add(r.Pointer) || fora.Contains(r.Pointer))
                    continue;
                bool ehDoPet = saoDoPet || doPet.Contains(r.Pointer);
                if (ehDoPet && !comPet)
                    continue;
                if (etapa == Etapa.Pet && !ehDoPet)
                    continue;
                if ((mascaraJogo & 1 << r.gameObject.layer) == 0)
                    continue;
                Bounds limites = r.bounds;
                if (limites.size.sqrMagnitude < 1e-08f)
                    continue;
                if (((Vector2)limites.center - perto).magnitude > RAIO_DO_BONECO)
                    continue;
                renderers.Add(r);
            }
        }

        try
        {
            int camada = CamadaLivre();
            if (camada < 0)
            {
                FalhaDaFoto(p, etapa, "não achei camada vazia pra foto", false);
                return false;
            }
            if (!GarantirCamera())
            {
                FalhaDaFoto(p, etapa, "câmera da foto não nasceu", false);
                return false;
            }
            SpriteRenderer corpo = CorpoDe(cos);
            if (corpo == null)
            {
                FalhaDaFoto(p, etapa, "sem sprite do corpo", false);
                return false;
            }
            Bounds corpoLimites = corpo.bounds;
            Vector3 centro = corpoLimites.center;
            AnotarTextura(corpo);
            // Body centre and bottom from the whole photo are kept as the anchor for the pet's
            // offset in the pet stage.
            if (etapa == Etapa.Inteiro)
            {
                p.CorpoX = centro.x;
                p.CorpoBaixo = corpoLimites.min.y;
                p.Z = pc.transform.position.z;
            }
            // Name labels and other text under the character are excluded from every stage.
            try
            {
                foreach (TextMeshPro texto in pc.GetComponentsInChildren<TextMeshPro>(true))
                {
                    foreach (Renderer r in texto.GetComponentsInChildren<Renderer>(true))
                        fora.Add(r.Pointer);
                }
                if (cos.nameTextContainer != null)
                {
                    foreach (Renderer r in cos.nameTextContainer.GetComponentsInChildren<Renderer>(true))
                        fora.Add(r.Pointer);
                }
            }
            catch
            {
            }
            var sombras = new HashSet<nint>();
            PetBehaviour pet = TemPet(cos) ? cos.currentPet : null;
            petNoCorpo = pet != null;
            if (pet != null)
            {
                try
                {
                    foreach (Renderer r in pet.GetComponentsInChildren<Renderer>(false))
                        doPet.Add(r.Pointer);
                }
                catch
                {
                }
                try
                {
                    Il2CppReferenceArray<SpriteRenderer> sombrasDoPet = pet.shadows;
                    if (sombrasDoPet != null)
                    {
                        foreach (SpriteRenderer sombra in sombrasDoPet)
                        {
                            if (sombra != null)
                                sombras.Add(sombra.Pointer);
                        }
                    }
                }
                catch
                {
                }
            }
            if (etapa == Etapa.Pet && pet == null)
            {
                FalhaDaFoto(p, etapa, "o pet sumiu do corpo", false);
                return false;
            }
            // The pet joins the whole photo only when it is near the body. The pet stage always
            // includes it.
            comPet = etapa == Etapa.Pet || etapa == Etapa.Inteiro && pet != null && PetPerto(cos);
            try
            {
                Camera mundo = CameraDoMundo.Atual;
                if (mundo != null && mundo.cullingMask != 0)
                    mascaraJogo = mundo.cullingMask;
            }
            catch
            {
            }
            // The pet stage gathers around the pet's own position. The other stages gather the
            // character and, when included, the pet around the body centre.
            if (etapa == Etapa.Pet)
            {
                Juntar(pet.GetComponentsInChildren<Renderer>(false), true, pet.transform.position);
            }
            else
            {
                Juntar(pc.GetComponentsInChildren<Renderer>(false), false, centro);
                if (pet != null && comPet)
                    Juntar(pet.GetComponentsInChildren<Renderer>(false), true, centro);
            }
            // An empty gather defers a whole photo without using an attempt, because the character
            // may simply be hidden for a moment.
            if (renderers.Count == 0)
            {
                FalhaDaFoto(p, etapa, etapa == Etapa.Pet ? "o pet não está visível" : "nenhuma peça visível", true);
                return false;
            }
            Bounds tudo = renderers[0].bounds;
            for (int i = 1; i < renderers.Count; i++)
                tudo.Encapsulate(renderers[i].bounds);
            // The pet's anchor ignores its shadows, but the frame still covers them. The scale
            // reuses the pet-less body's scale, or else sizes the body to 720 px: a body 0.9 units
            // tall gives 800 px per unit.
            if (etapa == Etapa.Pet)
            {
                Bounds semSombra = tudo;
                bool achou = false;
                foreach (Renderer r in renderers)
                {
                    if (sombras.Contains(r.Pointer))
                        continue;
                    if (!achou)
                    {
                        semSombra = r.bounds;
                        achou = true;
                    }
                    else
                    {
                        semSombra.Encapsulate(r.bounds);
                    }
                }
                petX = semSombra.center.x;
                petBaixo = semSombra.min.y;
                q = FotoDeBoneco.EnquadrarPeca(p.Escala > 0f ? p.Escala : 720f / Math.Max(0.01f, corpoLimites.size.y), petX, petBaixo, tudo.min.x, tudo.max.x, tudo.min.y, tudo.max.y);
                if (q.Largura <= 0)
                {
                    FalhaDaFoto(p, etapa, "o pet passaria de 2048 px nessa escala", false);
                    return false;
                }
            }
            else
            {
                q = FotoDeBoneco.Enquadrar(corpoLimites.size.y, centro.x, corpoLimites.min.y, tudo.min.x, tudo.max.x, tudo.min.y, tudo.max.y);
            }
            // Supersampling is doubled unless that exceeds the GPU limit. For example, RW 1200
            // with a limit of 2048 gives 2400, so the factor drops to 1.
            if (q.RW * fator > _maxTextura || q.RH * fator > _maxTextura)
                fator = 1;
            if (q.RW > _maxTextura || q.RH > _maxTextura)
            {
                FalhaDaFoto(p, etapa, "foto maior que a textura máxima da placa (" + _maxTextura + ")", false);
                return false;
            }
            int largura = q.RW * fator;
            int altura = q.RH * fator;
            // Each game object is moved to the private layer once, with its old layer saved so
            // that the finally block can restore it.
            var objetos = new HashSet<nint>();
            foreach (Renderer r in renderers)
            {
                GameObject go = r.gameObject;
                if (objetos.Add(go.Pointer))
                {
                    camadas.Add(new KeyValuePair<GameObject, int>(go, go.layer));
                    go.layer = camada;
                }
            }
            // Overwrites the sortingOrder of each gathered renderer with an explicit back-to-front
            // order. The originals go into ordens for restoring.
            ordemLog = Ordenar(p, cos, renderers, doPet, sombras, ordens, etapa);
            float z = pc.transform.position.z;
            // The camera sits 20 units in front of the character on the z axis and frames exactly
            // the computed rectangle.
            _cam.transform.position = new Vector3(q.CentroX, q.CentroY, z - 20f);
            _cam.orthographicSize = q.MeiaAlturaMundo;
            _cam.cullingMask = 1 << camada;
            rt = new RenderTexture(largura, altura, 24, RenderTextureFormat.ARGB32);
            rt.antiAliasing = 1;
            rt.hideFlags = HideFlags.HideAndDontSave;
            rt.Create();
            _cam.targetTexture = rt;
            _cam.aspect = (float)largura / altura;
            tex = new Texture2D(largura, altura, TextureFormat.RGBA32, false);
            tex.hideFlags = HideFlags.HideAndDontSave;
            if (!_diagFeito && etapa == Etapa.Inteiro)
            {
                _diagFeito = true;
                DiagnosticoDaOrdem(p, cos, noFimDoQuadro);
            }
            // Two renders that differ only in background colour, black then white. Both buffers go
            // to the writers.
            preto = Desenhar(rt, tex, new Color(0f, 0f, 0f, 1f));
            branco = Desenhar(rt, tex, new Color(1f, 1f, 1f, 1f));
            espelhado = cos.FlipX;
            // Loading is re-checked after rendering, so a relaxed photo is marked incomplete in
            // the index.
            completo = FaltaCarregar(p, cos) == null;
        }
        catch (Exception ex)
        {
            FalhaDaFoto(p, etapa, "foto: " + ex.Message, false);
            preto = null;
        }
        finally
        {
            // Sorting orders are restored before layers, then the active target, and the temporary
            // textures are released, whether or not the render succeeded.
            foreach (KeyValuePair<Renderer, int> guardado in ordens)
            {
                try
                {
                    if (guardado.Key != null)
                        guardado.Key.sortingOrder = guardado.Value;
                }
                catch
                {
                }
            }
            foreach (KeyValuePair<GameObject, int> guardado in camadas)
            {
                try
                {
                    if (guardado.Key != null)
                        guardado.Key.layer = guardado.Value;
                }
                catch
                {
                }
            }
            try
            {
                RenderTexture.active = ativa;
            }
            catch
            {
            }
            try
            {
                if (_cam != null)
                    _cam.targetTexture = null;
            }
            catch
            {
            }
            try
            {
                if (rt != null)
                {
                    rt.Release();
                    UnityEngine.Object.Destroy(rt);
                }
            }
            catch
            {
            }
            try
            {
                if (tex != null)
                    UnityEngine.Object.Destroy(tex);
            }
            catch
            {
            }
        }
        AnotarCusto(etapa, relogio.Elapsed.TotalMilliseconds, q.RW > 0 ? (q.RW * fator) + "×" + (q.RH * fator) + " ×2 leituras" : "");
        if (preto == null || branco == null)
            return false;
        if (ordemLog != null)
            Plugin.Registro.LogInfo(ordemLog);
        bool linear = _linear;
        string pastaPecas = Path.Combine(_pasta, "pecas");
        string arqBoneco = FotoDeBoneco.ArquivoDaPeca(p.Arquivo, "boneco");
        // The pet-less body piece fixes the scale that the later pet piece reuses.
        if (etapa == Etapa.Boneco)
        {
            p.Escala = q.PxPorUnidade;
            string caminhoPeca = Path.Combine(pastaPecas, arqBoneco);
            FotoDeBoneco.PecaDoJson infoPeca = PecaDe(q, espelhado, "pecas/" + arqBoneco);
            _emAndamento.Add(Task.Run(() => Fundo(p, Etapa.Boneco, res =>
            {
                string erro = FotoDeBoneco.GravarPeca(preto, branco, q, fator, espelhado, linear, caminhoPeca);
                if (erro == null)
                    res.PecaBoneco = infoPeca;
                return erro;
            })));
            return true;
        }
        if (etapa == Etapa.Pet)
        {
            string arqPet = FotoDeBoneco.ArquivoDaPeca(p.Arquivo, "pet");
            string caminhoPet = Path.Combine(pastaPecas, arqPet);
            float escala = q.PxPorUnidade;
            // Offsets are in pixels from the owner's body anchor, with x negated when mirrored. A
            // pet 0.5 units right of the body at 800 px per unit gives 400, or -400 when mirrored.
            var infoPet = new FotoDeBoneco.PetDoJson
            {
                Id = p.Pet,
                Arquivo = "pecas/" + arqPet,
                Largura = q.Largura,
                Altura = q.Altura,
                PxPorUnidade = (float)Math.Round(escala, 2),
                PeX = q.Largura / 2f,
                PeY = (float)Math.Round(q.PeY, 1),
                Espelhado = espelhado,
                DxDoDono = (float)Math.Round((petX - p.CorpoX) * escala * (espelhado ? -1f : 1f), 1),
                DyDoDono = (float)Math.Round(-(petBaixo - p.CorpoBaixo) * escala, 1)
            };
            _emAndamento.Add(Task.Run(() => Fundo(p, Etapa.Pet, res =>
            {
                string erro = FotoDeBoneco.GravarPeca(preto, branco, q, fator, espelhado, linear, caminhoPet);
                if (erro == null)
                    res.PecaPet = infoPet;
                return erro;
            })));
            return true;
        }
        // Whole photo captured: it counts toward progress, and its frame, mirroring and pet state
        // are kept for the follow-up stages.
        _tiradas++;
        p.QInteiro = q;
        p.Espelhar = espelhado;
        p.PetNoCorpo = petNoCorpo;
        if (!comPet)
            p.Escala = q.PxPorUnidade;
        // Follow-ups: a separate pet-less body only when the pet was in the whole photo, the pet
        // alone when one is on the body, and the check shot only at end of frame.
        p.Etapas = new List<Etapa>();
        if (comPet)
            p.Etapas.Add(Etapa.Boneco);
        if (petNoCorpo)
            p.Etapas.Add(Etapa.Pet);
        else if (!FotoDeBoneco.SemPetId(p.Pet))
            Peca(p, Etapa.Pet, "a partida diz " + p.Pet + " mas o jogo não mostra pet nele");
        if (noFimDoQuadro)
            p.Etapas.Add(Etapa.Conferencia);
        p.Proxima = 0;
        // Without a pet in the frame, the whole photo is already the pet-less body, so the worker
        // copies it into pecas instead of rendering it again.
        string copiaBoneco = comPet ? null : Path.Combine(pastaPecas, arqBoneco);
        FotoDeBoneco.PecaDoJson infoBoneco = comPet ? null : PecaDe(q, espelhado, "pecas/" + arqBoneco);
        string caminho = Path.Combine(_pasta, p.Arquivo);
        string antigo = p.Antigo != null ? Path.Combine(_pasta, p.Antigo) : null;
        var ficha = new FotoDeBoneco.Ficha
        {
            Nome = p.Nome,
            Arquivo = p.Arquivo,
            Cor = p.Cor,
            CorNome = p.CorNome ?? "",
            CorHex = "#" + Textos.Hex(Textos.CorDoJogador(p.Cor)),
            Chapeu = p.Chapeu,
            Pele = p.Pele,
            Visor = p.Visor,
            Pet = p.Pet,
            Placa = p.Placa,
            Hash = p.Hash,
            VersaoDaFoto = 4,
            Super = fator,
            Completo = completo,
            ComPet = comPet,
            Espelhado = espelhado,
            Largura = q.Largura,
            Altura = q.Altura,
            PxPorUnidade = (float)Math.Round(q.PxPorUnidade, 2),
            PeX = q.Largura / 2f,
            PeY = (float)Math.Round(q.PeY, 1),
            Partida = FotoDeBoneco.PartidaDoId(_g != null ? _g.Id : null),
            FotografadoEm = DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture),
            Relaxado = p.Relaxado,
            SemPet = FotoDeBoneco.SemPetId(p.Pet) && !petNoCorpo
        };
        p.Ficha = ficha;
        // The worker writes the PNG, possibly removing the file with the previous name, then
        // copies the body piece. A copy error only marks that piece as missing.
        _emAndamento.Add(Task.Run(() => Fundo(p, Etapa.Inteiro, res =>
        {
            res.Ficha = ficha;
            string erro = FotoDeBoneco.GravarPng(preto, branco, q, fator, espelhado, linear, caminho, antigo, out bool apagou);
            res.ApagouAntigo = apagou;
            if (erro == null && copiaBoneco != null)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(copiaBoneco));
                    File.Copy(caminho, copiaBoneco, true);
                    res.PecaBoneco = infoBoneco;
                }
                catch (Exception ex)
                {
                    res.ErroDaPeca = ex.Message;
                }
            }
            return erro;
        })));
        return true;
    }

    /// <summary>
    /// Runs a worker job and always returns a Resultado. A returned error string or a thrown
    /// exception both mark it as not OK, and the elapsed time is recorded.
    /// </summary>
    private static Resultado Fundo(Pendente p, Etapa etapa, Func<Resultado, string> trabalho)
    {
        var resultado = new Resultado { P = p, Etapa = etapa };
        Stopwatch relogio = Stopwatch.StartNew();
        try
        {
            string erro = trabalho(resultado);
            resultado.Ok = erro == null;
            resultado.Erro = erro;
        }
        catch (Exception ex)
        {
            resultado.Ok = false;
            resultado.Erro = ex.Message;
        }
        resultado.Ms = relogio.Elapsed.TotalMilliseconds;
        return resultado;
    }

    private static FotoDeBoneco.PecaDoJson PecaDe(FotoDeBoneco.Quadro q, bool espelhado, string arquivo)
    {
        return new FotoDeBoneco.PecaDoJson
        {
            Arquivo = arquivo,
            Largura = q.Largura,
            Altura = q.Altura,
            PxPorUnidade = (float)Math.Round(q.PxPorUnidade, 2),
            PeX = q.Largura / 2f,
            PeY = (float)Math.Round(q.PeY, 1),
            Espelhado = espelhado
        };
    }

    /// <summary>
    /// Keeps the maximum cost per stage and the most expensive single frame, with its size, for the
    /// closing log.
    /// </summary>
    private static void AnotarCusto(Etapa etapa, double ms, string tam)
    {
        int indice = (int)etapa;
        if (ms > _custoEtapa[indice])
            _custoEtapa[indice] = ms;
        if (ms > _quadroMaisCaroMs)
        {
            _quadroMaisCaroMs = ms;
            _quadroMaisCaroTam = NOME_DA_ETAPA[indice] + (tam.Length > 0 ? ", " + tam : "");
        }
    }

    /// <summary>
    /// Captures the finished game screen and crops the area of the whole photo's frame, giving a
    /// side-by-side check of what the game showed. It only works at end of frame.
    /// </summary>
    private static void Conferir(Pendente p, bool noFimDoQuadro)
    {
        if (!noFimDoQuadro)
        {
            Peca(p, Etapa.Conferencia, "sem o fim do quadro (a tela pronta só existe lá)");
            return;
        }
        Stopwatch relogio = Stopwatch.StartNew();
        RenderTexture captura = null;
        RenderTexture copia = null;
        Texture2D tex = null;
        RenderTexture ativa = RenderTexture.active;
        byte[] pixels = null;
        int largura = 0;
        int altura = 0;
        int x0 = 0;
        int y0 = 0;
        int x1 = 0;
        int y1 = 0;
        bool topo = true;
        FotoDeBoneco.Quadro q = p.QInteiro;
        try
        {
            Camera mundo = CameraDoMundo.Atual;
            if (mundo == null)
            {
                Peca(p, Etapa.Conferencia, "sem a câmera do mundo");
                return;
            }
            float escala = q.PxPorUnidade;
            if (!(escala > 0f) || q.Largura <= 0 || q.Altura <= 0)
            {
                Peca(p, Etapa.Conferencia, "sem o quadro da foto inteira");
                return;
            }
            // Converts the frame back to world units. Largura 400 at 800 px per unit is 0.25 units
            // on each side of the centre, and height / scale is measured up from the base.
            float esquerda = q.MeioXMundo - q.Largura / (2f * escala);
            float direita = q.MeioXMundo + q.Largura / (2f * escala);
            float baixo = q.BaseMundo;
            float cima = q.BaseMundo + q.Altura / escala;
            Vector3 canto0 = mundo.WorldToScreenPoint(new Vector3(esquerda, baixo, p.Z));
            Vector3 canto1 = mundo.WorldToScreenPoint(new Vector3(direita, cima, p.Z));
            x0 = (int)Math.Floor((double)Math.Min(canto0.x, canto1.x));
            x1 = (int)Math.Ceiling((double)Math.Max(canto0.x, canto1.x));
            y0 = (int)Math.Floor((double)Math.Min(canto0.y, canto1.y));
            y1 = (int)Math.Ceiling((double)Math.Max(canto0.y, canto1.y));
            largura = Screen.width;
            altura = Screen.height;
            if (largura < 16 || altura < 16)
            {
                Peca(p, Etapa.Conferencia, "tela do jogo pequena demais");
                return;
            }
            // Rejects crops that lie fully off screen, are under 2 px or exceed 4096 px on a side.
            if (x1 <= 0 || y1 <= 0 || x0 >= largura || y0 >= altura || x1 - x0 < 2 || y1 - y0 < 2)
            {
                Peca(p, Etapa.Conferencia, "o boneco está fora da tela do jogo");
                return;
            }
            if (x1 - x0 > 4096 || y1 - y0 > 4096)
            {
                Peca(p, Etapa.Conferencia, "recorte grande demais (" + (x1 - x0) + "×" + (y1 - y0) + ")");
                return;
            }
            // Row order of the capture depends on the platform's UV origin, inverted when the
            // recorder forces it. The flag is passed to the writer.
            topo = SystemInfo.graphicsUVStartsAtTop ^ GravadorDeVideo.InverterForcado;
            captura = new RenderTexture(largura, altura, 0, RenderTextureFormat.ARGB32);
            captura.hideFlags = HideFlags.HideAndDontSave;
            copia = new RenderTexture(largura, altura, 0, RenderTextureFormat.ARGB32);
            copia.hideFlags = HideFlags.HideAndDontSave;
            tex = new Texture2D(largura, altura, TextureFormat.RGBA32, false);
            tex.hideFlags = HideFlags.HideAndDontSave;
            ScreenCapture.CaptureScreenshotIntoRenderTexture(captura);
            // The capture is blitted into a second texture, which is then activated and read back
            // into the CPU-side texture.
            Graphics.Blit(captura, copia);
            RenderTexture.active = copia;
            tex.ReadPixels(new Rect(0f, 0f, largura, altura), 0, 0, false);
            IntPtr dados = tex.GetWritableImageData(0);
            if (dados == IntPtr.Zero)
                throw new Exception("não consegui ler os pixels da tela");
            // The pixels are copied out to a managed array because the texture is destroyed in the
            // finally block, before the worker runs.
            pixels = new byte[largura * altura * 4];
            Marshal.Copy(dados, pixels, 0, pixels.Length);
        }
        catch (Exception ex)
        {
            Peca(p, Etapa.Conferencia, ex.Message);
            pixels = null;
        }
        finally
        {
            try
            {
                RenderTexture.active = ativa;
            }
            catch
            {
            }
            try
            {
                if (captura != null)
                {
                    captura.Release();
                    UnityEngine.Object.Destroy(captura);
                }
            }
            catch
            {
            }
            try
            {
                if (copia != null)
                {
                    copia.Release();
                    UnityEngine.Object.Destroy(copia);
                }
            }
            catch
            {
            }
            try
            {
                if (tex != null)
                    UnityEngine.Object.Destroy(tex);
            }
            catch
            {
            }
        }
        AnotarCusto(Etapa.Conferencia, relogio.Elapsed.TotalMilliseconds, largura + "×" + altura + " (tela)");
        if (pixels == null)
            return;
        string rel = "conferencia/" + p.Arquivo;
        string caminho = Path.Combine(_pasta, "conferencia", p.Arquivo);
        int alturaFoto = q.Altura;
        bool esp = p.Espelhar;
        _emAndamento.Add(Task.Run(() => Fundo(p, Etapa.Conferencia, res =>
        {
            string erro = FotoDeBoneco.GravarConferencia(pixels, largura, altura, topo, x0, y0, x1, y1, esp, alturaFoto, caminho);
            if (erro == null)
                res.Conferencia = rel;
            return erro;
        })));
    }

    /// <summary>
    /// Renders the private camera once on the given background and returns the RGBA32 pixels, 4
    /// bytes each, so width × height × 4 bytes.
    /// </summary>
    private static byte[] Desenhar(RenderTexture rt, Texture2D tex, Color cor)
    {
        _cam.backgroundColor = cor;
        CopiarOrdemDaPrincipal();
        _cam.Render();
        RenderTexture.active = rt;
        tex.ReadPixels(new Rect(0f, 0f, rt.width, rt.height), 0, 0, false);
        IntPtr dados = tex.GetWritableImageData(0);
        if (dados == IntPtr.Zero)
            throw new Exception("não consegui ler os pixels");
        byte[] pixels = new byte[rt.width * rt.height * 4];
        Marshal.Copy(dados, pixels, 0, pixels.Length);
        return pixels;
    }

    private static void AnotarTextura(SpriteRenderer corpo)
    {
        if (_texturaAnotada)
            return;
        _texturaAnotada = true;
        try
        {
            Sprite sprite = corpo.sprite;
            if (sprite == null)
                return;
            float altura = sprite.rect.height;
            Plugin.Registro.LogInfo("[replay] bonecos: o sprite do corpo tem " + altura.ToString("0", CultureInfo.InvariantCulture) + " px de altura na textura do jogo → a foto desenha 720 px (" + (720f / Math.Max(1f, altura)).ToString("0.0", CultureInfo.InvariantCulture) + "×)");
        }
        catch
        {
        }
    }

    /// <summary>
    /// Counts an attempt. With fewer than 3 and photos still running, the character is requeued
    /// with a fresh stillness timer. Otherwise it is listed as failed.
    /// </summary>
    private static void Falhou(Pendente p, string porque)
    {
        p.Tentativas++;
        p.Motivo = porque;
        if (p.Tentativas < TENTATIVAS && _estado == Estado.Fotografando)
        {
            p.ParadoDesde = -1f;
            _pendentes.Add(p);
            return;
        }
        _falhas++;
        _semFoto.Add(p.Nome + " (" + porque + ")");
    }

    /// <summary>
    /// Requeues without counting an attempt.
    /// </summary>
    private static void Adiar(Pendente p, string porque)
    {
        p.Motivo = porque;
        p.ParadoDesde = -1f;
        _pendentes.Add(p);
    }

    /// <summary>
    /// Harvests finished workers in reverse so RemoveAt is valid. It runs every tick while a
    /// session is active, so results arrive on the main thread.
    /// </summary>
    private static void Colher()
    {
        for (int i = _emAndamento.Count - 1; i >= 0; i--)
        {
            Task<Resultado> tarefa = _emAndamento[i];
            if (!tarefa.IsCompleted)
                continue;
            _emAndamento.RemoveAt(i);
            Resultado res;
            try
            {
                res = tarefa.Result;
            }
            catch (Exception ex)
            {
                Plugin.Registro.LogWarning("[replay] bonecos: " + ex.Message);
                continue;
            }
            if (res == null)
                continue;
            if (res.Ms > _fundoMaisCaroMs)
                _fundoMaisCaroMs = res.Ms;
            Pendente p = res.P;
            // Follow-up stages only attach their piece to the character or record it as missing.
            if (res.Etapa != Etapa.Inteiro)
            {
                if (!res.Ok)
                {
                    Peca(p, res.Etapa, res.Erro ?? "?");
                }
                else if (res.Etapa == Etapa.Boneco && res.PecaBoneco != null)
                {
                    p.PecaBoneco = res.PecaBoneco;
                    _pecasBoneco++;
                }
                else if (res.Etapa == Etapa.Pet && res.PecaPet != null)
                {
                    p.PecaPet = res.PecaPet;
                    _pets++;
                }
                else if (res.Etapa == Etapa.Conferencia && res.Conferencia != null)
                {
                    p.Conferencia = res.Conferencia;
                    _conferencias++;
                }
            }
            else if (res.Ok)
            {
                // A written whole photo is registered in the index, as main or replacing an older
                // entry per the plan, and counted as redone or new.
                FotoDeBoneco.Plano plano = p.Plano;
                FotoDeBoneco.Registrar(_doc, res.Ficha.Nome, res.Ficha, plano == null || plano.Principal, plano != null ? plano.Substitui : null);
                if (plano != null && plano.Acao == FotoDeBoneco.Acao.Refazer)
                    _refeitos++;
                else
                    _novos++;
                _feitos++;
                if (res.ApagouAntigo)
                    _apagados++;
                p.InteiraOk = true;
                if (!_concluidos.Contains(p))
                    _concluidos.Add(p);
                if (res.PecaBoneco != null)
                {
                    p.PecaBoneco = res.PecaBoneco;
                    _pecasBoneco++;
                }
                else if (res.ErroDaPeca != null)
                {
                    Peca(p, Etapa.Boneco, res.ErroDaPeca);
                }
                if (!res.Ficha.Completo)
                    Plugin.Registro.LogWarning("[replay] bonecos: " + res.Ficha.Nome + " saiu com a roupa INCOMPLETA — clique de novo pra refazer");
            }
            else
            {
                // A failed whole write is taken off the progress. During its sequence the failure
                // waits in FalhaDoFundo. Otherwise it goes straight to Falhou, and a requeue can
                // succeed later.
                if (_tiradas > 0)
                    _tiradas--;
                if (_seq == p)
                    p.FalhaDoFundo = res.Erro ?? "?";
                else
                    Falhou(p, res.Erro ?? "?");
            }
        }
    }

    /// <summary>
    /// Copies the finished pieces and check shot into each successful entry's index record, so the
    /// JSON written next reflects them.
    /// </summary>
    private static void PecasNaFicha()
    {
        foreach (Pendente p in _concluidos)
        {
            FotoDeBoneco.Ficha ficha = p.Ficha;
            if (ficha == null || !p.InteiraOk)
                continue;
            ficha.SemPet = FotoDeBoneco.SemPetId(p.Pet) && !p.PetNoCorpo;
            ficha.Boneco = p.PecaBoneco;
            if (p.PecaPet != null)
            {
                p.PecaPet.Id = p.Pet;
                ficha.PetFoto = p.PecaPet;
            }
            ficha.Conferencia = p.Conferencia;
            if (p.Faltou.Count > 0)
                Plugin.Registro.LogWarning("[replay] bonecos: " + p.Nome + " sem " + string.Join("; ", p.Faltou));
        }
    }

    /// <summary>
    /// Setting Ocioso first lets the coroutine exit. The camera is destroyed, the index is written
    /// only if at least one photo was made, and the summary is logged and shown.
    /// </summary>
    private static void Fechar()
    {
        _estado = Estado.Ocioso;
        DevolverContorno();
        try
        {
            if (_goCam != null)
                UnityEngine.Object.Destroy(_goCam);
        }
        catch
        {
        }
        _goCam = null;
        _cam = null;
        if (_doc == null)
            return;
        PecasNaFicha();
        if (_feitos > 0)
        {
            string erro = FotoDeBoneco.Gravar(Path.Combine(_pasta, "bonecos.json"), _doc);
            if (erro != null)
                Plugin.Registro.LogWarning("[replay] bonecos: não gravei o bonecos.json (" + erro + ")");
        }
        var sb = new StringBuilder("[replay] bonecos (botão): ").Append(_feitos).Append(" de ").Append(_total).Append(" fotografados em ").Append(_pasta);
        if (_resumoDosPulos.Length > 0)
            sb.Append(" · ").Append(_resumoDosPulos);
        else
            sb.Append(" · sem pulo (no instante do clique)");
        if (_mexeu)
            sb.Append(" · você mexeu no replay no meio (fiquei onde você deixou)");
        sb.Append(" · ").Append(_novos).Append(" nova(s), ").Append(_refeitos).Append(" refeita(s) da versão antiga, ").Append(_jaTinham).Append(" já tinham foto");
        if (_apagados > 0)
            sb.Append(" · ").Append(_apagados).Append(" fotos velhas (nome antigo) apagadas");
        if (_semFimDoQuadro)
            sb.Append(" · SEM o fim do quadro (fotografado no LateUpdate, sem conferência)");
        if (_semFoto.Count > 0)
            sb.Append(" · SEM FOTO: ").Append(string.Join(", ", _semFoto));
        sb.Append(" · peças em pecas: ").Append(_pecasBoneco).Append(" boneco(s) sem pet, ").Append(_pets).Append(" pet(s)").Append(" · ").Append(_conferencias).Append(" conferência(s) em conferencia");
        sb.Append(" · quadro mais caro ").Append(_quadroMaisCaroMs.ToString("0.0", CultureInfo.InvariantCulture)).Append(" ms");
        if (_quadroMaisCaroTam.Length > 0)
            sb.Append(" (").Append(_quadroMaisCaroTam).Append(")");
        sb.Append(" [por etapa:");
        for (int i = 0; i < _custoEtapa.Length; i++)
        {
            if (_custoEtapa[i] > 0d)
                sb.Append(' ').Append(NOME_DA_ETAPA[i]).Append(' ').Append(_custoEtapa[i].ToString("0.0", CultureInfo.InvariantCulture)).Append(" ms");
        }
        sb.Append(']');
        sb.Append(" · fundo até ").Append(_fundoMaisCaroMs.ToString("0", CultureInfo.InvariantCulture)).Append(" ms por foto");
        if (_semFoto.Count > 0)
            Plugin.Registro.LogWarning(sb.ToString());
        else
            Plugin.Registro.LogInfo(sb.ToString());
        Recado(_g, FotoDeBoneco.TextoDoFim(_feitos, _refeitos, _jaTinham, _pasta, _semFoto, _pets), RECADO_SEGUNDOS);
        _pendentes.Clear();
        _adiados.Clear();
        _concluidos.Clear();
        _doc = null;
    }

    /// <summary>
    /// Rebuilds the progress text only when the counts change, and re-posts it whenever the
    /// on-screen notice shows something else.
    /// </summary>
    private static void Progresso()
    {
        int feitas = Math.Min(_tiradas, _total);
        if (feitas != _progressoFeitas || _total != _progressoTotal || _progressoTexto == null)
        {
            _progressoFeitas = feitas;
            _progressoTotal = _total;
            _progressoTexto = FotoDeBoneco.TextoDoProgresso(feitas, _total);
        }
        if (Palco.AvisoNaTela != _progressoTexto)
            Recado(_g, _progressoTexto, 0f);
    }

    /// <summary>
    /// Shows text on the stage notice when not recording, on this stage, not locked, and the slot
    /// is empty or holds this class's own notice. Zero seconds keeps it until cleared. Off the
    /// stage, timed texts go to the list screen's status.
    /// </summary>
    private static void Recado(Gravacao g, string texto, float segundos)
    {
        if (string.IsNullOrEmpty(texto))
            return;
        try
        {
            bool gravando;
            try
            {
                gravando = GravadorDeVideo.Gravando || GravarTela.Ativo;
            }
            catch
            {
                gravando = true;
            }
            bool noPalco = Palco.Montado && g != null && Palco.G == g && !Palco.Travado;
            bool livre = string.IsNullOrEmpty(Palco.AvisoNaTela) || _recado != null && Palco.AvisoNaTela == _recado;
            if (!gravando && noPalco && livre)
            {
                Palco.AvisoNaTela = texto;
                _recado = texto;
                _recadoAte = segundos > 0f ? Time.unscaledTime + segundos : float.PositiveInfinity;
                return;
            }
            if (!noPalco && segundos > 0f && TelaLista.Aberta && !Controle.Ocupado)
                Controle.Status = texto;
        }
        catch
        {
        }
    }

    /// <summary>
    /// Clears the notice once it expires, recording starts or the stage unmounts, but only if the
    /// notice still shows this class's text.
    /// </summary>
    private static void CuidarDoRecado()
    {
        bool gravando = false;
        try
        {
            gravando = GravadorDeVideo.Gravando || GravarTela.Ativo;
        }
        catch
        {
        }
        if (!gravando && Time.unscaledTime < _recadoAte && Palco.Montado)
            return;
        try
        {
            if (Palco.AvisoNaTela == _recado)
                Palco.AvisoNaTela = null;
        }
        catch
        {
        }
        _recado = null;
    }

    /// <summary>
    /// The camera is disabled and only renders through explicit Render calls. Its culling mask is
    /// set per photo, so it starts out seeing nothing.
    /// </summary>
    private static bool GarantirCamera()
    {
        if (_cam != null)
            return true;
        _goCam = new GameObject("PribeTia_FotoDeBoneco");
        _goCam.hideFlags = HideFlags.HideAndDontSave;
        UnityEngine.Object.DontDestroyOnLoad(_goCam);
        _cam = _goCam.AddComponent<Camera>();
        _cam.enabled = false;
        _cam.orthographic = true;
        _cam.clearFlags = CameraClearFlags.SolidColor;
        _cam.nearClipPlane = 0.01f;
        _cam.farClipPlane = 200f;
        _cam.allowHDR = false;
        _cam.allowMSAA = false;
        _cam.depth = -100f;
        _cam.cullingMask = 0;
        return _cam != null;
    }

    /// <summary>
    /// Makes the photo camera sort transparent sprites like the main camera. The mode is logged
    /// only when it changes.
    /// </summary>
    private static void CopiarOrdemDaPrincipal()
    {
        string ordem;
        Camera principal = null;
        try
        {
            principal = Camera.main;
        }
        catch
        {
        }
        if (principal == null)
        {
            ordem = "padrão (sem câmera principal)";
        }
        else
        {
            try
            {
                _cam.transparencySortMode = principal.transparencySortMode;
                _cam.transparencySortAxis = principal.transparencySortAxis;
                ordem = principal.transparencySortMode.ToString();
                if (principal.transparencySortMode == TransparencySortMode.CustomAxis)
                    ordem = ordem + " eixo " + principal.transparencySortAxis.ToString("0.###");
            }
            catch (Exception ex)
            {
                ordem = "padrão (" + ex.Message + ")";
            }
        }
        if (ordem == _ordemLogada)
            return;
        _ordemLogada = ordem;
        Plugin.Registro.LogInfo("[replay] bonecos: ordem dos sprites da foto = " + ordem + " (copiada da câmera principal '" + (principal != null ? principal.name : "?") + "')");
    }

    /// <summary>
    /// Logged once per session for the first whole photo: camera setups, sort settings and, at end
    /// of frame, which pieces moved since the late-update snapshot.
    /// </summary>
    private static void DiagnosticoDaOrdem(Pendente p, CosmeticsLayer cos, bool noFimDoQuadro)
    {
        try
        {
            var sb = new StringBuilder("[replay] bonecos: ordem na foto de ").Append(p.Nome).Append(noFimDoQuadro ? " (fim do quadro)" : " (LateUpdate)");
            Camera principal = null;
            try
            {
                principal = Camera.main;
            }
            catch
            {
            }
            if (principal != null)
            {
                try
                {
                    sb.Append(" · principal '").Append(principal.name).Append("' ").Append(principal.orthographic ? "orto" : "PERSPECTIVA").Append(" modo ").Append(principal.transparencySortMode).Append(" z=");
                    sb.Append(principal.transform.position.z.ToString("0.###", CultureInfo.InvariantCulture));
                }
                catch (Exception ex)
                {
                    sb.Append(" · principal: ").Append(ex.Message);
                }
            }
            else
            {
                sb.Append(" · sem câmera principal");
            }
            try
            {
                sb.Append(" · GraphicsSettings ").Append(GraphicsSettings.transparencySortMode);
                if (GraphicsSettings.transparencySortMode == TransparencySortMode.CustomAxis)
                    sb.Append(" eixo ").Append(GraphicsSettings.transparencySortAxis.ToString("0.###"));
            }
            catch (Exception ex)
            {
                sb.Append(" · GraphicsSettings: ").Append(ex.Message);
            }
            try
            {
                sb.Append(" · foto ").Append(_cam.orthographic ? "orto" : "PERSPECTIVA").Append(" z=");
                sb.Append(_cam.transform.position.z.ToString("0.###", CultureInfo.InvariantCulture));
            }
            catch
            {
            }
            try
            {
                sb.Append(" · CosmeticsLayer.zIndexSpacing=").Append(cos.zIndexSpacing.ToString("R", CultureInfo.InvariantCulture));
            }
            catch
            {
            }
            sb.Append(" · (v5: a ordem de cada boneco sai na linha \"ordem de …\" com o Z exato — sortingOrder explícito, a câmera da foto não depende mais de distância/empate)");
            if (noFimDoQuadro)
            {
                SpriteRenderer[] pecas = PecasDaOrdem(cos);
                var mudou = new List<string>();
                for (int i = 0; i < 4; i++)
                {
                    if (!_zNoLateOk[i] || pecas[i] == null)
                        continue;
                    Vector3 agora;
                    try
                    {
                        agora = pecas[i].transform.position;
                    }
                    catch
                    {
                        continue;
                    }
                    Vector3 antes = _zNoLate[i];
                    // A piece counts as moved when z changed by more than 1e-6 or its xy position
                    // by more than 1e-4 units.
                    if (!(Math.Abs(agora.z - antes.z) > 1e-06f) && !(((Vector2)agora - (Vector2)antes).sqrMagnitude > 1e-08f))
                        continue;
                    mudou.Add(NOMES_DA_ORDEM[i] + " z " + antes.z.ToString("0.00000", CultureInfo.InvariantCulture) + "→" + agora.z.ToString("0.00000", CultureInfo.InvariantCulture));
                }
                sb.Append(mudou.Count > 0 ? " · MUDOU do LateUpdate pro fim do quadro: " + string.Join(", ", mudou) : " · chapéu/visor/corpo iguais no LateUpdate e no fim do quadro");
            }
            Plugin.Registro.LogInfo(sb.ToString());
        }
        catch (Exception ex)
        {
            Plugin.Registro.LogWarning("[replay] bonecos: diagnóstico da ordem quebrou (" + ex.Message + ")");
        }
    }

    /// <summary>
    /// Assigns each renderer a role, collects its game sort keys (render queue defaults to 3000),
    /// and gets back-to-front indices. It then writes 0, 1, 2… as sortingOrder, so order [2, 0, 1]
    /// gives renderer 2 order 0.
    /// </summary>
    private static string Ordenar(Pendente p, CosmeticsLayer cos, List<Renderer> renderers, HashSet<nint> doPet, HashSet<nint> sombrasDoPet, List<KeyValuePair<Renderer, int>> guardados, Etapa etapa)
    {
        var papeis = new Dictionary<nint, FotoDeBoneco.Papel>();

        void Marca(Renderer r, FotoDeBoneco.Papel papel)
        {
            try
            {
                if (r != null)
                    papeis[r.Pointer] = papel;
            }
            catch
            {
            }
        }

        HatParent hat = null;
        try
        {
            hat = cos.hat;
        }
        catch
        {
        }
        try
        {
            if (hat != null)
            {
                Marca(hat.BackLayer, FotoDeBoneco.Papel.ChapeuTras);
                Marca(hat.FrontLayer, FotoDeBoneco.Papel.ChapeuFrente);
            }
        }
        catch
        {
        }
        try
        {
            if (cos.visor != null)
                Marca(cos.visor.Image, FotoDeBoneco.Papel.Visor);
        }
        catch
        {
        }
        try
        {
            if (cos.skin != null)
                Marca(cos.skin.layer, FotoDeBoneco.Papel.Roupa);
        }
        catch
        {
        }
        Marca(CorpoDe(cos), FotoDeBoneco.Papel.Corpo);
        var pecas = new List<FotoDeBoneco.PecaDaOrdem>(renderers.Count);
        foreach (Renderer r in renderers)
        {
            if (!papeis.TryGetValue(r.Pointer, out FotoDeBoneco.Papel papel))
                papel = sombrasDoPet.Contains(r.Pointer) ? FotoDeBoneco.Papel.PetSombra : doPet.Contains(r.Pointer) ? FotoDeBoneco.Papel.Pet : FotoDeBoneco.Papel.Outro;
            int camada = 0;
            int fila = 3000;
            try
            {
                camada = SortingLayer.GetLayerValueFromID(r.sortingLayerID);
            }
            catch
            {
            }
            try
            {
                Material material = r.sharedMaterial;
                if (material != null)
                    fila = material.renderQueue;
            }
            catch
            {
            }
            float z = 0f;
            try
            {
                z = r.bounds.center.z;
            }
            catch
            {
            }
            pecas.Add(new FotoDeBoneco.PecaDaOrdem { Papel = papel, Camada = camada, Ordem = r.sortingOrder, Fila = fila, Z = z });
        }
        int[] ordem = FotoDeBoneco.OrdemDeDesenho(pecas, out int peloJogo, out int peloEmpate);
        // Originals are saved before any overwrite so that TirarFoto's finally block restores
        // every renderer.
        foreach (Renderer r in renderers)
            guardados.Add(new KeyValuePair<Renderer, int>(r, r.sortingOrder));
        for (int i = 0; i < ordem.Length; i++)
            renderers[ordem[i]].sortingOrder = i;
        // Only the whole stage returns a log line. The other stages still get the explicit order.
        if (etapa != Etapa.Inteiro)
            return null;
        var sb = new StringBuilder("[replay] bonecos: ordem de ").Append(p.Nome).Append(" (de trás pra frente):");
        for (int i = 0; i < ordem.Length; i++)
        {
            Renderer r = renderers[ordem[i]];
            FotoDeBoneco.PecaDaOrdem peca = pecas[ordem[i]];
            string nome = "?";
            try
            {
                nome = r.name;
            }
            catch
            {
            }
            sb.Append(i == 0 ? " " : " < ").Append(nome).Append('[').Append(NomeDoPapel(peca.Papel)).Append(" z=").Append(peca.Z.ToString("R", CultureInfo.InvariantCulture));
            if (peca.Camada != 0 || peca.Ordem != 0)
                sb.Append(" camada ").Append(peca.Camada).Append(" ordem ").Append(peca.Ordem);
            if (peca.Fila != 3000)
                sb.Append(" fila ").Append(peca.Fila);
            sb.Append(']');
        }
        sb.Append(" · vizinhos decididos pelo jogo (camada/ordem/fila/Z) ").Append(peloJogo).Append(", pela regra do empate ").Append(peloEmpate);
        sb.Append(ChapeuEVisor(cos, hat, renderers));
        return sb.ToString();
    }

    private static string NomeDoPapel(FotoDeBoneco.Papel p)
    {
        switch (p)
        {
            case FotoDeBoneco.Papel.PetSombra:
                return "sombra do pet";
            case FotoDeBoneco.Papel.Pet:
                return "pet";
            case FotoDeBoneco.Papel.ChapeuTras:
                return "chapéu-trás";
            case FotoDeBoneco.Papel.Corpo:
                return "corpo";
            case FotoDeBoneco.Papel.Roupa:
                return "roupa";
            case FotoDeBoneco.Papel.Visor:
                return "visor";
            case FotoDeBoneco.Papel.ChapeuFrente:
                return "chapéu-frente";
            default:
                return "outro";
        }
    }

    private static string ChapeuEVisor(CosmeticsLayer cos, HatParent hat, List<Renderer> usados)
    {
        var sb = new StringBuilder();
        try
        {
            if (hat != null)
            {
                string produto = "?";
                string naFrente = "?";
                string bloqueiaVisor = "?";
                try
                {
                    HatData dados = hat.Hat;
                    if (dados != null)
                    {
                        produto = dados.ProductId;
                        naFrente = dados.InFront.ToString();
                        bloqueiaVisor = dados.BlocksVisors.ToString();
                    }
                }
                catch
                {
                }
                sb.Append(" · chapéu ").Append(produto).Append(" InFront=").Append(naFrente).Append(" BlocksVisors=").Append(bloqueiaVisor);
                sb.Append(" · BackLayer ").Append(Descrever(hat.BackLayer, usados)).Append(" · FrontLayer ").Append(Descrever(hat.FrontLayer, usados));
            }
            else
            {
                sb.Append(" · sem HatParent");
            }
        }
        catch (Exception ex)
        {
            sb.Append(" · chapéu: ").Append(ex.Message);
        }
        try
        {
            VisorLayer visor = cos.visor;
            if (visor != null)
            {
                string atras = "?";
                string zs = "";
                try
                {
                    VisorData dados = visor.visorData;
                    if (dados != null)
                        atras = dados.BehindHats.ToString();
                }
                catch
                {
                }
                try
                {
                    zs = " FrontZLayer=" + VisorLayer.FrontZLayer.ToString("R", CultureInfo.InvariantCulture) + " BackZLayer=" + VisorLayer.BackZLayer.ToString("R", CultureInfo.InvariantCulture) + " DesiredLocalZ=" + visor.DesiredLocalZPosition.ToString("R", CultureInfo.InvariantCulture);
                }
                catch
                {
                }
                sb.Append(" · visor BehindHats=").Append(atras).Append(zs).Append(" Image ").Append(Descrever(visor.Image, usados));
            }
        }
        catch (Exception ex)
        {
            sb.Append(" · visor: ").Append(ex.Message);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Reports whether a piece was drawn in the photo or, if not, whether it was disabled,
    /// inactive, or on but outside the gathered set.
    /// </summary>
    private static string Descrever(SpriteRenderer sr, List<Renderer> usados)
    {
        if (sr == null)
            return "(nenhuma)";
        try
        {
            string nome = "'" + sr.name + "'";
            string sprite = "";
            try
            {
                Sprite s = sr.sprite;
                sprite = s != null ? " sprite '" + s.name + "'" : " SEM sprite";
            }
            catch
            {
            }
            foreach (Renderer r in usados)
            {
                if (r != null && r.Pointer == sr.Pointer)
                    return nome + " desenhada" + sprite;
            }
            if (!sr.enabled)
                return nome + " DESLIGADA (enabled=false)" + sprite;
            if (!sr.gameObject.activeInHierarchy)
                return nome + " INATIVA" + sprite;
            return nome + " ligada mas fora da foto" + sprite;
        }
        catch (Exception ex)
        {
            return "(" + ex.Message + ")";
        }
    }

    /// <summary>
    /// Picks the highest unnamed layer from 31 down to 8, leaving Unity's built-in slots 0 to 7
    /// alone. It caches the result, and -1 means none is free.
    /// </summary>
    private static int CamadaLivre()
    {
        if (_camada != -2)
            return _camada;
        _camada = -1;
        for (int i = 31; i >= 8; i--)
        {
            if (string.IsNullOrEmpty(Compat.NomeDaCamada(i)))
            {
                _camada = i;
                break;
            }
        }
        Plugin.Registro.LogInfo("[replay] bonecos: camada da foto = " + _camada);
        return _camada;
    }

    /// <summary>
    /// Per-character job. Identity and cosmetics come from planning, while the remaining fields
    /// track retries, readiness and the current photo sequence.
    /// </summary>
    private sealed class Pendente
    {
        public Palco.Ator Ator;
        public string Nome;
        public string Arquivo;
        public string Hash;
        public string Antigo;
        public FotoDeBoneco.Plano Plano;
        public string CorNome;
        public int Cor;
        public string Chapeu;
        public string Pele;
        public string Visor;
        public string Pet;
        public string Placa;
        public int Tentativas;
        public List<Etapa> Etapas;
        public int Proxima;
        public float SequenciaDesde;
        public bool Selecionado;
        public bool Relaxado;
        public string FalhaDoFundo;
        public FotoDeBoneco.Ficha Ficha;
        public bool InteiraOk;
        public FotoDeBoneco.Quadro QInteiro;
        public bool Espelhar;
        public float Escala;
        public float CorpoX;
        public float CorpoBaixo;
        public float Z;
        public bool PetNoCorpo;
        public FotoDeBoneco.PecaDoJson PecaBoneco;
        public FotoDeBoneco.PetDoJson PecaPet;
        public string Conferencia;
        public float ParadoDesde = -1f;
        public string Motivo = "ainda não olhei";
        public readonly List<string> Faltou = new List<string>();

        /// <summary>
        /// Clears the output of a previous attempt but keeps the attempt count, reason and
        /// stillness timer.
        /// </summary>
        public void NovaSequencia()
        {
            Etapas = null;
            Proxima = 0;
            FalhaDoFundo = null;
            Ficha = null;
            InteiraOk = false;
            QInteiro = default;
            Espelhar = false;
            Escala = 0f;
            PetNoCorpo = false;
            PecaBoneco = null;
            PecaPet = null;
            Conferencia = null;
            Faltou.Clear();
        }
    }

    /// <summary>
    /// Carried from a worker back to Colher. Workers fill it, and it is read only on the main
    /// thread.
    /// </summary>
    private sealed class Resultado
    {
        public Pendente P;
        public Etapa Etapa;
        public bool Ok;
        public string Erro;
        public bool ApagouAntigo;
        public double Ms;
        public FotoDeBoneco.Ficha Ficha;
        public FotoDeBoneco.PecaDoJson PecaBoneco;
        public FotoDeBoneco.PetDoJson PecaPet;
        public string Conferencia;
        public string ErroDaPeca;
    }

    /// <summary>
    /// Session lifecycle: Ocioso, then Procurando and Fotografando (repeated per round), then
    /// Voltando and Esperando, then back to Ocioso.
    /// </summary>
    private enum Estado
    {
        Ocioso = 0,
        Procurando = 1,
        Fotografando = 2,
        Voltando = 3,
        Esperando = 4,
    }

    /// <summary>
    /// Values index NOME_DA_ETAPA and _custoEtapa, so they must stay 0 to 3.
    /// </summary>
    private enum Etapa
    {
        Inteiro = 0,
        Boneco = 1,
        Pet = 2,
        Conferencia = 3,
    }
}
