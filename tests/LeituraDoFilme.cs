/*
 * Loads the hand-written recording and a two-line one. It checks players, options, positions
 * interpolated between frames, the order of events, and the fallback name given to a player who
 * appears only in frames.
 */
using System.Linq;
using Xunit;

namespace PribeTia.Testes;

public class LeituraDoFilme
{
    [Fact]
    public void LeJogadoresPosicoesEAtosDoFilme()
    {
        var g = Gravacao.Carregar(Filmes.Pasta("2026-12-01_20-00-00", Filmes.Partida));

        Assert.Equal(2, g.MapId);
        Assert.Equal(0, g.Eu);
        Assert.Equal(new[] { "Ana", "Bruno", "Céu" }, g.Gente.Values.Select(p => p.Nome));
        Assert.True(g.Gente[1].Imp);
        Assert.Equal("Scientist", g.Gente[2].Papel);
        Assert.Equal(30f, g.Opcoes["KillCooldown"]);
        // A posição anda entre os quadros: no meio do caminho de 1,00 para 2,00.
        Assert.True(g.PosicaoEm(0, 1.5f, out float x, out float y));
        Assert.Equal(1.5f, x, 2);
        Assert.Equal(0f, y, 2);
        // Events come out in time order, so the meeting end at 3.5 comes before the ejection at 4.
        Assert.Equal(new[] { TipoAto.Kill, TipoAto.ReuniaoOn, TipoAto.Fala, TipoAto.Voto, TipoAto.ReuniaoOff, TipoAto.Ejetado },
            g.Atos.Select(a => a.Tipo));
        var kill = g.Atos[0];
        Assert.Equal((1, 2), (kill.A, kill.B));
        // The speech event, third in the list, carries the in-meeting flag.
        Assert.True(g.Atos[2].NaReuniao);
    }

    [Fact]
    public void QuemSoApareceNosQuadrosGanhaNomeProvisorio()
    {
        var g = Gravacao.CarregarLinhas(new[] { "{\"e\":\"cabecalho\",\"mapId\":0}", "{\"t\":0,\"q\":[[7,0,0,0,-1]]}" }, "x");
        // Index 7 appears only in a frame, with no player list entry, so it gets the fallback name
        // built from its index.
        Assert.Equal("jogador 7", g.Gente[7].Nome);
    }
}
