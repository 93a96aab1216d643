using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace PribeTia;

/// <summary>
/// O gravador de vídeo do PC. A cada quadro as câmeras do jogo (menos a própria do mod, a da tela
/// de progresso) desenham numa textura, e os pixels vão pelo stdin pro ffmpeg, a 60 fps; o som do
/// jogo (o filtro no AudioListener) vai pra um .wav ao lado. No fim o ffmpeg junta os dois no
/// .mp4. Também guarda a fila dos vídeos da Comunidade: cada replay publicado grava quando você
/// sai do replay.
/// </summary>
public static class GravadorDeVideo
{
    public const int FPS = 60;
    /// <summary>O teto de vídeo da Comunidade (GravarTela confere o mesmo).</summary>
    public const long TETO_COMUNIDADE = 256L * 1024 * 1024;
    const int KBPS_SOM = 160;
    const int FILA_MAXIMA = 5;
    public const string RECADO_FILA_CHEIA = "A fila de vídeos da Comunidade está cheia: este ficou sem vídeo por enquanto (dá pra mandar depois pelo GRAVAR TELA da aba SALVOS).";
    const string DE_NOVO = " Clique em GRAVAR O VÍDEO DE NOVO.";

    /// <summary>A qualidade de um vídeo: altura, quadros por segundo e taxa (kbps, fora o som).</summary>
    public sealed class Qualidade
    {
        public int Altura, Fps, Kbps;
        /// <summary>A duração pra qual foi escolhida.</summary>
        public float Segundos;
        public bool CabeNaComunidade => BytesEstimados(Segundos) <= TETO_COMUNIDADE;
        public long BytesEstimados(float segundos) => (long)((Kbps + KBPS_SOM) * 1000L / 8 * (double)Math.Max(0f, segundos));
    }

    /// <summary>No PC, até 1080p a 8 Mbps; pra Comunidade, até 720p com a taxa que cabe nos 256 MB.</summary>
    public static Qualidade Escolher(float segundos, bool praComunidade)
    {
        int altura = Math.Min(1080, Math.Max(2, Screen.height)), kbps = 8000;
        if (praComunidade)
        {
            altura = Math.Min(720, altura);
            kbps = Math.Clamp((int)(TETO_COMUNIDADE * 0.95 * 8 / 1000 / Math.Max(1f, segundos)) - KBPS_SOM, 1000, 5000);
        }
        return new Qualidade { Altura = altura / 2 * 2, Fps = FPS, Kbps = kbps, Segundos = segundos };
    }

    public static string EstimativaMB(float segundos, bool praComunidade)
        => Math.Max(1L, Escolher(segundos, praComunidade).BytesEstimados(segundos) / 1048576L) + " MB";

    /// <summary>A qualidade do último vídeo começado.</summary>
    public static Qualidade UltimaQualidade { get; private set; } = new Qualidade { Altura = 1080, Fps = FPS, Kbps = 8000 };
    public static bool Gravando { get; private set; }
    /// <summary>Por que o último vídeo não saiu.</summary>
    public static string Recado { get; private set; } = "";
    /// <summary>O que sobrou pra limpar do último vídeo (um temporário que não apagou).</summary>
    public static string RecadoLimpeza { get; private set; } = "";

    static bool? _inverter;
    /// <summary>[Video] Inverter no .cfg: a imagem lida sai de cabeça pra baixo nesta placa.</summary>
    public static bool InverterForcado
    {
        get
        {
            if (_inverter == null)
            {
                _inverter = false;
                try
                {
                    var plugins = IL2CPPChainloader.Instance?.Plugins;
                    if (plugins != null && plugins.TryGetValue(Plugin.GUID, out PluginInfo info) && info?.Instance is BasePlugin p && p.Config != null)
                        _inverter = p.Config.Bind("Video", "Inverter", false, "true = vira a imagem lida da tela de cabeça pra baixo (vídeo ou foto saindo invertidos nesta placa).").Value;
                }
                catch (Exception e) { Plugin.Registro.LogWarning("[vídeo] config: " + e.Message); }
            }
            return _inverter.Value;
        }
    }

    /// <summary>Um .mp4 novo em ‹app›\videos com o título (sem o que o Windows não aceita em nome de arquivo).</summary>
    public static string ArquivoPara(string titulo)
    {
        string pasta = Path.Combine(Catalogo.Usuario, "BelreRen Replay", "videos");
        var sb = new StringBuilder();
        foreach (char c in Salvos.LimparTitulo(titulo)) sb.Append(Path.GetInvalidFileNameChars().Contains(c) || "<>:\"/\\|?*".IndexOf(c) >= 0 ? '_' : c);
        string nome = sb.ToString().Trim().TrimEnd('.');
        if (nome.Length == 0) nome = "replay";
        string f = Path.Combine(pasta, nome + ".mp4");
        for (int n = 2; File.Exists(f); n++) f = Path.Combine(pasta, nome + " (" + n + ").mp4");
        return f;
    }

    // ---- uma gravação ----

    static string _arquivo, _soVideo, _som;
    static Action<string, bool> _aoTerminar;
    static Process _ffmpeg;
    static Thread _escritor;
    static BlockingCollection<byte[]> _quadros;
    static readonly Queue<string> _erros = new Queue<string>();
    static RenderTexture _rt;
    static Texture2D _tex;
    static int _largura, _altura;
    static float _inicio, _teto;
    static long _escritos;
    static int _perdidos;
    static FileStream _wav;
    static long _bytesDeSom;
    static OuvidoDoVideo _ouvido;
    // O fim acontece fora da thread do jogo; o aviso volta nela, no Tick.
    static readonly ConcurrentQueue<Action> _avisos = new ConcurrentQueue<Action>();

    public static bool Comecar(string arquivo, float segundos, bool praComunidade, Action<string, bool> aoTerminar)
    {
        Recado = ""; RecadoLimpeza = "";
        if (Gravando) { Recado = "Já tem um vídeo gravando."; return false; }
        if (!Plataforma.TemVideo) { Recado = "Não achei o ffmpeg pra gravar o vídeo (instale e ponha no PATH)." + DE_NOVO; return false; }
        var q = Escolher(segundos, praComunidade);
        UltimaQualidade = q;
        _altura = q.Altura;
        _largura = Math.Max(2, (int)Math.Round(_altura * (Screen.width / (double)Math.Max(1, Screen.height))) / 2 * 2);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(arquivo));
            _arquivo = arquivo;
            _soVideo = Path.ChangeExtension(arquivo, ".video.tmp.mp4");
            _som = Path.ChangeExtension(arquivo, ".som.tmp.wav");
            // A textura lida tem a linha 0 embaixo; o ffmpeg quer a de cima primeiro.
            bool virar = !InverterForcado;
            _ffmpeg = Ffmpeg("-y -f rawvideo -pix_fmt rgba -s " + _largura + "x" + _altura + " -framerate " + FPS + " -i - "
                + (virar ? "-vf vflip " : "") + "-c:v libx264 -preset veryfast -pix_fmt yuv420p -b:v " + q.Kbps + "k -maxrate " + q.Kbps + "k -bufsize " + (2 * q.Kbps) + "k \"" + _soVideo + "\"", true);
            _quadros = new BlockingCollection<byte[]>(FPS * 2);
            var entrada = _ffmpeg.StandardInput.BaseStream;
            var fila = _quadros;
            _escritor = new Thread(() =>
            {
                try { foreach (var b in fila.GetConsumingEnumerable()) entrada.Write(b, 0, b.Length); }
                catch (Exception e) { lock (_erros) _erros.Enqueue("escrever: " + e.Message); }
                try { entrada.Close(); } catch { }
            }) { IsBackground = true, Name = "PribeTia vídeo" };
            _escritor.Start();
            _rt = new RenderTexture(_largura, _altura, 24, RenderTextureFormat.ARGB32) { hideFlags = HideFlags.HideAndDontSave };
            _tex = new Texture2D(_largura, _altura, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
            AbrirSom();
        }
        catch (Exception e)
        {
            Recado = "Não consegui começar o vídeo (" + e.Message + ")." + DE_NOVO;
            Plugin.Registro.LogWarning("[vídeo] começar: " + e);
            Desmontar(true);
            return false;
        }
        _aoTerminar = aoTerminar;
        _inicio = Time.unscaledTime;
        _teto = segundos * 1.5f + 60f;
        _escritos = 0; _perdidos = 0;
        Gravando = true;
        Plugin.Registro.LogInfo("[vídeo] gravando " + Path.GetFileName(arquivo) + ": " + _largura + "x" + _altura + ", " + FPS + " fps, " + q.Kbps
            + " kbps (~" + EstimativaMB(segundos, praComunidade) + " em " + Gravacao.Relogio(segundos) + ")" + (praComunidade ? " · pra Comunidade" : ""));
        return true;
    }

    static Process Ffmpeg(string argumentos, bool entrada)
    {
        var p = new Process
        {
            StartInfo = new ProcessStartInfo(Plataforma.Windows ? "ffmpeg.exe" : "ffmpeg", "-hide_banner -loglevel error " + (entrada ? "" : "-nostdin ") + argumentos)
            {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = entrada, RedirectStandardError = true,
            },
        };
        p.ErrorDataReceived += (_, e) => { if (!string.IsNullOrWhiteSpace(e.Data)) lock (_erros) { _erros.Enqueue(e.Data.Trim()); while (_erros.Count > 5) _erros.Dequeue(); } };
        p.Start();
        p.BeginErrorReadLine();
        return p;
    }

    // O som: um .wav de 32 bits em ponto flutuante, estéreo; o cabeçalho fecha no fim.
    static void AbrirSom()
    {
        _wav = new FileStream(_som, FileMode.Create, FileAccess.Write);
        _wav.Write(new byte[44], 0, 44);
        _bytesDeSom = 0;
        var ouvinte = UnityEngine.Object.FindObjectOfType<AudioListener>();
        if (ouvinte == null) { Plugin.Registro.LogInfo("[vídeo] sem AudioListener: o vídeo sai mudo"); return; }
        if (!ClassInjector.IsTypeRegisteredInIl2Cpp<OuvidoDoVideo>()) ClassInjector.RegisterTypeInIl2Cpp<OuvidoDoVideo>();
        _ouvido = ouvinte.gameObject.AddComponent<OuvidoDoVideo>();
    }

    internal static void Ouvir(float[] amostras, int canais)
    {
        var w = _wav;
        if (w == null || amostras == null) return;
        var b = new byte[amostras.Length / Math.Max(1, canais) * 2 * 4];
        for (int i = 0, o = 0; i + canais - 1 < amostras.Length; i += canais, o += 8)
        {
            BitConverter.TryWriteBytes(new Span<byte>(b, o, 4), amostras[i]);
            BitConverter.TryWriteBytes(new Span<byte>(b, o + 4, 4), amostras[canais > 1 ? i + 1 : i]);
        }
        lock (w) { if (_wav == null) return; w.Write(b, 0, b.Length); _bytesDeSom += b.Length; }
    }

    static void FecharSom()
    {
        var w = _wav;
        if (w == null) return;
        try { if (_ouvido != null) UnityEngine.Object.Destroy(_ouvido); } catch { }
        _ouvido = null;
        lock (w)
        {
            _wav = null;
            int taxa = AudioSettings.outputSampleRate;
            w.Position = 0;
            var c = new BinaryWriter(w);
            c.Write(Encoding.ASCII.GetBytes("RIFF")); c.Write((int)(36 + _bytesDeSom)); c.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            c.Write(16); c.Write((short)3); c.Write((short)2); c.Write(taxa); c.Write(taxa * 8); c.Write((short)8); c.Write((short)32);
            c.Write(Encoding.ASCII.GetBytes("data")); c.Write((int)_bytesDeSom);
            c.Flush();
            w.Dispose();
        }
    }

    /// <summary>No fim de cada quadro: o quadro vai pro vídeo (repetido se o jogo atrasou) e os avisos do fim voltam.</summary>
    public static void Tick()
    {
        while (_avisos.TryDequeue(out var a)) { try { a(); } catch (Exception e) { Plugin.Avisar("[vídeo] aviso do fim: " + e.Message); } }
        if (!Gravando) return;
        float passou = Time.unscaledTime - _inicio;
        if (Tocador.MenuDoJogoAberto()) { Recado = "Gravação cancelada: o Esc abriu o menu do jogo." + DE_NOVO; Terminar(false, "Esc: menu do jogo aberto", true); return; }
        if (_ffmpeg.HasExited) { Recado = "O ffmpeg parou no meio" + Ultimo() + "." + DE_NOVO; Terminar(false, "o ffmpeg parou", true); return; }
        if (passou > _teto) { Terminar(true, "passou do tempo do replay"); return; }
        // Os quadros que o relógio já pede: o mesmo repetido quando o jogo atrasou (no máximo um
        // segundo deles); com o ffmpeg dois segundos atrás, espera um pouco e, sem vaga, perde.
        long devidos = (long)(passou * FPS) + 1 - _escritos;
        if (devidos <= 0) return;
        byte[] quadro = Fotografar();
        for (long i = 0; i < devidos; i++, _escritos++)
            if (i >= FPS || !_quadros.TryAdd(quadro, 100)) _perdidos++;
    }

    // As câmeras do jogo, em ordem de profundidade, na textura; a própria do mod (a da tela de progresso) fica de fora.
    static byte[] Fotografar()
    {
        foreach (var cam in Camera.allCameras.OrderBy(c => c.depth))
        {
            if (cam == null || cam.targetTexture != null || cam.cullingMask == Ui.MascaraInterface) continue;
            cam.targetTexture = _rt;
            try { cam.Render(); } finally { cam.targetTexture = null; }
        }
        var antes = RenderTexture.active;
        RenderTexture.active = _rt;
        _tex.ReadPixels(new Rect(0, 0, _largura, _altura), 0, 0, false);
        RenderTexture.active = antes;
        var b = new byte[_largura * _altura * 4];
        Marshal.Copy(_tex.GetWritableImageData(0), b, 0, b.Length);
        return b;
    }

    static string Ultimo() { lock (_erros) return _erros.Count > 0 ? " (" + _erros.Last() + ")" : ""; }

    public static void Terminar(bool guardar, string porque) => Terminar(guardar, porque, false);

    static void Terminar(bool guardar, string porque, bool falhou)
    {
        if (!Gravando) return;
        Gravando = false;
        float segundos = _escritos / (float)FPS;
        Plugin.Registro.LogInfo("[vídeo] fim (" + porque + "): " + Gravacao.Relogio(segundos) + ", " + (_escritos - _perdidos) + " quadros" + (_perdidos > 0 ? ", " + _perdidos + " perdidos" : "")
            + (guardar ? " — fechando o .mp4" : " — o vídeo é descartado"));
        FecharSom();
        _quadros.CompleteAdding();
        var ffmpeg = _ffmpeg; var escritor = _escritor; var aoTerminar = _aoTerminar;
        string arquivo = _arquivo, soVideo = _soVideo, som = _som;
        Desmontar(false);
        Interlocked.Increment(ref _fechando);
        Task.Run(() =>
        {
            bool ok = false;
            try
            {
                escritor.Join(TimeSpan.FromSeconds(30));
                if (!ffmpeg.WaitForExit(120000)) { try { ffmpeg.Kill(); } catch { } }
                if (guardar && !falhou)
                {
                    if (ffmpeg.ExitCode != 0) Recado = "O ffmpeg não fechou o vídeo" + Ultimo() + "." + DE_NOVO;
                    else
                    {
                        var juntar = Ffmpeg("-y -i \"" + soVideo + "\" -i \"" + som + "\" -map 0:v -map 1:a -c:v copy -c:a aac -b:a " + KBPS_SOM + "k -af apad -shortest -movflags +faststart \"" + arquivo + "\"", false);
                        if (!juntar.WaitForExit(120000)) { try { juntar.Kill(); } catch { } }
                        ok = juntar.HasExited && juntar.ExitCode == 0 && File.Exists(arquivo);
                        if (!ok) Recado = "O ffmpeg não juntou o som ao vídeo" + Ultimo() + "." + DE_NOVO;
                    }
                }
            }
            catch (Exception e) { Recado = "O vídeo não fechou (" + e.Message + ")." + DE_NOVO; }
            foreach (var f in ok ? new[] { soVideo, som } : new[] { soVideo, som, arquivo })
            {
                try { if (File.Exists(f)) File.Delete(f); }
                catch { RecadoLimpeza = "Não consegui apagar " + Path.GetFileName(f) + " (apague à mão em BelreRen Replay\\videos)."; }
            }
            _avisos.Enqueue(() =>
            {
                Interlocked.Decrement(ref _fechando);
                Plugin.Registro.LogInfo(ok ? "[vídeo] pronto: " + arquivo : "[vídeo] sem vídeo (" + porque + ")" + (Recado.Length > 0 ? ": " + Recado : ""));
                aoTerminar?.Invoke(arquivo, ok);
            });
        });
    }

    static void Desmontar(bool matar)
    {
        if (matar)
        {
            try { _quadros?.CompleteAdding(); } catch { }
            try { if (_ffmpeg != null && !_ffmpeg.HasExited) _ffmpeg.Kill(); } catch { }
            FecharSom();
            foreach (var f in new[] { _soVideo, _som }) try { if (f != null && File.Exists(f)) File.Delete(f); } catch { }
        }
        try { if (_rt != null) UnityEngine.Object.Destroy(_rt); if (_tex != null) UnityEngine.Object.Destroy(_tex); } catch { }
        _rt = null; _tex = null; _ffmpeg = null; _escritor = null; _aoTerminar = null;
    }

    // ---- a fila dos vídeos da Comunidade ----

    sealed class PedidoDeVideo { public string Id, Titulo, Trecho; public float Duracao; public bool Comeca; }
    static readonly List<PedidoDeVideo> _fila = new List<PedidoDeVideo>();
    // A cópia baixada e o .mp4 do vídeo da fila em curso: vão quando o envio termina.
    static readonly List<string> _temporarios = new List<string>();
    static int _fechando;

    /// <summary>
    /// Põe o vídeo do replay publicado na fila (grava quando você sai do replay). 1: na fila;
    /// 0: sem vídeo (o servidor não guarda ou é longo demais); 2: a fila está cheia. Roda fora da
    /// thread do jogo.
    /// </summary>
    public static int PedirParaComunidade(string idPublicado, string titulo, float duracao, bool comecaNoComeco)
    {
        if (string.IsNullOrEmpty(idPublicado) || duracao > 1800.5f || !Plataforma.TemVideo) return 0;
        // Como o PUBLICAR: entra com a conta do jogo se ainda não entrou.
        if (!Comunidade.Logado) Comunidade.Entrar(Plugin.TokenDaConta, Plugin.NomeDaConta).GetAwaiter().GetResult();
        var sonda = Comunidade.SondarVideo(idPublicado, duracao).GetAwaiter().GetResult();
        if (sonda.Valor != Comunidade.VideoDoServidor.Sim)
        {
            Plugin.Registro.LogInfo("[vídeo] " + idPublicado + " fica sem vídeo: " + (sonda.Detalhe ?? sonda.Valor.ToString()));
            return 0;
        }
        lock (_fila)
        {
            if (_fila.Any(p => p.Id == idPublicado)) return 1;
            if (_fila.Count >= FILA_MAXIMA) return 2;
        }
        // O vídeo é da cópia publicada (com os nomes e o chat como foram publicados), baixada como o ASSISTIR da Comunidade.
        var baixado = Comunidade.BaixarTrecho(idPublicado).GetAwaiter().GetResult();
        if (!baixado.Ok)
        {
            Plugin.Registro.LogInfo("[vídeo] " + idPublicado + " fica sem vídeo: não baixei a cópia publicada (" + baixado.Erro + ")");
            return 0;
        }
        string trecho = Path.Combine(Path.GetTempPath(), "pribetia-comunidade-" + idPublicado + ".belreren");
        File.WriteAllBytes(trecho, baixado.Valor);
        lock (_fila)
        {
            if (_fila.Any(p => p.Id == idPublicado)) return 1;
            if (_fila.Count >= FILA_MAXIMA) return 2;
            _fila.Add(new PedidoDeVideo { Id = idPublicado, Titulo = titulo, Duracao = duracao, Comeca = comecaNoComeco, Trecho = trecho });
        }
        Plugin.Registro.LogInfo("[vídeo] na fila da Comunidade: " + idPublicado + " (\"" + Textos.Limpo(titulo, 60) + "\", " + Gravacao.Relogio(duracao) + ")");
        return 1;
    }

    /// <summary>No menu, fora de replay e com a caixa PUBLICAR fechada: o primeiro da fila abre no GRAVAR TELA pra Comunidade.</summary>
    public static void TickDaFila()
    {
        if (Gravando || Palco.Montado || Controle.Ocupado || GravarTela.Ativo || GravarTela.Pedido || !BotaoMenu.NoMenu || CaixaPublicar.Aberta) return;
        if (_fechando > 0 || GravarTela.EnviandoVideo) return;
        foreach (var f in _temporarios) try { File.Delete(f); } catch { }
        _temporarios.Clear();
        PedidoDeVideo p;
        lock (_fila) { if (_fila.Count == 0) return; p = _fila[0]; _fila.RemoveAt(0); }
        _temporarios.Add(p.Trecho);
        var s = Salvos.Listar().FirstOrDefault(x => x.PublicadoId == p.Id);
        if (s == null) { Plugin.Registro.LogWarning("[vídeo] fila: o salvo publicado como " + p.Id + " sumiu — sem vídeo"); return; }
        Plugin.Registro.LogInfo("[vídeo] fila: gravando o vídeo de \"" + Textos.Limpo(s.Titulo, 60) + "\" pra Comunidade");
        string mp4 = Path.Combine(Path.GetTempPath(), "pribetia-comunidade-" + p.Id + ".mp4");
        _temporarios.Add(mp4);
        GravarTela.PedirDaComunidade(p.Comeca);
        GravarTela.PedirVideo(mp4, p.Id);
        Controle.AbrirArquivo(p.Trecho, s.Titulo, true, null, s);
    }

    /// <summary>O momento começa no primeiro quadro da partida: pelo manifesto, ou pelo primeiro corte do trecho.</summary>
    public static bool ClipeComecaNoComecoDaPartida(Salvo s)
    {
        if (s.ComecaNoComecoDaPartida != null) return s.ComecaNoComecoDaPartida.Value;
        using var gz = new GZipStream(File.OpenRead(s.ArquivoTrecho), CompressionMode.Decompress);
        using var r = new StreamReader(gz);
        using var d = JsonDocument.Parse(r.ReadLine() ?? "{}");
        return d.RootElement.TryGetProperty("cortes", out var c) && c.GetArrayLength() > 0 && c[0][0].GetSingle() <= 0.1f;
    }
}

/// <summary>O filtro de som no AudioListener: o que o jogo toca vai pro .wav do vídeo.</summary>
public class OuvidoDoVideo : MonoBehaviour
{
    public OuvidoDoVideo(IntPtr ptr) : base(ptr) { }
    void OnAudioFilterRead(Il2CppStructArray<float> data, int channels) => GravadorDeVideo.Ouvir(data, channels);
}
