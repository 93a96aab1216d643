using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Anfitriao;
using UnityEngine;
using Xunit;

namespace PribeTia.Testes;

public class Bonecos
{
    static string Pasta => Path.Combine(Sessao.PastaDoMod, "bonecos");

    static void Fotografar()
    {
        Sessao.BotaoReplay();
        Sessao.Clicar("FOTO DOS BONECOS");
        Assert.True(Sessao.Esperar(() => !ExportaBonecos.Ocupado, 240));
    }

    [Fact]
    public void FotoDosBonecosGravaUmPngPorJogadorEPulaQuemJaTem()
    {
        Partidas.Limpar();
        Partidas.Gravada();
        if (Directory.Exists(Pasta)) Directory.Delete(Pasta, true);
        // Com o replay tocando, Bruno no duto: as opções pausam e não voltam a tocar no meio das fotos.
        Sessao.Assistir("Tripulante");
        Sessao.Esperar(() => Tocador.T > 6.8f);
        Fotografar();
        Assert.False(Sessao.NoLog("você mexeu no replay durante as fotos"));
        var nomes = new[] { "Ana", "Bruno", "Céu", "Dani", "Edu", "Fábio" };
        // Cada foto mostra o boneco (pixels opacos), e as cores diferentes dão fotos diferentes.
        var fotos = nomes.ToDictionary(n => n, n =>
        {
            var t = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            Assert.True(ImageConversion.LoadImage(t, File.ReadAllBytes(Path.Combine(Pasta, n + ".png"))));
            return t.GetPixels32();
        });
        Assert.All(nomes, n => Assert.Contains(fotos[n], p => p.a == 255));
        using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(Pasta, "bonecos.json")));
        var bonecos = doc.RootElement.GetProperty("bonecos").EnumerateArray().ToList();
        // O corpo tem a cor que o bonecos.json diz (Bruno 2 Verde Escuro, Fábio 10 Ciano).
        Assert.All(bonecos, b => Assert.Contains(fotos[b.GetProperty("nome").GetString()], p => $"#{p.r:X2}{p.g:X2}{p.b:X2}" == b.GetProperty("corHex").GetString()));
        // O pet de Bruno sai na foto e na peça dele.
        var bruno = bonecos.Single(b => b.GetProperty("nome").GetString() == "Bruno");
        Assert.True(bruno.GetProperty("comPet").GetBoolean());
        Assert.True(File.Exists(Path.Combine(Pasta, bruno.GetProperty("petFoto").GetProperty("arquivo").GetString())));
        Assert.False(Sessao.NoLog("sem a peça pet"));
        Assert.Equal(nomes, bonecos.Select(b => b.GetProperty("nome").GetString()).OrderBy(n => n));
        var ana = bonecos.Single(b => b.GetProperty("nome").GetString() == "Ana");
        Assert.Equal("hat_bone", ana.GetProperty("chapeu").GetString());
        Assert.Equal(Tocador.G.Gente[0].Cor, ana.GetProperty("cor").GetInt32());
        Assert.True(Sessao.Esperar(() => Sessao.Mostra("FOTO DOS BONECOS: 6 foto(s)")));

        // De novo, na mesma partida: todos já têm a foto com a mesma roupa.
        Fotografar();
        Assert.True(Sessao.Esperar(() => Sessao.Mostra("nenhuma foto nova · 6 já tinham foto")));
        Sessao.SairDoReplay();
    }
}

public class RegrasDosBonecos
{
    [Fact]
    public void OPlanoPulaRefazOuDaUmNomeLivre()
    {
        var doc = new FotoDeBoneco.Arquivo();
        string hash = FotoDeBoneco.HashDaRoupa(1, "hat_bone", "", "", "");
        doc.Bonecos.Add(new FotoDeBoneco.Ficha { Nome = "Ana", Arquivo = "Ana.png", Hash = hash, VersaoDaFoto = 4 });
        doc.Bonecos.Add(new FotoDeBoneco.Ficha { Nome = "Bia", Arquivo = "Bia velha.png", Hash = FotoDeBoneco.HashDaRoupa(2, "", "", "", ""), VersaoDaFoto = 3 });
        var usados = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        Func<string, bool> existe = a => a == "Ana.png" || a == "Bia velha.png" || a == "Edu.png";

        Assert.Equal(FotoDeBoneco.Acao.Pular, FotoDeBoneco.Planejar("Ana", 1, "Vermelho", "hat_bone", "", "", "", doc, usados, existe).Acao);
        // A foto de versão velha é refeita; o nome de agora troca o velho, que sai depois.
        var bia = FotoDeBoneco.Planejar("Bia", 2, "Azul", "", "", "", "", doc, usados, existe);
        Assert.Equal(FotoDeBoneco.Acao.Refazer, bia.Acao);
        Assert.Equal("Bia.png", bia.Arquivo);
        Assert.Equal("Bia velha.png", FotoDeBoneco.AntigoDoPlano("Bia", bia, doc, usados));
        // Outra roupa de Ana: foto nova, com a cor no nome, porque Ana.png é da outra; um Edu.png
        // que não é de ninguém do índice também não é tomado.
        var ana = FotoDeBoneco.Planejar("Ana", 3, "Verde", "", "", "", "", doc, usados, existe);
        Assert.Equal((FotoDeBoneco.Acao.Nova, "Ana (Verde).png"), (ana.Acao, ana.Arquivo));
        Assert.Equal("Edu (Rosa).png", FotoDeBoneco.Planejar("Edu", 4, "Rosa", "", "", "", "", doc, usados, existe).Arquivo);
        usados.Add("Zé.png");
        Assert.Equal("Zé (2).png", FotoDeBoneco.Planejar("Zé", 5, "", "", "", "", "", doc, usados, existe).Arquivo);

        FotoDeBoneco.Registrar(doc, "Bia", new FotoDeBoneco.Ficha { Nome = "Bia", Arquivo = "Bia.png" }, true, "Bia velha.png");
        Assert.Equal(new[] { "Ana.png", "Bia.png" }, doc.Bonecos.Select(f => f.Arquivo));
        Assert.Equal("Bia.png", doc.Principal["Bia"]);
    }

    [Fact]
    public void OInstanteTemMaisGenteLimpaEQuemNuncaFicaLimpoEhDito()
    {
        var tempos = FotoDeBoneco.TemposCandidatos(new List<float[]> { new[] { 2f, 4f } }, 0f, 6f, 0.5f, new List<float> { 2f }, 1f, out int dentro);
        Assert.Equal(new[] { 3f, 3.5f, 4f }, tempos.Take(dentro));
        Assert.Equal(new[] { 0f, 0.5f, 1f, 4.5f, 5f, 5.5f, 6f }, tempos.Skip(dentro));
        // 1 está no duto até 4 s; 2 está morto a partida toda.
        Dictionary<int, string> motivos(float t)
        {
            var m = new Dictionary<int, string> { [2] = "morto" };
            if (t < 4f) m[1] = "no duto";
            return m;
        }
        var e = FotoDeBoneco.Escolher(tempos, dentro, 0.5f, new[] { 0, 1, 2 }, motivos);
        Assert.Equal(4.5f, e.T);
        Assert.Equal(2, e.Limpos);
        Assert.True(e.Estavel);
        Assert.False(e.DentroDosCortes);
        Assert.Equal(new[] { 2 }, e.NuncaLimpos);
        Assert.Equal(-1, FotoDeBoneco.Escolher(tempos, dentro, 0.5f, new[] { 2 }, motivos).Indice);
    }

    [Fact]
    public void OQuadroAOrdemEOAlfaDaFoto()
    {
        // O corpo de 0,8 de altura sai com 720 px; o pé fica na linha de baixo menos a folga.
        var q = FotoDeBoneco.Enquadrar(0.8f, 0f, 1.6f, -0.3f, 0.3f, 1.6f, 2.4f);
        Assert.Equal(900f, q.PxPorUnidade);
        Assert.Equal((630, 810), (q.Largura, q.Altura));
        Assert.Equal(765f, q.PeY, 1);
        Assert.Equal(2f, q.CentroY, 3);
        Assert.Equal(0, FotoDeBoneco.EnquadrarPeca(4000f, 0f, 0f, -0.3f, 0.3f, 0f, 0.8f).Largura);

        var pecas = new List<FotoDeBoneco.PecaDaOrdem>
        {
            new() { Papel = FotoDeBoneco.Papel.ChapeuFrente },
            new() { Papel = FotoDeBoneco.Papel.Corpo },
            new() { Papel = FotoDeBoneco.Papel.Pet, Ordem = -1 },
            new() { Papel = FotoDeBoneco.Papel.Visor, Z = -0.1f },
        };
        Assert.Equal(new[] { 2, 1, 0, 3 }, FotoDeBoneco.OrdemDeDesenho(pecas, out int jogo, out int empate));
        Assert.Equal((2, 1), (jogo, empate));

        // 2×1 pixels lidos com linha 0 embaixo, fator 1: o da esquerda opaco e vermelho, o da
        // direita meio transparente e branco; espelhado, trocam de lado.
        var um = new FotoDeBoneco.Quadro { Largura = 2, Altura = 1, RW = 2, RH = 1 };
        byte[] preto = { 255, 0, 0, 255, 128, 128, 128, 255 }, branco = { 255, 0, 0, 255, 255, 255, 255, 255 };
        Assert.Equal(new byte[] { 255, 0, 0, 255, 255, 255, 255, 128 }, FotoDeBoneco.Pixels(preto, branco, um, 1, false, false));
        Assert.Equal(new byte[] { 255, 255, 255, 128, 255, 0, 0, 255 }, FotoDeBoneco.Pixels(preto, branco, um, 1, true, false));
        // Duas linhas: a de cima da foto é a última lida.
        var alto = new FotoDeBoneco.Quadro { Largura = 1, Altura = 2, RW = 1, RH = 2 };
        byte[] p2 = { 10, 10, 10, 255, 200, 200, 200, 255 };
        Assert.Equal(new byte[] { 200, 200, 200, 255, 10, 10, 10, 255 }, FotoDeBoneco.Pixels(p2, p2, alto, 1, false, false));
    }
}
