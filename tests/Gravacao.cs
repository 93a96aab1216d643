/*
 * Plays the example script as an online match and as a local match, then loads the folder the
 * recorder wrote and checks the players, cosmetics, interpolated positions, event order, votes,
 * vents, sabotages and result. Jogar is the shared driver. It remembers which match folders
 * already exist, plays, ends the recording with F9 and returns the single new folder. A separate
 * test builds one player object and checks how each state maps to the frame flag bits.
 */
using System;
using System.IO;
using System.Linq;
using Anfitriao;
using UnityEngine;
using Xunit;

namespace PribeTia.Testes;

public class GravacaoDaPartida
{
    /// <summary>
    /// The script path is resolved four levels up from the test binaries' folder.
    /// </summary>
    internal static readonly string Roteiro = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../exemplo/partida.txt"));

    internal static string Jogar()
    {
        // Folders that already exist are remembered, so Except leaves only the new one; a missing
        // folder counts as none.
        var antes = Directory.Exists(Partidas.Pasta) ? Directory.GetDirectories(Partidas.Pasta) : new string[0];
        Jogo.JogarPartida(Roteiro);
        Motor.Quadros(3);
        // Recording must already be running three frames after the match starts. After 6 s, F9
        // stops it, with up to 40 s allowed for the recorder to finish.
        Assert.True(Gravador.Gravando);
        Motor.Segundos(6);
        Sessao.Tecla(KeyCode.F9);
        Assert.True(Sessao.Esperar(() => !Gravador.Gravando, 40));
        return Directory.GetDirectories(Partidas.Pasta).Except(antes).Single();
    }

    [Fact]
    public void APartidaOnlineViraUmFilmeQueAGravacaoLe()
    {
        Sessao.Ligar();
        if (TelaLista.Aberta) TelaLista.Fechar();
        Partidas.Limpar();
        string pasta = Jogar();
        var g = Gravacao.Carregar(pasta);

        Assert.Equal(2, g.MapId);
        Assert.Equal(0, g.Eu);
        Assert.Equal("Bruno", g.Host);
        Assert.Equal(new[] { "Ana", "Bruno", "Céu", "Dani", "Edu", "Fábio" }, g.Gente.Values.Select(p => p.Nome));
        Assert.Equal("Phantom", g.Gente[5].Papel);
        Assert.True(g.Gente[1].Imp);
        Assert.Equal("hat_bone", g.Gente[0].Chapeu);
        Assert.Equal(12, g.Gente[0].Nivel);
        // Bruno anda de (4,0) a (2,1) entre 0 e 3 s.
        Assert.True(g.PosicaoEm(1, 1.5f, out float x, out float y));
        Assert.Equal(3f, x, 1);
        Assert.Equal(0.5f, y, 1);
        // Every stored time must already sit on a tenth of a second, within three decimal places.
        Assert.All(g.T, t => Assert.Equal(Math.Round(t, 1), t, 3));
        var atos = g.Atos.Select(a => (a.Tipo, a.A)).ToList();
        // The expected order includes two shapeshift events from player 3 and votes from players
        // 0, 4, 1 and 3, with the ejection recorded before the meeting ends.
        Assert.Equal(new[] { (TipoAto.Kill, 1), (TipoAto.Metamorfo, 3), (TipoAto.Metamorfo, 3), (TipoAto.ReuniaoOn, 0), (TipoAto.Fala, 0), (TipoAto.Fala, 1),
            (TipoAto.Voto, 0), (TipoAto.Voto, 4), (TipoAto.Voto, 1), (TipoAto.Voto, 3), (TipoAto.Ejetado, 1), (TipoAto.ReuniaoOff, -1) }, atos);
        // The first event is the kill, and its B is the victim, player 2.
        Assert.Equal(2, g.Atos[0].B);
        Assert.Equal(1, g.Votacoes.Single().Ejetado);
        Assert.Equal(3, g.Dutos.Count);
        Assert.Equal(1, g.Dutos[1].X);
        Assert.Equal("Electrical", g.Sabotagens.Single().Texto);
        Assert.Equal(1, g.Sabotagens.Single().A);
        Assert.Equal(2, g.TarefasFeitas.Count);
        Assert.Equal("Phantom:sumir", g.Habilidades[0].Texto);
        Assert.Single(g.KillsBloqueadas);
        Assert.Single(g.Assombros);
        Assert.Equal("Marcador 1", g.Marcadores.Single().Texto);
        Assert.True(g.Terminou);
        Assert.Equal(new[] { 0, 2, 4 }, g.Resultado.Vencedores);
        Assert.True(g.Resultado.Eu);

        // Uma segunda partida é uma segunda pasta.
        string outra = Jogar();
        // The second match must land in a different folder from the first.
        Assert.NotEqual(pasta, outra);
    }

    [Fact]
    public void APartidaLocalGravaEDepoisDeUmReplayALimpezaDeRoupasPula()
    {
        // A replay is watched and closed first, so the match below starts after a replay.
        Partidas.Gravada();
        Sessao.Assistir("Tripulante");
        Sessao.SairDoReplay();
        string local = Path.Combine(Path.GetTempPath(), "pribetia-testes", "local-" + Guid.NewGuid().ToString("N") + ".txt");
        // A first line of "local" added to the script makes it run as a local game.
        File.WriteAllText(local, "local\n" + File.ReadAllText(Roteiro));
        var antes = Directory.GetDirectories(Partidas.Pasta);
        Jogo.JogarPartida(local);
        Motor.Quadros(3);
        Assert.Equal(NetworkModes.LocalGame, AmongUsClient.Instance.NetworkMode);
        Assert.True(Gravador.Gravando);
        // O jogo limpa as roupas no começo da partida; depois de um replay o mod pula a limpeza.
        Assert.Equal(0, ShipStatus.Instance.CosmeticsCache.Limpezas);
        // The skipped cleanup must also be written to the log.
        Assert.True(Sessao.NoLog("limpeza de roupas do jogo PULADA"));
        Assert.True(Sessao.Esperar(() => !Gravador.Gravando, 40));
        var pasta = Directory.GetDirectories(Partidas.Pasta).Except(antes).Single();
        // Rede, read back from the recorded folder, marks the match as local.
        Assert.Equal("local", Gravacao.Carregar(pasta).Rede);
    }

    [Fact]
    public void AsMarcasDoQuadro()
    {
        Sessao.Ligar();
        var pc = Jogo.CriarJogador();
        pc.Data = new NetworkedPlayerInfo();
        // A fresh player with new player info sets no flags.
        Assert.Equal(0, Gravador.Flags(pc));
        pc.cosmetics.FlipX = true;
        pc.Data.IsDead = true;
        pc.shapeshifting = true;
        // Flipped, dead and shapeshifting combine by OR into one value.
        Assert.Equal(Gravacao.F_VIRADO | Gravacao.F_MORTO | Gravacao.F_TRANSFORMADO, Gravador.Flags(pc));
        // No duto não conta como invisível.
        pc.EnterVent(1);
        // Entering the vent adds F_DUTO to the three flags already set.
        Assert.Equal(Gravacao.F_VIRADO | Gravacao.F_MORTO | Gravacao.F_TRANSFORMADO | Gravacao.F_DUTO, Gravador.Flags(pc));
        pc.ExitVent(1);
        pc.Visible = false;
        // Only the invisible bit is checked, using a mask, after the vent is left and Visible is
        // set to false.
        Assert.True((Gravador.Flags(pc) & Gravacao.F_INVISIVEL) != 0);
        // The player created for this test is destroyed afterwards.
        UnityEngine.Object.Destroy(pc.gameObject);
    }
}
