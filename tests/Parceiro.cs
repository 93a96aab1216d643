using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Anfitriao;
using Xunit;

namespace PribeTia.Testes;

// As partidas do servidor parceiro pelo stand-in da API do outro mod (a pasta da sessão).
public class Parceiro
{
    static string Estado => Path.Combine(Sessao.PastaDoMod, "belreren-br.json");

    // Uma partida do parceiro feita da gravação de exemplo, com o início de dias atrás.
    static void Escrever(string[] filme, string id, bool doParceiro, int dias)
    {
        var cab = JsonNode.Parse(filme[0]).AsObject();
        if (doParceiro) cab["origem"] = "belreren-br";
        cab["inicio"] = DateTime.UtcNow.AddDays(-dias).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");
        File.WriteAllLines(Path.Combine(Sessao.PastaDoParceiro, id + ".ndjson"), new[] { cab.ToJsonString() }.Concat(filme.Skip(1)));
    }

    // Passa um minuto e abre a lista: ela pede uma rodada (e a varredura das vencidas).
    static void Rodada()
    {
        Motor.Segundos(61);
        Sessao.AbrirNaAba("HISTÓRICO");
        Motor.Quadros(30);
        Sessao.Esperar(() => false, 3);
    }

    static IEnumerable<ItemReplay> DoParceiro() { Partidas.Reler(); return Catalogo.Todas.Where(i => i.DoBelrerenBr); }

    [Fact]
    public void AsPartidasDoParceiroChegamUmaVezTocamEAsVencidasSaem()
    {
        var filme = File.ReadAllLines(Path.Combine(Partidas.Gravada(), "filme.ndjson"));
        Partidas.Limpar();
        foreach (var f in Directory.GetFiles(Sessao.PastaDoParceiro)) File.Delete(f);
        if (File.Exists(Estado)) File.Delete(Estado);
        Escrever(filme, "p1", true, 1);
        Escrever(filme, "p2", true, 2);
        Escrever(filme, "p3", false, 3);
        Escrever(filme, "p4", true, 40);

        Rodada();
        // Uma por vez, com uma pausa entre elas: espera a rodada passar pela terceira.
        Assert.True(Sessao.Esperar(() => File.Exists(Estado) && File.ReadAllText(Estado).Contains("\"p3\""), 60));
        Assert.Equal(2, DoParceiro().Count());
        using (var e = JsonDocument.Parse(File.ReadAllText(Estado)))
        {
            Assert.Equal(new[] { "p1", "p2" }, e.RootElement.GetProperty("Baixadas").EnumerateObject().Select(p => p.Name).OrderBy(n => n));
            Assert.StartsWith("cabeçalho sem", e.RootElement.GetProperty("Recusadas").GetProperty("p3").GetString());
        }
        Sessao.Assistir("Tripulante");
        Assert.Equal(2, Tocador.G.MapId);
        Sessao.SairDoReplay();

        // A segunda rodada recebe 304: nada novo chega.
        string etag = JsonDocument.Parse(File.ReadAllText(Estado)).RootElement.GetProperty("Etag").GetString();
        Rodada();
        Assert.Equal(2, DoParceiro().Count());
        Assert.Equal(etag, JsonDocument.Parse(File.ReadAllText(Estado)).RootElement.GetProperty("Etag").GetString());

        // Passados 30 dias do início, a varredura tira a partida.
        var velha = DoParceiro().First();
        string marca = Path.Combine(velha.Pasta, "importada.json");
        var imp = JsonNode.Parse(File.ReadAllText(marca)).AsObject();
        imp["inicio"] = DateTime.UtcNow.AddDays(-31).ToString("o");
        File.WriteAllText(marca, imp.ToJsonString());
        Rodada();
        Assert.True(Sessao.Esperar(() => !Directory.Exists(velha.Pasta), 20));

        // Com a chave, na região do parceiro, a partida fica com o servidor: não grava aqui, e
        // depois dela ele confere de novo.
        var regiao = DestroyableSingleton<ServerManager>.Instance.CurrentRegion;
        string antes = regiao.Name;
        regiao.Name = PartidasDoServidor.NOME_DA_REGIAO;
        try
        {
            TelaLista.Fechar();
            Jogo.JogarPartida(GravacaoDaPartida.Roteiro);
            Motor.Quadros(3);
            Assert.False(Gravador.Gravando);
            Assert.True(Sessao.Esperar(() => ShipStatus.Instance == null, 45));
            Motor.Quadros(3);
            Assert.Equal("A partida do BELREREN BR chega aqui em instantes.", PartidasDoServidor.Recado);

            // Sem a chave da conta, na região do parceiro, o rodapé pede uma.
            Environment.SetEnvironmentVariable("BELREREN_SERVIDOR_CHAVE", "");
            Rodada();
            Assert.True(Sessao.Esperar(() => Sessao.Mostra("cole a chave da sua conta"), 20));
        }
        finally { regiao.Name = antes; Environment.SetEnvironmentVariable("BELREREN_SERVIDOR_CHAVE", "colada"); }
    }

    [Fact]
    public void AOficinaDeOutroModAbreOPrimeiroMapaNoPc()
    {
        Sessao.Ligar();
        string aberto = null;
        TelaLista.OpcoesDaOficina = () => new List<KeyValuePair<string, Action>> { new("Polus", () => aberto = "Polus"), new("Skeld", () => aberto = "Skeld") };
        try
        {
            TelaLista.AbrirNaOficina();
            Assert.Equal("Polus", aberto);
            // A lista aberta mostra antes o recado que guardava de outra hora.
            Motor.Quadros(3);
            TelaLista.OpcoesDaOficina = () => new List<KeyValuePair<string, Action>>();
            TelaLista.AbrirNaOficina();
            Motor.Quadros(3);
            Assert.True(Sessao.Mostra("Nenhum mapa da Oficina pôde ser aberto."));
        }
        finally { TelaLista.OpcoesDaOficina = null; TelaLista.Fechar(); }
    }
}
