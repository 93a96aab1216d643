/*
 * Runs the example host in another process through Sessao.OutroAnfitriao with flags such as
 * --android or --simular and a script of commands, one per line (clicar, segundos, quadros,
 * digitar, tecla, tela, partida, sair), then checks the text the host prints and the files it
 * leaves in a fresh temp folder. The data folder a test prepares (dados, BepInEx/config, a partner
 * folder) is the state the host reads, and some tests run the host several times on one folder so
 * that later runs see what earlier runs left. One test instead drives TecladoDoSistema in this
 * process, against the TouchScreenKeyboard fields.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Anfitriao;
using UnityEngine;
using Xunit;

namespace PribeTia.Testes;

// O modo celular: o anfitrião de exemplo noutro processo, como Android (ou simulando no PC).
public class Celular
{
    /// <summary>
    /// Each call gives a new folder named with a GUID, so tests never share a data folder, and
    /// nothing here deletes it afterwards.
    /// </summary>
    static string NovaPasta() => Path.Combine(Path.GetTempPath(), "pribetia-testes", "celular-" + Guid.NewGuid().ToString("N"));

    static string Anfitriao(string pasta, string opcoes, string comandos) => Sessao.OutroAnfitriao(pasta, opcoes, comandos);

    /// <summary>
    /// Climbs four folders from the test binaries to reach exemplo/partida.txt, so it depends on
    /// the test output sitting that deep below the folder that holds exemplo.
    /// </summary>
    static readonly string Roteiro = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../exemplo/partida.txt"));

    // A partida de exemplo já gravada, na pasta de dados do aparelho.
    static string ComAPartida()
    {
        string pasta = NovaPasta();
        // The host looks for recorded matches under dados/BelreRen Replay/partidas, one folder per
        // match with its filme.ndjson inside.
        string partida = Path.Combine(pasta, "dados", "BelreRen Replay", "partidas", "2026-12-01_20-00-00");
        Directory.CreateDirectory(partida);
        File.Copy(Path.Combine(Partidas.Gravada(), "filme.ndjson"), Path.Combine(partida, "filme.ndjson"));
        return pasta;
    }

    [Fact]
    public void NoAndroidOTecladoDoSistemaDigitaODiagnosticoCopiaESimularNoPcMostraOCelular()
    {
        string pasta = ComAPartida();
        // Searches for the player Bruno through the system keyboard on Android, then copies the
        // diagnostics, and each step is followed by frames or seconds so the host can redraw
        // before the next click.
        string s = Anfitriao(pasta, "--android", "clicar REPLAYS\nsegundos 2\nclicar Buscar jogador\nquadros 5\n"
            + "digitar Bruno\ntecla Return\nquadros 10\ntela\nclicar DIAGNÓSTICO\nquadros 10\nclicar COPIAR\nquadros 5\ntela\nsair\n");
        Assert.Contains("teclado do sistema: aberto", s);
        Assert.Contains("texto \"1 partida achada\"", s);
        Assert.Contains("Diagnóstico copiado", s);
        Assert.Contains("sentinela: " + Path.Combine(pasta, "dados"), s);
        // A densidade de um celular: os controles saem do tamanho de um dedo.
        Assert.Contains("toque: dpi usado 420", s);
        Assert.Contains("alvo 48 dp = 77 px", s);

        string pc = Anfitriao(NovaPasta(), "--simular", "clicar REPLAYS\nsegundos 2\ntela\nsair\n");
        Assert.Contains("celular SIM", pc);
        Assert.Contains("texto \"DIAGNÓSTICO\"", pc);
    }

    [Fact]
    public void DuasQuedasGravandoDesligamOGravadorEORELIGARVoltaNoCfg()
    {
        // One folder is reused across all four runs, so each run that ends mid-recording raises
        // the count of consecutive crashes that the next run reads.
        string pasta = NovaPasta();
        // O anfitrião sai sem o jogo terminar a partida: a marca de gravando fica.
        Anfitriao(pasta, "--android", "partida " + Roteiro + "\nsegundos 3\n");
        Assert.Contains("fechou no meio de uma gravação (1ª vez seguida)", Anfitriao(pasta, "--android", "partida " + Roteiro + "\nsegundos 3\n"));
        string s = Anfitriao(pasta, "--android", "partida " + Roteiro + "\nsegundos 3\n");
        Assert.Contains("Gravador DESLIGADO (2 quedas seguidas gravando)", s);
        Assert.Contains("gravador não instalado: o jogo fechou duas vezes seguidas", s);
        // A lateral do celular não tem lugar pro RELIGAR GRAVADOR: o DIAGNÓSTICO tem o RELIGAR TUDO.
        s = Anfitriao(pasta, "--android", "clicar REPLAYS\nsegundos 2\nclicar DIAGNÓSTICO\nquadros 10\nclicar RELIGAR TUDO\nsegundos 1\nsair\n");
        Assert.Contains("RELIGAR gravador: ligado", s);
        // Re-enabling must also be written back to the BepInEx config file, not only shown on
        // screen.
        Assert.Contains("Gravador = true", File.ReadAllText(Path.Combine(pasta, "BepInEx", "config", "com.belreren.replay.cfg")));
    }

    [Fact]
    public void MandarBaixaOFilmeAnonimoEAbreOCompartilhar()
    {
        // The partner folder holds a normal copy of the match and an anonymous copy, and MANDAR is
        // expected to hand over the anonymous one.
        string pasta = NovaPasta(), parceiro = Path.Combine(pasta, "parceiro");
        Directory.CreateDirectory(parceiro);
        var filme = File.ReadAllLines(Path.Combine(Partidas.Gravada(), "filme.ndjson"));
        var cab = JsonNode.Parse(filme[0]).AsObject();
        cab["origem"] = "belreren-br";
        // The header start is set to one day ago and the origin is set, so the host lists it as a
        // partner match.
        cab["inicio"] = DateTime.UtcNow.AddDays(-1).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");
        File.WriteAllLines(Path.Combine(parceiro, "p1.ndjson"), new[] { cab.ToJsonString() }.Concat(filme.Skip(1)));
        // O anônimo: o cabeçalho marcado e os nomes trocados.
        cab["anonimo"] = true;
        cab["host"] = "Anônimo 1";
        var anonimo = filme.Skip(1).Select(l =>
        {
            if (!l.Contains("\"gente\"")) return l;
            var g = JsonNode.Parse(l).AsObject();
            int n = 0;
            foreach (var p in g["p"].AsArray()) p["nome"] = "Anônimo " + (++n);
            return g.ToJsonString();
        });
        File.WriteAllLines(Path.Combine(parceiro, "p1.anonimo.ndjson"), new[] { cab.ToJsonString() }.Concat(anonimo));

        string s = Anfitriao(pasta, "--android --parceiro \"" + parceiro + "\" --chave", "segundos 10\nclicar REPLAYS\nsegundos 6\nclicar Tripulante\nquadros 20\nclicar MANDAR\nsegundos 5\nsair\n");
        Assert.Contains("mandar p1: Pronto", s);
        Assert.Contains("[aparelho] compartilhar: Mandar a partida anônima · application/octet-stream · " + Path.Combine(pasta, "dados", "Download"), s);
        var baixado = Directory.GetFiles(Path.Combine(pasta, "dados", "Download")).Single();
        Assert.Equal("Anônimo 1", JsonNode.Parse(File.ReadLines(baixado).First())["host"].GetValue<string>());
        Assert.DoesNotContain("\"Bruno\"", File.ReadAllText(baixado));
        string livro = Path.Combine(pasta, "dados", "BelreRen Replay", "mandados.json");
        Assert.Contains("content://media/external/downloads/" + Uri.EscapeDataString(Path.GetFileName(baixado)), File.ReadAllText(livro));

        // Noutra vez do jogo, passadas as 2 h, a lista aberta apaga a cópia dos Downloads.
        var mandados = JsonNode.Parse(File.ReadAllText(livro)).AsObject();
        foreach (var k in mandados.Select(kv => kv.Key).ToList()) mandados[k] = DateTime.UtcNow.AddHours(-3).ToString("o");
        File.WriteAllText(livro, mandados.ToJsonString());
        Anfitriao(pasta, "--android", "clicar REPLAYS\nsegundos 1\nsair\n");
        Assert.False(File.Exists(baixado));
        Assert.DoesNotContain("downloads/", File.ReadAllText(livro));
    }

    [Fact]
    public void OTecladoDoSistemaAbertoProntoEFechado()
    {
        // Sessao.Ligar runs before a Camada or field is made, because both need the session set
        // up.
        Sessao.Ligar();
        var campo = new Camada("teste", 1).NovoCampo();
        TecladoDoSistema.Abrir(campo, "ab", "<b>Nome</b>", 10);
        Assert.Equal(TecladoDoSistema.Situacao.Aberto, TecladoDoSistema.Estado());
        TouchScreenKeyboard.Aberto.text = "abc";
        Assert.True(TecladoDoSistema.Ler(out string texto));
        Assert.Equal("abc", texto);
        TouchScreenKeyboard.Aberto.status = TouchScreenKeyboard.Status.Done;
        Assert.Equal(TecladoDoSistema.Situacao.Pronto, TecladoDoSistema.Estado());
        // Status goes back to Visible before active is cleared, so the Fechado result can only
        // come from active being false and not from Done.
        TouchScreenKeyboard.Aberto.status = TouchScreenKeyboard.Status.Visible;
        TouchScreenKeyboard.Aberto.active = false;
        Assert.Equal(TecladoDoSistema.Situacao.Fechado, TecladoDoSistema.Estado());
        TecladoDoSistema.Fechar();
        // After Fechar there is no keyboard left to read, so Ler reports false.
        Assert.False(TecladoDoSistema.Ler(out _));
    }

    [Fact]
    public void NoAndroidOExportarDoEditorGravaPeloAppESalvaEmFilmes()
    {
        string pasta = ComAPartida();
        // The export gets 38 seconds before the screen is dumped, and COMPARTILHAR is clicked only
        // after that dump.
        string s = Anfitriao(pasta, "--android", "clicar REPLAYS\nsegundos 2\nclicar Tripulante\nquadros 20\nclicar ASSISTIR\nsegundos 1\n"
            + "clicar ASSISTIR\nsegundos 6\nclicar EDITAR\nsegundos 1\nclicar EXPORTAR\nsegundos 38\ntela\nclicar COMPARTILHAR\nquadros 5\nsair\n");
        // A etapa Salvo do exportar: o editor mostra VÍDEO SALVO com o recado do app.
        Assert.Contains("texto \"VÍDEO SALVO\"", s);
        Assert.Contains("Salvo em Filmes/BelreRen Replay/replay editado.mp4", s);
        string video = Path.Combine(pasta, "dados", "Movies", "BelreRen Replay", "replay editado.mp4");
        Assert.True(File.Exists(video));
        // COMPARTILHAR, depois do fim do exportar, manda o vídeo que ficou.
        Assert.Contains("[aparelho] compartilhar: Compartilhar vídeo · video/mp4 · " + video, s);
    }
}
