using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace PribeTia.Testes;

public class RegrasDoCorte
{
    static readonly float[] Grade = Enumerable.Range(0, 301).Select(i => i / 10f).ToArray();
    static readonly List<float[]> Origem = new List<float[]> { new[] { 0f, 30f } };
    static string Relogio(float t) => t.ToString("0.0");

    [Fact]
    public void ABordaFicaNaOrigemNoMinimoENoTeto()
    {
        // O começo arrastado além do fim leva o corte inteiro, com o mesmo tamanho.
        var cortes = new List<float[]> { new[] { 10f, 12f } };
        Assert.StartsWith("TERMINA foi pra", BordasDoCorte.Definir(cortes, 0, true, 13f, Grade, Origem, 180f, Relogio));
        Assert.Equal(new[] { 13f, 15f }, cortes[0]);
        // O fim a menos de meio segundo do começo para no mínimo; fora da origem, na borda dela.
        Assert.Null(BordasDoCorte.Definir(cortes, 0, false, 13.2f, Grade, Origem, 180f, Relogio));
        Assert.Equal(13.5f, cortes[0][1], 3);
        BordasDoCorte.Definir(cortes, 0, false, 99f, Grade, Origem, 180f, Relogio);
        Assert.Equal(30f, cortes[0][1]);
        // Crescendo além do teto, a outra borda do corte vem pra dentro até a soma caber; sem lugar
        // nem pro mínimo, a borda que mexeu volta.
        var dois = new List<float[]> { new[] { 0f, 5f }, new[] { 20f, 22f } };
        Assert.Contains("Um momento vai até", BordasDoCorte.Definir(dois, 1, false, 28f, Grade, Origem, 10f, Relogio));
        Assert.Equal(new[] { 23f, 28f }, dois[1].Select(v => (float)Math.Round(v, 2)));
        var cheio = new List<float[]> { new[] { 0f, 10f }, new[] { 20f, 22f } };
        BordasDoCorte.Definir(cheio, 1, false, 28f, Grade, Origem, 10f, Relogio);
        Assert.Equal(new[] { 20f, 22f }, cheio[1]);
    }

    [Fact]
    public void APegaGrudaNoEventoPertoENoQuadro()
    {
        var eventos = new List<float> { 5.55f };
        Func<float, float> x = t => t * 100f;
        // A 5 px do evento, a entrada cai no quadro de trás dele e a saída no da frente.
        Assert.Equal(5.5f, AlcasDoCorte.Prender(5.6f, true, Grade, eventos, x, 560f, true, out float ev), 3);
        Assert.Equal(5.55f, ev);
        Assert.Equal(5.6f, AlcasDoCorte.Prender(5.6f, false, Grade, eventos, x, 560f, true, out _), 3);
        // Longe dele, ou sem ímã, o quadro mais perto do ponteiro.
        Assert.Equal(6.1f, AlcasDoCorte.Prender(6.12f, true, Grade, eventos, x, 612f, true, out ev), 3);
        Assert.Equal(-1f, ev);
        Assert.Equal(5.6f, AlcasDoCorte.Prender(5.6f, true, Grade, eventos, x, 560f, false, out _), 3);
        // Meio segundo da outra alça, e o teto da união dos cortes.
        Assert.Equal(9.5f, AlcasDoCorte.Limitar(9.8f, true, 10f, 0f, 30f, Grade), 3);
        var cortes = new List<float[]> { new[] { 0f, 5f }, new[] { 10f, 12f } };
        Assert.Equal(15f, AlcasDoCorte.PrenderNoTeto(cortes, 1, false, 20f, 10f), 2);
        Assert.Equal(11f, AlcasDoCorte.PrenderNoTeto(cortes, 1, false, 11f, 10f));
    }

    [Fact]
    public void OProjetoDoEditorDesfazRefazEVoltaDoJson()
    {
        var ed = new EdicaoEd(ProjetoEd.Novo("partida", 30f, 0f, 20f));
        Assert.True(ed.Dividir(8f));
        Assert.True(ed.Velocidade(1, 2f));
        Assert.Equal(2, ed.P.Clipes.Count);
        Assert.True(ed.Desfazer());
        Assert.Equal(1f, ed.P.Clipes[1].Vel);
        Assert.True(ed.Desfazer());
        Assert.Single(ed.P.Clipes);
        Assert.True(ed.Refazer());
        Assert.Equal(8f, ed.P.Clipes[0].Fim);
        Assert.False(ed.Refazer() && ed.Refazer());

        ed.Renomear("Meu corte");
        var lido = ProjetoEd.DeJson(ed.P.ParaJson());
        Assert.Equal("Meu corte", lido.Nome);
        Assert.Equal(new[] { 8f, 20f }, new[] { lido.Clipes[1].Ini, lido.Clipes[1].Fim });
        // Um clipe ruim recusa o projeto inteiro.
        lido.Clipes[0].Vel = 40f;
        Assert.Null(ProjetoEd.DeJson(lido.ParaJson()));
    }
}
