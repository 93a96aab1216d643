/*
 * Covers the match list: the order and labels in HISTÓRICO, name search and filters, the filter
 * and count functions called directly, expiry of matches imported from the server, importing every
 * kind of file from the import folder, deleting a saved moment, and disk retention. Most tests
 * rebuild their state through Partidas and Sessao before they open a tab. They poll Catalogo,
 * because indexing runs in the background and reports its progress through Indexando.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Anfitriao;
using Xunit;

namespace PribeTia.Testes;

public class Lista
{
    /// <summary>
    /// Creates three valid matches and a fourth folder whose filme.ndjson is not a recording. The
    /// catalogue is reloaded until it holds four entries and indexing is done.
    /// </summary>
    static void PartidasDeExemplo()
    {
        Sessao.Ligar();
        Partidas.Limpar();
        Partidas.Criar("2026-12-01_20-00-00", Partidas.Filme(2, Partidas.Polus, 95, 0));
        Partidas.Criar("2026-12-03_21-10-00", Partidas.Filme(0, Partidas.Skeld, 312, 2));
        Partidas.Criar("2026-12-05_19-00-00", Partidas.Filme(5, Partidas.Fungle, 61, 0));
        Directory.CreateDirectory(Path.Combine(Partidas.Pasta, "2026-12-06_10-00-00"));
        File.WriteAllText(Path.Combine(Partidas.Pasta, "2026-12-06_10-00-00", "filme.ndjson"), "isto não é um filme\n");
        Sessao.Esperar(() => { Catalogo.Recarregar(); return Catalogo.Todas.Count == 4 && !Catalogo.Indexando; });
    }

    [Fact]
    public void HistoricoListaAsPartidasDaMaisNovaPraMaisVelha()
    {
        PartidasDeExemplo();
        Sessao.AbrirNaAba("HISTÓRICO");
        var todas = Catalogo.Todas;
        // Newest first by folder name; the broken folder sorts first and carries a Problema.
        Assert.Equal(new[] { "2026-12-06_10-00-00", "2026-12-05_19-00-00", "2026-12-03_21-10-00", "2026-12-01_20-00-00" }, todas.Select(i => i.Id));
        var skeld = todas[2];
        Assert.Equal((0, "Shapeshifter", true, 2, 2, 312f), (skeld.MapId, skeld.MeuPapel, skeld.EuImpostor, skeld.Kills, skeld.MinhasKills, skeld.Duracao));
        Assert.Equal(3, skeld.Jogadores);
        Assert.NotNull(todas[0].Problema);
        Assert.True(Sessao.Mostra("Metamorfo"));
        // 312 s shows as 5:12 and 61 s as 1:01, with the map and kill count joined by " · ".
        Assert.True(Sessao.Mostra("Skeld  ·  5:12  ·  2 kills"));
        Assert.True(Sessao.Mostra("Fungle  ·  1:01"));
    }

    [Fact]
    public void ABuscaPeloNomeIgnoraAcentoECaixaEOsFiltrosEstreitam()
    {
        PartidasDeExemplo();
        Sessao.AbrirNaAba("HISTÓRICO");
        Sessao.Clicar("Buscar jogador");
        // The name is typed in upper case and without accents, yet it still matches the accented
        // name in the list.
        Anfitriao.Entrada.Digitar("JOSE avila");
        Motor.Quadros(5);
        Assert.True(Sessao.Mostra("1 partida achada"));
        Assert.True(Sessao.Mostra("com José Ávila"));
        Assert.False(Sessao.Mostra("Fungle  ·  1:01"));
        Sessao.Clicar("LIMPAR");
        Motor.Quadros(3);
        Sessao.Clicar("MAPA");
        // After the search is cleared, the map filter alone narrows the list to one match.
        Sessao.Clicar("Fungle");
        Motor.Quadros(3);
        Assert.True(Sessao.Mostra("1 partida achada"));
        Sessao.Clicar("LIMPAR");
        Motor.Quadros(3);
        Assert.True(Sessao.Mostra("Polus  ·  1:35"));
    }

    [Fact]
    public void BuscaFiltroEContagem()
    {
        var a = new ItemReplay { Id = "a", Nomes = new[] { "Ana", "José Ávila", "x_Rita.99" }, EuIndice = 0, MeuPapel = "Shapeshifter", EuImpostor = true, MapId = 0, TemFilme = true };
        var b = new ItemReplay { Id = "b", Nomes = new[] { "Ana", "Bruno" }, EuIndice = 0, MeuPapel = "Crewmate", MapId = 2, TemFilme = false };
        // The search fields are filled by hand: NomesBusca holds the names folded by Dobrar, and
        // NomesCompactos keeps only their letters and digits.
        foreach (var it in new[] { a, b }) { it.NomesBusca = it.Nomes.Select(Catalogo.Dobrar).ToArray(); it.NomesCompactos = it.NomesBusca.Select(n => new string(n.Where(char.IsLetterOrDigit).ToArray())).ToArray(); }
        var todas = new List<ItemReplay> { a, b };

        Assert.True(new Catalogo.Busca("jose avila").CasaNome(a, 1));
        // "rita99" matches the name with an underscore and a dot through its compacted form.
        Assert.True(new Catalogo.Busca("rita99").CasaNome(a, 2));
        // CasaNome checks only the name at the index it is given.
        Assert.False(new Catalogo.Busca("bruno").CasaNome(a, 1));
        // Quem gravou não conta: buscar o próprio nome não acha a partida.
        Assert.Empty(Catalogo.Filtrar(todas, new Catalogo.Filtro { Busca = "ana" }));
        // "#impostor" and "#tripulante" filter by the recorder's side instead of by a role name.
        Assert.Equal(new[] { "a" }, Catalogo.Filtrar(todas, new Catalogo.Filtro { Papel = "#impostor" }).Select(i => i.Id));
        Assert.Equal(new[] { "b" }, Catalogo.Filtrar(todas, new Catalogo.Filtro { Papel = "#tripulante" }).Select(i => i.Id));
        Assert.Equal(new[] { "b" }, Catalogo.Filtrar(todas, new Catalogo.Filtro { Mapa = 2 }).Select(i => i.Id));
        Assert.Equal(new[] { "b" }, Catalogo.Filtrar(todas, new Catalogo.Filtro { Roupa = 2 }).Select(i => i.Id));
        Assert.False(new Catalogo.Filtro().Ativo);
        Assert.True(new Catalogo.Filtro { Busca = "x" }.Ativo);

        var papel = new Dictionary<string, int>(); var lado = new Dictionary<string, bool>(); var mapa = new Dictionary<int, int>(); var roupa = new int[3];
        Catalogo.Contar(todas, papel, lado, mapa, roupa);
        Assert.Equal(new[] { 2, 1, 1 }, roupa);
        // Papel counts each side under its "#" key, and lado maps a role name to whether it is the
        // impostor side.
        Assert.Equal(1, papel["#impostor"]);
        Assert.True(lado["Shapeshifter"]);
        Assert.Equal(1, mapa[2]);
    }

    [Fact]
    public void ValidadeDasPartidasDoServidor()
    {
        var agora = new DateTime(2026, 12, 15, 12, 0, 0, DateTimeKind.Utc);
        // The boundary: 29.9 days old has not expired, exactly 30 days has, and a start in the
        // future has not.
        Assert.False(ValidadeDoBelrerenBr.Venceu(agora.AddDays(-29.9), agora));
        Assert.True(ValidadeDoBelrerenBr.Venceu(agora.AddDays(-30), agora));
        Assert.False(ValidadeDoBelrerenBr.Venceu(agora.AddDays(2), agora));

        Sessao.Ligar();
        string raiz = Path.Combine(Path.GetTempPath(), "pribetia-testes", Guid.NewGuid().ToString("N"));
        string velha = Partidas.Criar("2026-10-01_10-00-00", Partidas.Filme(0, Partidas.Polus, 10, 0), raiz);
        File.WriteAllText(Path.Combine(velha, "importada.json"), "{\"v\":1,\"de\":\"BELREREN BR\",\"inicio\":\"2026-10-01T13:00:00.0000000Z\",\"servidor\":\"x\"}");
        // The start time inside importada.json is what InicioDe returns for the folder.
        Assert.Equal(new DateTime(2026, 10, 1, 13, 0, 0, DateTimeKind.Utc), ValidadeDoBelrerenBr.InicioDe(velha, agora));
        string minha = Partidas.Criar("2026-10-02_10-00-00", Partidas.Filme(0, Partidas.Polus, 10, 0), raiz);
        string recente = Partidas.Criar("2026-12-10_10-00-00", Partidas.Filme(0, Partidas.Polus, 10, 0, ",\"origem\":\"belreren-br\""), raiz);

        // Only the old folder with the import file is deleted. The one without a marker and the
        // recent one with an origin marker stay.
        var r = ValidadeDoBelrerenBr.Varrer(raiz, Path.Combine(raiz, "nada"), agora);
        Assert.Equal(1, r.Apagadas);
        Assert.False(Directory.Exists(velha));
        Assert.True(Directory.Exists(minha));
        Assert.True(Directory.Exists(recente));
    }

    [Fact]
    public void ImportarTrazMomentoPastaZipEAnonimaERecusaOQueNaoEhMomento()
    {
        Sessao.Ligar();
        Partidas.Limpar();
        Sessao.AbrirNaAba("SALVOS");
        Directory.CreateDirectory(Partidas.Importar);
        // Every import source gets a last-write time five minutes in the past before IMPORTAR is
        // clicked.
        var velho = DateTime.UtcNow.AddMinutes(-5);
        void Velho(string f) => File.SetLastWriteTimeUtc(f, velho);
        string m = Path.Combine(Partidas.Importar, "momento.belreren");
        File.WriteAllBytes(m, Partidas.Momento("2026-11-01_10-00-00", "Um momento", Partidas.Filme(2, Partidas.Polus, 20, 1), 0, 10));
        Velho(m);
        string falso = Path.Combine(Partidas.Importar, "falso.belreren");
        File.WriteAllText(falso, "só um texto");
        Velho(falso);
        string pasta = Partidas.Criar("2026-11-02_10-00-00", Partidas.Filme(0, Partidas.Skeld, 30, 0), Partidas.Importar, velho);
        string zip = Path.Combine(Partidas.Importar, "amigo.zip");
        using (var z = ZipFile.Open(zip, ZipArchiveMode.Create))
        {
            var e = z.CreateEntry("2026-11-03_10-00-00/filme.ndjson");
            using var w = new StreamWriter(e.Open());
            foreach (var l in Partidas.Filme(5, Partidas.Fungle, 40, 0)) w.WriteLine(l);
        }
        Velho(zip);
        // The anonymous file's name carries a start time two days back in compact UTC form.
        string inicio = DateTime.UtcNow.AddDays(-2).ToString("yyyyMMdd'T'HHmmss'Z'");
        string anonima = Path.Combine(Partidas.Importar, "belreren-br-anonima-" + inicio + ".ndjson");
        var anonimos = new[] { (20, "Anônimo 1", "Crewmate", false), (21, "Anônimo 2", "Impostor", true) };
        File.WriteAllLines(anonima, Partidas.Filme(1, anonimos, 50, 0, ",\"anonimo\":true,\"origem\":\"belreren-br\""));
        Velho(anonima);

        Sessao.Clicar("IMPORTAR");
        // The import must give one saved moment and three matches: the folder, the zip and the
        // anonymous file.
        Assert.True(Sessao.Esperar(() => Salvos.Listar().Count == 1 && Catalogo.Todas.Count == 3, 10));

        var salvos = Salvos.Listar();
        Assert.Single(salvos);
        Assert.Equal("Um momento", salvos[0].Titulo);
        Assert.True(salvos[0].Importado);
        var ids = Catalogo.Todas.Select(i => i.Id).ToList();
        Assert.Contains("2026-11-02_10-00-00", ids);
        Assert.Contains("2026-11-03_10-00-00", ids);
        Assert.Contains(Catalogo.Todas, i => i.Anonima && i.DoBelrerenBr);
        Assert.All(Catalogo.Todas, i => Assert.True(i.Importada));
        // The fake moment file is moved to recusados, and the real one no longer stays in the
        // import folder.
        Assert.True(File.Exists(Path.Combine(Partidas.Importar, "recusados", "falso.belreren")));
        Assert.False(File.Exists(m));
    }
}

public class ListaSalvosEDisco
{
    [Fact]
    public void SalvosListaOMomentoEApagarTiraEle()
    {
        Sessao.Ligar();
        Partidas.Limpar();
        Sessao.AbrirNaAba("SALVOS");
        Directory.CreateDirectory(Partidas.Importar);
        string m = Path.Combine(Partidas.Importar, "pra-apagar.belreren");
        File.WriteAllBytes(m, Partidas.Momento("2026-11-05_10-00-00", "Pra apagar", Partidas.Filme(0, Partidas.Skeld, 20, 1), 0, 10));
        File.SetLastWriteTimeUtc(m, DateTime.UtcNow.AddMinutes(-5));
        Sessao.Clicar("IMPORTAR");
        Assert.True(Sessao.Esperar(() => Salvos.Listar().Count == 1 && Sessao.Mostra("Pra apagar")));
        string pasta = Salvos.Listar()[0].Pasta;

        var linha = Sessao.Textos().First(t => t.Texto == "Pra apagar");
        // Hovering over the row brings up its APAGAR. The first click asks for confirmation, and
        // after a pause the second click deletes the folder.
        Anfitriao.Entrada.MoverMouseDeCima(linha.Retangulo.center.x, linha.Retangulo.center.y);
        Motor.Quadros(3);
        Sessao.Clicar("APAGAR");
        Assert.True(Sessao.Mostra("APAGAR ESTE MOMENTO?"));
        Sessao.Esperar(() => false, 1);
        Sessao.Clicar("APAGAR");
        Assert.True(Sessao.Esperar(() => !Directory.Exists(pasta)));
        Motor.Quadros(5);
        Assert.False(Sessao.Mostra("Pra apagar"));
    }

    [Fact]
    public void ALimpezaApagaAsMaisVelhasEGuardaAsMaisNovas()
    {
        Sessao.Ligar();
        Partidas.Limpar();
        var velho = DateTime.UtcNow.AddDays(-3);
        var ids = Enumerable.Range(1, 12).Select(d => "2026-11-" + d.ToString("00") + "_10-00-00").ToList();
        // Twelve matches, one per day, all with folders dated three days in the past.
        foreach (var id in ids) Partidas.Criar(id, Partidas.Filme(0, Partidas.Polus, 10, 0), null, velho);
        Sessao.AbrirNaAba("HISTÓRICO");
        Assert.True(Sessao.Esperar(() => Catalogo.Todas.Count == 12));
        Sessao.Clicar("DISCO");
        Assert.True(Sessao.Esperar(() => Sessao.Mostra("Partidas  12")));
        Sessao.Clicar("LIMPEZA: DESLIGADA");
        // A menor regra guarda as 10 mais novas.
        for (int i = 0; i < 8; i++) Sessao.Clicar("-");
        // Eight "-" clicks bring the retention to 10, and the preview then names the two oldest
        // matches.
        Assert.True(Sessao.Esperar(() => Retencao.Manter == 10 && Retencao.Previa != null && Retencao.Previa.Manter == 10 && Retencao.Previa.Candidatas.Count == 2));
        Sessao.Tecla(UnityEngine.KeyCode.Escape);
        Motor.Quadros(3);
        Sessao.Clicar("DISCO");
        Sessao.Esperar(() => Sessao.Mostra("LIMPAR 2"));
        Sessao.Clicar("LIMPAR 2");
        // O diálogo diz de quando a quando: da mais nova das que saem até a mais velha.
        Assert.True(Sessao.Mostra("da 02/11/26 10:00 até a 01/11/26 10:00"));
        // A one-second pause comes before the confirming click.
        Sessao.Esperar(() => false, 1);
        Sessao.Clicar("APAGAR");
        Assert.True(Sessao.Esperar(() => !Directory.Exists(Path.Combine(Partidas.Pasta, ids[1]))
            && !Directory.Exists(Path.Combine(Partidas.Pasta, ids[0]))));
        // Exactly ten match folders remain after the cleanup.
        Assert.Equal(10, Directory.GetDirectories(Partidas.Pasta).Length);
        // Retention is turned off again so that later tests keep their matches.
        Retencao.Ligar(false);
    }

    [Fact]
    public void OBotaoDaPastaAbreOExplorador()
    {
        Sessao.AbrirNaAba("HISTÓRICO");
        // The log is deleted first, so a file that appears now can only come from this click.
        if (File.Exists(Sessao.RegistroDoExplorador)) File.Delete(Sessao.RegistroDoExplorador);
        Sessao.Clicar("ABRIR PASTA");
        Assert.True(Sessao.Esperar(() => File.Exists(Sessao.RegistroDoExplorador) && File.ReadAllText(Sessao.RegistroDoExplorador).Length > 0));
        Assert.Contains(Sessao.PastaDoMod, File.ReadAllText(Sessao.RegistroDoExplorador));
    }
}
