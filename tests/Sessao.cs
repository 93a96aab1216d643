using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Anfitriao;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using UnityEngine;

namespace PribeTia.Testes;

// O jogo simulado com o mod carregado, como o anfitrião de exemplo faz; um por processo de teste,
// porque o mod guarda o estado em classes estáticas.
public static class Sessao
{
    static bool _ligada;
    public static string PastaDoParceiro, PastaDoJogo, Usuario, RegistroDoExplorador, CertificadoDaComunidade, UrlDaComunidade;
    public static Microsoft.AspNetCore.Builder.WebApplication ServidorDaComunidade;
    public static readonly List<string> Log = new List<string>();
    /// <summary>O log até o mod carregar e o menu rodar.</summary>
    public static List<string> LogDoInicio = new List<string>();

    sealed class Ouvinte : ILogListener
    {
        public LogLevel LogLevelFilter => LogLevel.All;
        public void LogEvent(object sender, LogEventArgs e) { lock (Log) Log.Add(e.Level + " " + e.Data); }
        public void Dispose() { }
    }

    // A pasta do usuário vem antes de qualquer teste: o mod guarda a primeira que vê.
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Pastas()
    {
        // O certificado da Comunidade fica na pasta do usuário de verdade (certificado.sh).
        CertificadoDaComunidade = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".pribetia-comunidade");
        string raiz = Path.Combine(Path.GetTempPath(), "pribetia-testes", "sessao-" + Guid.NewGuid().ToString("N"));
        PastaDoJogo = Path.Combine(raiz, "jogo");
        Usuario = Path.Combine(raiz, "usuario");
        Directory.CreateDirectory(Usuario);
        Environment.SetEnvironmentVariable("HOME", Usuario);
        RegistroDoExplorador = Path.Combine(raiz, "explorador.txt");
        // O mod do servidor parceiro (stand-in) com a pasta de partidas dele e a chave colada.
        PastaDoParceiro = Path.Combine(raiz, "parceiro");
        Directory.CreateDirectory(PastaDoParceiro);
        Environment.SetEnvironmentVariable("BELREREN_SERVIDOR_PASTA", PastaDoParceiro);
        Environment.SetEnvironmentVariable("BELREREN_SERVIDOR_CHAVE", "colada");
        Environment.SetEnvironmentVariable("EXPLORADOR_REGISTRO", RegistroDoExplorador);
        string explorador = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs/explorador"));
        Environment.SetEnvironmentVariable("PATH", explorador + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
    }

    public static void Ligar()
    {
        if (_ligada) return;
        _ligada = true;
        BepInEx.Logging.Logger.Listeners.Add(new Ouvinte());
        Anfitriao.Tela.Tamanho(1920, 1080);
        Jogo.Iniciar(PastaDoJogo, "Ana");
        // A Comunidade numa porta livre deste computador; o stand-in só entra no ar com Comunidade().
        var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        l.Start();
        _porta = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        UrlDaComunidade = "https://localhost:" + _porta;
        // A régua da câmera (J22) só lê o .cfg no primeiro replay: fica ligada na sessão toda.
        Directory.CreateDirectory(BepInEx.Paths.ConfigPath);
        File.WriteAllText(Path.Combine(BepInEx.Paths.ConfigPath, "com.belreren.replay.cfg"),
            "[Camera]\nMedirCamera = true\n[Comunidade]\nUrl = " + UrlDaComunidade + "\n");
        System.Reflection.Assembly.Load("BelreRenServidor");
        IL2CPPChainloader.Iniciar().Carregar(typeof(Plugin).Assembly);
        Motor.Quadros(30);
        lock (Log) LogDoInicio = Log.ToList();
    }

    static int _porta;

    /// <summary>O stand-in da Comunidade no ar (a conta "Ana" é admin); precisa do certificado de
    /// certificado.sh. Só os testes da Comunidade o ligam.</summary>
    public static void Comunidade()
    {
        Ligar();
        if (ServidorDaComunidade != null) return;
        ServidorDaComunidade = global::Comunidade.Servidor.Montar(_porta, "Ana", CertificadoDaComunidade);
        ServidorDaComunidade.StartAsync().GetAwaiter().GetResult();
    }

    public static string PastaDoMod { get { Ligar(); return Path.Combine(Usuario, "BelreRen Replay"); } }

    public static List<Anfitriao.Tela.Peca> Textos() => Anfitriao.Tela.Descrever().Where(p => p.Tipo == "texto").ToList();
    public static bool Mostra(string texto) => Textos().Any(t => t.Texto.Contains(texto, StringComparison.OrdinalIgnoreCase));

    public static void Clicar(float x, float y)
    {
        Anfitriao.Entrada.MoverMouseDeCima(x, y);
        Anfitriao.Entrada.ApertarBotao(0);
        Anfitriao.Entrada.SoltarBotao(0);
        Motor.Quadros(3);
    }

    // O mouse sobre a linha mostra os botões dela.
    public static void Passar(string linha)
    {
        var r = Textos().First(t => t.Texto == linha).Retangulo;
        Anfitriao.Entrada.MoverMouseDeCima(r.center.x, r.center.y);
        Motor.Quadros(3);
    }

    // Aperta em (x1,y1), leva o mouse até (x2,y2) em 10 quadros e solta.
    public static void Arrastar(float x1, float y1, float x2, float y2)
    {
        Anfitriao.Entrada.MoverMouseDeCima(x1, y1);
        Motor.Quadro();
        Anfitriao.Entrada.ApertarBotao(0);
        Motor.Quadro();
        for (int i = 1; i <= 10; i++) { Anfitriao.Entrada.MoverMouseDeCima(x1 + (x2 - x1) * i / 10f, y1 + (y2 - y1) * i / 10f); Motor.Quadro(); }
        Anfitriao.Entrada.SoltarBotao(0);
        Motor.Quadros(3);
    }

    public static void Clicar(string texto)
    {
        var t = Textos();
        var alvo = t.LastOrDefault(p => string.Equals(p.Texto.Trim(), texto, StringComparison.OrdinalIgnoreCase))
            ?? t.LastOrDefault(p => p.Texto.Trim().StartsWith(texto, StringComparison.OrdinalIgnoreCase))
            ?? t.LastOrDefault(p => p.Texto.Contains(texto, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException("nenhum texto \"" + texto + "\" na tela: " + string.Join(" | ", t.Select(p => p.Texto)));
        Clicar(alvo.Retangulo.center.x, alvo.Retangulo.center.y);
    }

    // A lista de replays aberta do zero, na aba pedida.
    public static void AbrirNaAba(string aba)
    {
        Ligar();
        if (TelaLista.Aberta) TelaLista.Fechar();
        Motor.Quadros(2);
        Clicar("REPLAYS");
        Motor.Quadros(5);
        Clicar(aba);
        // A lista lê o disco de novo: o que um teste anterior apagou sai dela.
        Partidas.Reler();
        Motor.Quadros(5);
    }

    // A partida da linha com este texto aberta pela lista, como o usuário: a linha, ASSISTIR e a
    // confirmação; volta com o palco montado e a tela de carregamento fora.
    public static void Assistir(string linha)
    {
        if (Palco.Montado) SairDoReplay();
        AbrirNaAba("HISTÓRICO");
        Esperar(() => Mostra(linha));
        Clicar(linha);
        Clicar("ASSISTIR");
        Esperar(() => false, 1);
        Clicar("ASSISTIR");
        if (!Esperar(() => Palco.Montado && Tocador.Tocando && !Carregando.Visivel, 20))
            throw new InvalidOperationException("o replay não abriu: " + string.Join(" | ", Textos().Select(p => p.Texto)));
    }

    // O botão REPLAY, no alto à direita (o de texto: o ícone não está no repositório).
    public static void BotaoReplay() => Clicar("REPLAY");

    // Sai do replay pelo SAIR DO REPLAY das opções.
    public static void SairDoReplay()
    {
        // No GRAVAR TELA não há interface do mod: sai como o SAIR do cartão do fim.
        if (GravarTela.Ativo) Palco.Sair();
        else
        {
            if (!Mostra("SAIR DO REPLAY")) BotaoReplay();
            Clicar("SAIR DO REPLAY");
        }
        if (!Esperar(() => !Palco.Montado && Tocador.G == null && Mostra("REPLAYS")))
            throw new InvalidOperationException("o replay não fechou");
    }

    // O anfitrião de exemplo noutro processo, com os comandos na entrada; devolve o que ele escreveu.
    public static string OutroAnfitriao(string pasta, string opcoes, string comandos)
    {
        string dll = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../exemplo/bin/Debug/net10.0/exemplo.dll"));
        var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("dotnet", "\"" + dll + "\" --pasta \"" + pasta + "\" " + opcoes)
        { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false });
        p.StandardInput.Write(comandos);
        p.StandardInput.Close();
        string saida = p.StandardOutput.ReadToEnd();
        p.WaitForExit(120000);
        return saida;
    }

    public static void Tecla(KeyCode k) { Anfitriao.Entrada.ApertarTecla(k); Anfitriao.Entrada.SoltarTecla(k); Motor.Quadros(2); }

    // Espera (rodando quadros) até a condição valer: no máximo s segundos de jogo e também de relógio,
    // pro que anda noutra linha (o download, o parceiro) ter o tempo dele.
    public static bool Esperar(Func<bool> condicao, float s = 10f)
    {
        var relogio = System.Diagnostics.Stopwatch.StartNew();
        for (int i = 0; i < s * 60 || relogio.Elapsed.TotalSeconds < s; i++)
        {
            if (condicao()) return true;
            Motor.Quadro();
            System.Threading.Thread.Sleep(i < s * 60 ? 1 : 16);
        }
        return condicao();
    }

    public static bool NoLog(string trecho) { lock (Log) return Log.Any(l => l.Contains(trecho)); }
}
