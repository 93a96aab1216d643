/*
 * Tests screen recording from the history tab, export from the editor, and the file-naming and
 * bitrate choices of GravadorDeVideo. Each recording or export is checked by asking ffprobe for
 * the mp4's length, which must match the 33 s sample match, so ffprobe has to be reachable by
 * name. Each test clears the videos folder before producing a file, so exactly one file is
 * expected, and cancelling with Esc must leave none. The screen is shrunk for each test and
 * restored on dispose.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using Anfitriao;
using UnityEngine;
using Xunit;

namespace PribeTia.Testes;

// Numa tela de 960×540, pra o vídeo de 540p gravar depressa.
public class Video : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test and disposes it afterwards, so each test runs at
    /// 960×540 and the screen returns to 1920×1080 even when an assertion fails.
    /// </summary>
    public Video() { Sessao.Ligar(); Anfitriao.Tela.Tamanho(960, 540); }
    public void Dispose() => Anfitriao.Tela.Tamanho(1920, 1080);

    static string PastaVideos => Path.Combine(Sessao.PastaDoMod, "videos");

    static double Duracao(string mp4)
    {
        // csv=p=0 prints just the number. The output is read to the end before WaitForExit so that
        // a full pipe can't block ffprobe, and it is parsed with the invariant culture because of
        // its dot.
        using var p = Process.Start(new ProcessStartInfo("ffprobe", "-v error -show_entries format=duration -of csv=p=0 \"" + mp4 + "\"") { RedirectStandardOutput = true });
        string s = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return double.Parse(s.Trim(), CultureInfo.InvariantCulture);
    }

    static void GravarTelaDoHistorico()
    {
        // Starts from the cached match with no videos folder, so Single later finds only this
        // recording; the two GRAVAR TELA clicks are one second apart.
        Partidas.Limpar();
        Partidas.Gravada();
        if (Directory.Exists(PastaVideos)) Directory.Delete(PastaVideos, true);
        Sessao.AbrirNaAba("HISTÓRICO");
        Sessao.Esperar(() => Sessao.Mostra("Tripulante"));
        Sessao.Passar("Tripulante");
        Sessao.Clicar("GRAVAR TELA");
        Sessao.Esperar(() => false, 1);
        Sessao.Clicar("GRAVAR TELA");
    }

    [Fact]
    public void GravarTelaNoHistoricoDeixaOMp4DaPartidaInteira()
    {
        var relogio = Stopwatch.StartNew();
        GravarTelaDoHistorico();
        Assert.True(Sessao.Esperar(() => Sessao.Mostra("Vídeo salvo em"), 120));
        var mp4 = Directory.GetFiles(PastaVideos).Single();
        Assert.EndsWith(".mp4", mp4);
        // A 32.5–33.5 s window holds the whole 33 s match, with half a second of slack either way.
        Assert.InRange(Duracao(mp4), 32.5, 33.5);
        Console.WriteLine("VIDEO " + relogio.Elapsed);
        Sessao.Clicar("SAIR");
        Assert.True(Sessao.Esperar(() => !Palco.Montado));
    }

    [Fact]
    public void EscNoMeioCancelaEApagaOVideo()
    {
        GravarTelaDoHistorico();
        // Waits up to 20 s for recording to start, records three seconds, then presses Esc. The
        // partial file must be removed, and the game menu that Esc opened is closed by hand.
        Assert.True(Sessao.Esperar(() => GravadorDeVideo.Gravando, 20));
        Motor.Segundos(3);
        Sessao.Tecla(KeyCode.Escape);
        Assert.True(Sessao.Esperar(() => !GravadorDeVideo.Gravando && GravarTela.RecadoRuim));
        Assert.StartsWith("Gravação cancelada: o Esc abriu o menu do jogo.", GravarTela.RecadoVideo);
        Assert.True(Sessao.Esperar(() => Directory.GetFiles(PastaVideos).Length == 0));
        DestroyableSingleton<HudManager>.Instance.GameMenu.Close();
        Sessao.SairDoReplay();
    }

    [Fact]
    public void OEditorExportaOMp4EAbrePasta()
    {
        Partidas.Limpar();
        Partidas.Gravada();
        foreach (var d in new[] { PastaVideos, Path.Combine(Sessao.PastaDoMod, "edicoes") })
            if (Directory.Exists(d)) Directory.Delete(d, true);
        Sessao.Assistir("Tripulante");
        Sessao.Tecla(KeyCode.Space);
        Sessao.Clicar("EDITAR");
        // O Esc no meio cancela o exportar e não deixa o menu do jogo aberto.
        Sessao.Clicar("EXPORTAR");
        Motor.Quadros(30);
        Sessao.Tecla(KeyCode.Escape);
        Assert.True(Sessao.Esperar(() => Sessao.NoLog("[editor] exportar: Exportação cancelada.")));
        Assert.False(Tocador.MenuDoJogoAberto());
        // Nem o Esc que fecha um painel do editor.
        Sessao.Clicar("SEM NOME");
        Sessao.Tecla(KeyCode.Escape);
        Assert.True(Sessao.NoLog("Esc era do replay (editor: Esc fechou o painel)"));
        Sessao.Clicar("EXPORTAR");
        Assert.True(Sessao.Esperar(() => Sessao.Mostra("VÍDEO SALVO"), 120));
        var mp4 = Directory.GetFiles(PastaVideos).Single();
        Assert.InRange(Duracao(mp4), 32.5, 33.5);
        // The explorer log is deleted first so the wait sees only what ABRIR PASTA writes, and
        // that text must name the exported file.
        if (File.Exists(Sessao.RegistroDoExplorador)) File.Delete(Sessao.RegistroDoExplorador);
        Sessao.Clicar("ABRIR PASTA");
        Assert.True(Sessao.Esperar(() => File.Exists(Sessao.RegistroDoExplorador) && File.ReadAllText(Sessao.RegistroDoExplorador).Length > 0));
        Assert.Contains(mp4, File.ReadAllText(Sessao.RegistroDoExplorador));
        // O ícone de voltar, no alto à esquerda, fecha o editor.
        float u = Camada.H / 720f;
        // 118u / Camada.H × Screen.height equals 118 × Screen.height / 720, so at 540 high the
        // click lands at x 88.5, y 21.
        Sessao.Clicar(118f * u / Camada.H * Screen.height, 28f * u / Camada.H * Screen.height);
        Assert.False(TelaEditor.Aberto);
        Sessao.SairDoReplay();
    }

    [Fact]
    public void ONomeDoArquivoEATaxaQueCabeNaComunidade()
    {
        Directory.CreateDirectory(PastaVideos);
        string a = GravadorDeVideo.ArquivoPara("Kill: Bruno/Céu?");
        // The ':', '/' and '?' each become '_', and when the name is already taken, " (2)" is
        // added before .mp4.
        Assert.Equal(Path.Combine(PastaVideos, "Kill_ Bruno_Céu_.mp4"), a);
        File.WriteAllText(a, "");
        Assert.Equal(Path.Combine(PastaVideos, "Kill_ Bruno_Céu_ (2).mp4"), GravadorDeVideo.ArquivoPara("Kill: Bruno/Céu?"));
        File.Delete(a);

        // Pra Comunidade, a taxa desce até o vídeo caber nos 256 MB; longo demais, nem no piso cabe.
        var dezMin = GravadorDeVideo.Escolher(600f, true);
        Assert.Equal(540, dezMin.Altura);
        Assert.True(dezMin.CabeNaComunidade);
        Assert.InRange(dezMin.BytesEstimados(600f), 200L << 20, 256L << 20);
        Assert.False(GravadorDeVideo.Escolher(3600f, true).CabeNaComunidade);
        Assert.Equal(8000, GravadorDeVideo.Escolher(3600f, false).Kbps);
        Assert.Equal("32 MB", GravadorDeVideo.EstimativaMB(33f, false));
    }
}
