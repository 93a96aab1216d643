using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Anfitriao;
using UnityEngine;
using Xunit;

namespace PribeTia.Testes;

// A aba COMUNIDADE e o PUBLICAR contra o stand-in do servidor que a sessão põe no ar.
public class ComunidadeTestes
{
    static readonly HttpClient _http = new HttpClient();
    static JsonElement Api(string rota)
    {
        var t = _http.GetStringAsync(Sessao.UrlDaComunidade + rota).GetAwaiter().GetResult();
        return JsonDocument.Parse(t).RootElement.Clone();
    }
    static JsonElement[] NoServidor() => Api("/api/replays?ordem=recentes&pagina=0").GetProperty("itens").EnumerateArray().ToArray();

    // Um momento salvo com M na partida de exemplo, fora do replay depois.
    static Salvo Salvar()
    {
        Partidas.Limpar();
        Partidas.Gravada();
        Sessao.Assistir("Tripulante");
        Sessao.Tecla(KeyCode.Space);
        Tocador.Pular(7f);
        Motor.Quadros(3);
        Sessao.Tecla(KeyCode.M);
        Assert.True(Sessao.Esperar(() => Sessao.Mostra("✔ SALVO")));
        Sessao.SairDoReplay();
        return PribeTia.Salvos.Listar().Single();
    }

    static void Publicar(Salvo s, bool esconder)
    {
        Sessao.AbrirNaAba("SALVOS");
        Sessao.Esperar(() => Sessao.Mostra(s.Titulo));
        Sessao.Passar(s.Titulo);
        Sessao.Clicar("PUBLICAR");
        Sessao.Esperar(() => false, 1);
        if (esconder) { Sessao.Clicar("ESCONDER NOMES DOS OUTROS"); Sessao.Clicar("ESCONDER CHAT"); }
        Sessao.Clicar("PUBLICAR");
        Assert.True(Sessao.Esperar(() => !string.IsNullOrEmpty(PribeTia.Salvos.Listar().FirstOrDefault(x => x.Id == s.Id)?.PublicadoId), 20));
    }

    static void AbrirDetalhe(string titulo)
    {
        Sessao.AbrirNaAba("COMUNIDADE");
        Assert.True(Sessao.Esperar(() => Sessao.Mostra(titulo), 20));
        Sessao.Clicar(titulo);
        Assert.True(Sessao.Esperar(() => Sessao.Mostra("COPIAR LINK"), 20));
    }

    [Fact]
    public void PublicarMandaOVideoEAListaMostraEAssisteOReplay()
    {
        var s = Salvar();
        Publicar(s, false);
        // Fechada a caixa, o vídeo é gravado e sobe pro servidor.
        Assert.True(Sessao.Esperar(() => GravarTela.RecadoVideo.StartsWith("Vídeo na Comunidade"), 120), GravarTela.RecadoVideo);
        Sessao.SairDoReplay();
        var item = NoServidor().Single();
        Assert.Equal(s.Titulo, item.GetProperty("titulo").GetString());

        AbrirNaOrdem("RECOMENDADOS", s.Titulo);
        AbrirNaOrdem("RECENTES", s.Titulo);
        Sessao.Clicar("SÓ COM VOCÊ");
        Assert.True(Sessao.Esperar(() => Sessao.Mostra(s.Titulo)));

        AbrirDetalhe(s.Titulo);
        Sessao.Clicar("ASSISTIR");
        Sessao.Esperar(() => false, 1);
        Sessao.Clicar("ASSISTIR");
        Assert.True(Sessao.Esperar(() => Palco.Montado && !Carregando.Visivel, 20));
        Assert.True(Tocador.G.EhTrecho);
        Sessao.SairDoReplay();
        AbrirDetalhe(s.Titulo);
        Sessao.Clicar("QUEM ASSISTIU");
        Assert.True(Sessao.Esperar(() => Sessao.Mostra("1 pessoa assistiu:"), 60));
        Assert.True(Sessao.Mostra("Ana"));
    }

    static void AbrirNaOrdem(string ordem, string titulo)
    {
        Sessao.AbrirNaAba("COMUNIDADE");
        Sessao.Clicar(ordem);
        Assert.True(Sessao.Esperar(() => Sessao.Mostra(titulo), 20), ordem);
    }
}
