/*
 * End-to-end xUnit tests that drive the game host through Sessao and check the results in two
 * places. They check what the screen shows, and they query the community server's HTTP API
 * directly. Most tests first reach a known state: Salvar clears the server and the local matches
 * and records one saved moment, Publicar pushes it through the publish dialog, and AbrirDetalhe
 * opens its detail page. The tests share the server's contents, the logged-in Comunidade account
 * and the running Sessao, so each test cleans up the server before relying on counts.
 */
using System;
using System.IO;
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
    /// <summary>
    /// One client is shared by every helper and test; all calls block with GetAwaiter().GetResult()
    /// so the steps stay in order.
    /// </summary>
    static readonly HttpClient _http = new HttpClient();
    static JsonElement Api(string rota)
    {
        var t = _http.GetStringAsync(Sessao.UrlDaComunidade + rota).GetAwaiter().GetResult();
        // Clone detaches the root element from the parsed document, so callers can keep it after
        // this method returns.
        return JsonDocument.Parse(t).RootElement.Clone();
    }
    /// <summary>
    /// Reads only page 0 of the most recent replays, so counts such as Single() assume everything
    /// fits on that page.
    /// </summary>
    static JsonElement[] NoServidor() => Api("/api/replays?ordem=recentes&pagina=0").GetProperty("itens").EnumerateArray().ToArray();

    // O servidor sem replays (a conta Ana é admin e apaga os de todos).
    static void LimparServidor()
    {
        // Opens a session for Ana with a fixed token and takes the "sessao" string from the reply
        // to use as the bearer token for the deletes.
        var sessao = JsonDocument.Parse(_http.PostAsync(Sessao.UrlDaComunidade + "/api/sessao",
            new StringContent("{\"idToken\":\"limpeza\",\"nome\":\"Ana\"}", Encoding.UTF8, "application/json")).GetAwaiter().GetResult()
            .Content.ReadAsStringAsync().GetAwaiter().GetResult()).RootElement.GetProperty("sessao").GetString();
        foreach (var r in NoServidor())
        {
            var req = new HttpRequestMessage(HttpMethod.Delete, Sessao.UrlDaComunidade + "/api/replays/" + r.GetProperty("id").GetString());
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", sessao);
            _http.Send(req);
        }
    }

    // Um momento salvo com M na partida de exemplo, fora do replay depois; o servidor vazio.
    static Salvo Salvar()
    {
        // The server and the local matches are cleared before the recorded match is loaded, so
        // Listar().Single() at the end finds exactly the moment saved here.
        Sessao.Comunidade();
        LimparServidor();
        Partidas.Limpar();
        Partidas.Gravada();
        Sessao.Assistir("Tripulante");
        Sessao.Tecla(KeyCode.Space);
        // The jump to 7 seconds and the three frames run before M, so the moment is saved at that
        // point; the wait on "✔ SALVO" confirms the save before the test leaves the replay.
        Tocador.Pular(7f);
        Motor.Quadros(3);
        Sessao.Tecla(KeyCode.M);
        Assert.True(Sessao.Esperar(() => Sessao.Mostra("✔ SALVO")));
        Sessao.SairDoReplay();
        return PribeTia.Salvos.Listar().Single();
    }

    static void Publicar(Salvo s, bool esconder)
    {
        // Clears the video message so the later StartsWith check only sees the message produced by
        // this publish.
        GravarTela.RecadoVideo = "";
        Sessao.AbrirNaAba("SALVOS");
        Sessao.Esperar(() => Sessao.Mostra(s.Titulo));
        Sessao.Passar(s.Titulo);
        Sessao.Clicar("PUBLICAR");
        // A predicate that is always false makes Esperar a fixed pause, giving the dialog time to
        // open.
        Sessao.Esperar(() => false, 1);
        if (esconder) { Sessao.Clicar("ESCONDER NOMES DOS OUTROS"); Sessao.Clicar("ESCONDER CHAT"); }
        // O PUBLICAR da caixa é o que fica ao lado do CANCELAR.
        for (int i = 0; i < 5 && CaixaPublicar.Aberta; i++)
        {
            // The screen also has the list's own PUBLICAR, so the target is the last PUBLICAR
            // within 5 pixels vertically of the last CANCELAR; the loop retries up to five times
            // while the dialog stays open.
            float y = Sessao.Textos().Last(t => t.Texto == "CANCELAR").Retangulo.center.y;
            var botao = Sessao.Textos().Last(t => t.Texto == "PUBLICAR" && Math.Abs(t.Retangulo.center.y - y) < 5f).Retangulo;
            Sessao.Clicar(botao.center.x, botao.center.y);
            Sessao.Esperar(() => !CaixaPublicar.Aberta, 2);
        }
        // On failure the message lists every visible text, to show what the dialog was displaying.
        Assert.False(CaixaPublicar.Aberta, string.Join(" | ", Sessao.Textos().Select(t => t.Texto)));
        // Publishing counts as done only once the local saved item gets a PublicadoId, waited on
        // for up to 20.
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
    public void PublicarSemNomesMandaOVideoDaCopiaPublicadaEAListaMostraEAssiste()
    {
        var s = Salvar();
        string pastaVideos = Path.Combine(Sessao.PastaDoMod, "videos");
        Directory.CreateDirectory(pastaVideos);
        // Snapshot of the video folder's files, compared after publishing to prove nothing new was
        // written locally.
        var videos = Directory.GetFiles(pastaVideos);
        Publicar(s, true);
        // Fechada a caixa, o vídeo é gravado da cópia publicada (sem os nomes dos outros e sem o
        // chat) e sobe pro servidor; nada fica neste PC.
        Assert.True(Sessao.Esperar(() => GravadorDeVideo.Gravando, 60));
        // While recording, the loaded match has no person named Bruno and no speech acts, which
        // shows the video comes from the copy with hidden names and chat.
        Assert.DoesNotContain(Tocador.G.Gente.Values, p => p.Nome == "Bruno");
        Assert.DoesNotContain(Tocador.G.Atos, a => a.Tipo == TipoAto.Fala);
        Assert.True(Sessao.Esperar(() => GravarTela.RecadoVideo.StartsWith("Vídeo na Comunidade"), 120), GravarTela.RecadoVideo);
        Sessao.SairDoReplay();
        // Single holds because Salvar emptied the server beforehand.
        var item = NoServidor().Single();
        Assert.True(item.GetProperty("anonimizado").GetBoolean());
        string titulo = item.GetProperty("titulo").GetString();
        Assert.DoesNotContain("Bruno", titulo);
        Assert.Equal(videos, Directory.GetFiles(pastaVideos));
        // Any temporary files with the pribetia-comunidade- prefix must be gone once the upload
        // ends.
        Assert.True(Sessao.Esperar(() => Directory.GetFiles(Path.GetTempPath(), "pribetia-comunidade-*").Length == 0));

        AbrirNaOrdem("RECOMENDADOS", titulo);
        AbrirNaOrdem("RECENTES", titulo);
        Sessao.Clicar("SÓ COM VOCÊ");
        Assert.True(Sessao.Esperar(() => Sessao.Mostra(titulo)));
        Assert.True(Sessao.Mostra("visualizações"));
        // As linhas das outras abas não herdam os números dos cartões da Comunidade.
        foreach (var aba in new[] { "SALVOS", "HISTÓRICO" })
        {
            Sessao.Clicar(aba);
            Motor.Quadros(5);
            // The aba name is passed as the failure message, so a failure shows which tab still
            // displayed the view count.
            Assert.False(Sessao.Mostra("visualizações"), aba);
        }

        AbrirDetalhe(titulo);
        Sessao.Clicar("ASSISTIR");
        Sessao.Esperar(() => false, 1);
        Sessao.Clicar("ASSISTIR");
        // The watch only counts as started when the stage is mounted and the loading screen is
        // hidden; the loaded match must then be a trecho.
        Assert.True(Sessao.Esperar(() => Palco.Montado && !Carregando.Visivel, 20));
        Assert.True(Tocador.G.EhTrecho);
        Sessao.SairDoReplay();
        AbrirDetalhe(titulo);
        Sessao.Clicar("QUEM ASSISTIU");
        // The viewer list must report exactly one person, and that person is Ana.
        Assert.True(Sessao.Esperar(() => Sessao.Mostra("1 pessoa assistiu:"), 60));
        Assert.True(Sessao.Mostra("Ana"));
    }

    static void AbrirNaOrdem(string ordem, string titulo)
    {
        Sessao.AbrirNaAba("COMUNIDADE");
        Sessao.Clicar(ordem);
        Assert.True(Sessao.Esperar(() => Sessao.Mostra(titulo), 20), ordem);
    }

    static int Comentarios(string id) => Api("/api/replays/" + id).GetProperty("comentarios").GetArrayLength();

    static void Comentar(string texto)
    {
        // O campo fica à esquerda do ENVIAR.
        var enviar = Sessao.Textos().Last(t => t.Texto == "ENVIAR").Retangulo;
        // Clicks 200 pixels left of ENVIAR's left edge to focus the text field.
        Sessao.Clicar(enviar.x - 200f, enviar.center.y);
        // Twenty backspaces clear any leftover text before the new text is typed.
        Anfitriao.Entrada.Digitar(new string('\b', 20) + texto);
        Motor.Quadro();
        Sessao.Clicar("ENVIAR");
    }

    [Fact]
    public void CurtirComentarResponderApagarOLinkEOSite()
    {
        var s = Salvar();
        // Logs in through the API only when no session exists yet.
        if (!Comunidade.Logado) Assert.True(Comunidade.Entrar(Plugin.TokenDaConta, Plugin.NomeDaConta).GetAwaiter().GetResult().Ok);
        // Publishes directly through Comunidade and skips the dialog; r.Valor is the server id
        // used in the API checks.
        var r = Comunidade.Publicar(s, s.Titulo, false, false).GetAwaiter().GetResult();
        Assert.True(r.Ok, r.Erro);
        string id = r.Valor;
        AbrirDetalhe(s.Titulo);

        Sessao.Clicar("CURTIR");
        Assert.True(Sessao.Esperar(() => Sessao.Mostra("CURTIDO"), 20));
        Assert.Equal(1, Api("/api/replays/" + id).GetProperty("curtidas").GetInt32());

        Comentar("boa jogada");
        Assert.True(Sessao.Esperar(() => Sessao.Mostra("boa jogada"), 20));
        Comentar("   ");
        Motor.Quadros(30);
        // After 30 frames the count is still 1, so a whitespace-only comment was not stored.
        Assert.Equal(1, Comentarios(id));
        Sessao.Clicar("RESPONDER");
        Comentar("valeu");
        Assert.True(Sessao.Esperar(() => Comentarios(id) == 2 && Sessao.Mostra("valeu"), 20));
        var resposta = Api("/api/replays/" + id).GetProperty("comentarios").EnumerateArray().Single(c => c.GetProperty("texto").GetString() == "valeu");
        // The reply made after RESPONDER is stored with a non-empty respondeA pointing at its
        // parent.
        Assert.False(string.IsNullOrEmpty(resposta.GetProperty("respondeA").GetString()));
        // Liking a comment turns its label from "♡ 0" into "♥ 1".
        Sessao.Clicar("♡ 0");
        Assert.True(Sessao.Esperar(() => Sessao.Mostra("♥ 1"), 20));
        // Apagar o primeiro tira só ele; a resposta fica, no servidor e na tela.
        void Apagar(string comentario)
        {
            float linha = Sessao.Textos().First(t => t.Texto.Contains(comentario)).Retangulo.center.y;
            // Picks the APAGAR button vertically closest to the comment's row, since every comment
            // has one.
            var apagar = Sessao.Textos().Where(t => t.Texto == "APAGAR").OrderBy(t => Math.Abs(t.Retangulo.center.y - linha)).First().Retangulo;
            Sessao.Clicar(apagar.center.x, apagar.center.y);
        }
        Apagar("boa jogada");
        Assert.True(Sessao.Esperar(() => Comentarios(id) == 1 && !Sessao.Mostra("boa jogada"), 20));
        Assert.True(Sessao.Mostra("valeu"));
        Apagar("valeu");
        Assert.True(Sessao.Esperar(() => Comentarios(id) == 0, 20));

        Sessao.Clicar("VOLTAR");
        Sessao.Clicar("ENTRAR NO SITE");
        // The list of opened URLs is read under a lock; the site link must start with /entrar?c=.
        Assert.True(Sessao.Esperar(() => { lock (Application.UrlsAbertas) return Application.UrlsAbertas.Any(u => u.StartsWith(Sessao.UrlDaComunidade + "/entrar?c=")); }, 20));

        // Um link copiado de fora abre o detalhe; o COPIAR LINK põe o dele na área de transferência.
        GUIUtility.systemCopyBuffer = "olha: " + Sessao.UrlDaComunidade + "/r/" + id;
        // A replay link inside surrounding text on the clipboard is enough for the button to
        // appear.
        Assert.True(Sessao.Esperar(() => Sessao.Mostra("ABRIR REPLAY DO LINK"), 20));
        Sessao.Clicar("ABRIR REPLAY DO LINK");
        Assert.True(Sessao.Esperar(() => Sessao.Mostra("COPIAR LINK"), 20));
        // The clipboard is emptied first so the assert proves COPIAR LINK wrote the link.
        GUIUtility.systemCopyBuffer = "";
        Sessao.Clicar("COPIAR LINK");
        Assert.Equal(Sessao.UrlDaComunidade + "/r/" + id, GUIUtility.systemCopyBuffer);

        var apagarReplay = Sessao.Textos().Last(t => t.Texto == "APAGAR").Retangulo;
        // The last APAGAR on the detail page belongs to the replay; the second APAGAR click after
        // the pause confirms the deletion.
        Sessao.Clicar(apagarReplay.center.x, apagarReplay.center.y);
        Sessao.Esperar(() => false, 1);
        Sessao.Clicar("APAGAR");
        Assert.True(Sessao.Esperar(() => NoServidor().Length == 0, 20));
    }

    [Fact]
    public void AVersaoDoAdminEOAvisoDeAtualizar()
    {
        Sessao.Comunidade();
        // A admin publica a versão deste mod.
        Sessao.AbrirNaAba("COMUNIDADE");
        Assert.True(Sessao.Esperar(() => Sessao.Mostra("PUBLICAR v"), 20));
        Sessao.Clicar("PUBLICAR v");
        Sessao.Esperar(() => false, 1);
        Sessao.Clicar("PUBLICAR");
        // Polls /api/versao until its JSON carries this mod's own version string.
        Assert.True(Sessao.Esperar(() => _http.GetAsync(Sessao.UrlDaComunidade + "/api/versao").GetAwaiter().GetResult().Content
            .ReadAsStringAsync().GetAwaiter().GetResult().Contains("\"versao\":\"" + AvisoDeVersao.Minha + "\""), 20));

        // Saiu outra mais nova: um anfitrião aberto com esta mostra o aviso e o ATUALIZAR.
        var req = new HttpRequestMessage(HttpMethod.Post, Sessao.UrlDaComunidade + "/api/versao")
        { Content = new StringContent("{\"versao\":\"9.0.0\",\"notas\":\"mais rápido\",\"dll\":\"AAAA\"}", Encoding.UTF8, "application/json") };
        req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", Comunidade.Sessao);
        // Posts 9.0.0 as a newer version with the admin session; the request must succeed before
        // the second host starts.
        _http.Send(req).EnsureSuccessStatusCode();
        // The second host runs a command script (wait, click REPLAYS, 30 frames, dump the screen,
        // click ATUALIZAR, exit), and its text output is checked.
        string saida = OutroAnfitriao("segundos 5\nclicar REPLAYS\nquadros 30\ntela\nclicar ATUALIZAR\nquadros 5\nsair\n");
        Assert.Contains("Saiu a versão 9.0.0", saida);
        Assert.Contains("abrir endereço: " + Sessao.UrlDaComunidade + "/#atualizar", saida);
    }

    // O anfitrião de exemplo noutro processo, com a Comunidade desta sessão no .cfg.
    static string OutroAnfitriao(string comandos)
    {
        // Each call gets a new folder from a Guid, so runs never share config.
        string pasta = Path.Combine(Path.GetTempPath(), "pribetia-testes", "outro-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(pasta, "BepInEx", "config"));
        // The config file points the second host at this session's server.
        File.WriteAllText(Path.Combine(pasta, "BepInEx", "config", "com.belreren.replay.cfg"), "[Comunidade]\nUrl = " + Sessao.UrlDaComunidade + "\n");
        return Sessao.OutroAnfitriao(pasta, "", comandos);
    }

    [Fact]
    public void OEnderecoOsErrosOLinkEAFilaDosVideos()
    {
        Sessao.Comunidade();
        LimparServidor();
        // The URL is saved here and restored in finally, so the later steps and tests reach the
        // real server again.
        string url = Comunidade.Url;
        try
        {
            Comunidade.Url = "http://exemplo.com";
            // A non-local http address is not configured, while http on localhost:8080 is.
            Assert.False(Comunidade.Configurada);
            Comunidade.Url = "http://localhost:8080";
            Assert.True(Comunidade.Configurada);
            // Sem servidor no ar, a aba diz que não alcança.
            Comunidade.Url = "https://localhost:1";
            Sessao.AbrirNaAba("COMUNIDADE");
            Assert.True(Sessao.Esperar(() => Sessao.Mostra("Sem conexão com a Comunidade."), 20));
        }
        finally { Comunidade.Url = url; }
        if (!Comunidade.Logado) Assert.True(Comunidade.Entrar(Plugin.TokenDaConta, Plugin.NomeDaConta).GetAwaiter().GetResult().Ok);
        var r = Comunidade.Abrir("naoexiste123").GetAwaiter().GetResult();
        // Opening an unknown id yields status 404 together with the server's message.
        Assert.Equal((404, "Não encontrado."), (r.Status, r.Erro));

        // The id is extracted case-insensitively from surrounding text; a 13-character id and a
        // host with an extra leading x both give null.
        Assert.Equal("abcdefghijkl", LinkDoReplay.IdDe("veja HTTPS://LOCALHOST:5443/r/abcdefghijkl!", "https://localhost:5443"));
        Assert.Null(LinkDoReplay.IdDe("https://localhost:5443/r/abcdefghijklm", "https://localhost:5443"));
        Assert.Null(LinkDoReplay.IdDe("https://xlocalhost:5443/r/abcdefghijkl", "https://localhost:5443"));
        // Um servidor com caminho: o link que Montar faz dele volta ao id.
        Assert.Equal("abcdefghijkl", LinkDoReplay.IdDe(LinkDoReplay.Montar("https://localhost:5443/base/", "abcdefghijkl"), "https://localhost:5443/base/"));

        // A fila dos vídeos guarda cinco; o sexto volta 2 (cheia), e um repetido não entra de novo.
        var ids = Enumerable.Range(0, 6).Select(i =>
        {
            // Six replays, "fila 0" to "fila 5", are created straight through the API to get real
            // ids.
            var req = new HttpRequestMessage(HttpMethod.Post, Sessao.UrlDaComunidade + "/api/replays")
            {
                Content = new StringContent("{\"titulo\":\"fila " + i + "\",\"momento\":\"m" + i + "\",\"duracao\":10,\"trecho\":\"AAAA\",\"capa\":\"AAAA\"}", Encoding.UTF8, "application/json"),
            };
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", Comunidade.Sessao);
            return JsonDocument.Parse(_http.Send(req).Content.ReadAsStringAsync().GetAwaiter().GetResult()).RootElement.GetProperty("id").GetString();
        }).ToList();
        // O recado do servidor chega como ele mandou.
        Assert.Equal("Escreva alguma coisa.", Comunidade.Comentar(ids[0], "   ").GetAwaiter().GetResult().Erro);
        // Traced: ids 0 to 4 each return 1 and fill the five slots; ids[0] again returns 1 without
        // taking a slot, so ids[5] then gets 2 (full).
        Assert.Equal(new[] { 1, 1, 1, 1, 1, 1, 2 }, ids.Take(5).Append(ids[0]).Append(ids[5]).Select(id => GravadorDeVideo.PedirParaComunidade(id, "fila", 10f, false)));
        // A duration of 1900 seconds returns 0, so it is refused.
        Assert.Equal(0, GravadorDeVideo.PedirParaComunidade(ids[0], "longo", 1900f, false));
        // No menu, a fila anda: sem o salvo publicado, cada pedido sai sem vídeo.
        Motor.Quadros(10);
        // After ten menu frames the queue has advanced, so ids[5] is now accepted with 1.
        Assert.Equal(1, GravadorDeVideo.PedirParaComunidade(ids[5], "fila", 10f, false));
        // Removes the six test replays so later tests start with an empty server.
        LimparServidor();
    }
}
