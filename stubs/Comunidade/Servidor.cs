// Stand-in do servidor da Comunidade do mod (o de verdade não está ao alcance): só as rotas que o
// cliente (src/Comunidade.cs) chama, com as respostas e os códigos que ele lê. Guarda tudo na
// memória enquanto roda. A entrada aceita qualquer token não vazio; uma conta (--admin) é admin.
// Serve https no localhost com o certificado de certificado.sh.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Comunidade;

public static class Servidor
{
    public static int Main(string[] args)
    {
        string Opcao(string nome, string padrao) { int i = Array.IndexOf(args, nome); return i >= 0 && i + 1 < args.Length ? args[i + 1] : padrao; }
        var app = Montar(int.Parse(Opcao("--porta", "5443")), Opcao("--admin", "Ana"),
            Opcao("--certificado", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".pribetia-comunidade")));
        Console.WriteLine("[comunidade] no ar em https://localhost:" + Opcao("--porta", "5443"));
        app.Run();
        return 0;
    }

    /// <summary>O servidor pronto pra rodar, em https://localhost:porta.</summary>
    public static WebApplication Montar(int porta, string admin, string pastaDoCertificado)
    {
        var cert = X509Certificate2.CreateFromPemFile(Path.Combine(pastaDoCertificado, "localhost.crt"), Path.Combine(pastaDoCertificado, "localhost.key"));
        var b = WebApplication.CreateSlimBuilder();
        b.Logging.ClearProviders();
        b.WebHost.ConfigureKestrel(k =>
        {
            k.Limits.MaxRequestBodySize = 300L * 1024 * 1024;
            k.ListenLocalhost(porta, l => l.UseHttps(cert));
        });
        var app = b.Build();
        new Rotas(new Dados(admin)).Mapear(app);
        return app;
    }
}

public sealed class Conta { public string Puid, Nome; public bool Admin; }

public sealed class Comentario
{
    public string Id, Texto, RespondeA, CriadoEm;
    public Conta Autor;
    public readonly HashSet<string> Curtiram = new();
}

public sealed class Replay
{
    public string Id, Titulo, Momento, CriadoEm;
    public Conta Autor;
    public int MapId, Duracao;
    public bool NomesVermelhos, Anonimizado;
    public string[] Jogadores = Array.Empty<string>();
    public byte[] Trecho, Capa, Video;
    public string TokenDoVideo;
    public byte[] VideoEnviado;
    public readonly HashSet<string> Curtiram = new();
    public readonly List<string> Viram = new();
    public readonly List<Comentario> Comentarios = new();
}

public sealed class Dados
{
    public readonly string Admin;
    public readonly Dictionary<string, Conta> Sessoes = new();
    public readonly Dictionary<string, Conta> Contas = new();
    public readonly List<Replay> Replays = new();
    public JsonObject Versao;
    public Dados(string admin) { Admin = admin; }
}

public sealed class Rotas
{
    const int POR_PAGINA = 10;
    const long TETO_DO_VIDEO = 256L * 1024 * 1024;
    readonly Dados _d;
    public Rotas(Dados d) { _d = d; }

    static string Agora() => DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'");
    static string NovoId(int n) => Convert.ToBase64String(RandomNumberGenerator.GetBytes(n)).Replace('+', '-').Replace('/', '_').TrimEnd('=')[..Math.Min(n * 4 / 3, 64)];
    static IResult Erro(int status, string erro, string codigo = null)
        => Results.Json(codigo == null ? new JsonObject { ["erro"] = erro } : new JsonObject { ["erro"] = erro, ["codigo"] = codigo }, statusCode: status);

    Conta Quem(HttpContext c)
    {
        string h = c.Request.Headers.Authorization.ToString();
        return h.StartsWith("Bearer ") && _d.Sessoes.TryGetValue(h[7..], out var conta) ? conta : null;
    }

    static async Task<JsonNode> Corpo(HttpContext c)
    {
        try { return await JsonNode.ParseAsync(c.Request.Body); } catch { return null; }
    }

    Replay Achar(string id) => _d.Replays.FirstOrDefault(r => r.Id == id);

    static JsonObject AutorDe(Conta a) => new() { ["puid"] = a.Puid, ["nome"] = a.Nome, ["admin"] = a.Admin };

    JsonObject Item(Replay r, Conta eu) => new()
    {
        ["id"] = r.Id, ["titulo"] = r.Titulo, ["criadoEm"] = r.CriadoEm, ["autor"] = AutorDe(r.Autor), ["mapId"] = r.MapId,
        ["curtidas"] = r.Curtiram.Count, ["comentarios"] = r.Comentarios.Count, ["vistas"] = r.Viram.Count, ["duracao"] = r.Duracao,
        ["euCurti"] = eu != null && r.Curtiram.Contains(eu.Puid), ["nomesVermelhos"] = r.NomesVermelhos, ["anonimizado"] = r.Anonimizado,
        ["curtidoPorAdmin"] = new JsonArray(AdminsQueCurtiram(r).Select(n => (JsonNode)n).ToArray()),
    };

    IEnumerable<string> AdminsQueCurtiram(Replay r) => r.Curtiram.Select(p => _d.Contas.GetValueOrDefault(p)).Where(a => a != null && a.Admin).Select(a => a.Nome);

    static JsonObject ComentarioJson(Comentario c, Conta eu) => new()
    {
        ["id"] = c.Id, ["texto"] = c.Texto, ["criadoEm"] = c.CriadoEm, ["respondeA"] = c.RespondeA,
        ["curtidas"] = c.Curtiram.Count, ["euCurti"] = eu != null && c.Curtiram.Contains(eu.Puid), ["autor"] = AutorDe(c.Autor),
    };

    public void Mapear(WebApplication app)
    {
        app.MapPost("/api/sessao", async c =>
        {
            var b = await Corpo(c);
            string token = b?["idToken"]?.GetValue<string>(), nome = (b?["nome"]?.GetValue<string>() ?? "").Trim();
            if (string.IsNullOrEmpty(token)) { await Erro(400, "Sem o token da conta do jogo.").ExecuteAsync(c); return; }
            string puid = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(token)))[..16].ToLowerInvariant();
            if (!_d.Contas.TryGetValue(puid, out var conta)) _d.Contas[puid] = conta = new Conta { Puid = puid };
            conta.Nome = nome.Length == 0 ? "jogador" : nome[..Math.Min(20, nome.Length)];
            conta.Admin = string.Equals(conta.Nome, _d.Admin, StringComparison.Ordinal);
            string sessao = NovoId(24);
            _d.Sessoes[sessao] = conta;
            await Results.Json(new JsonObject { ["sessao"] = sessao, ["puid"] = puid, ["nome"] = conta.Nome, ["admin"] = conta.Admin }).ExecuteAsync(c);
        });
        app.MapPost("/api/sessao/web", (HttpContext c) =>
            Quem(c) == null ? Erro(401, "Sessão expirada — entre de novo.")
            : Results.Json(new JsonObject { ["url"] = c.Request.Scheme + "://" + c.Request.Host + "/entrar?c=" + NovoId(24) }));

        app.MapGet("/api/versao", () => _d.Versao == null ? Erro(404, "Nenhuma versão publicada.") : Results.Json(_d.Versao));
        app.MapPost("/api/versao", async c =>
        {
            var eu = Quem(c);
            if (eu == null) { await Erro(401, "Sessão expirada — entre de novo.").ExecuteAsync(c); return; }
            if (!eu.Admin) { await Erro(403, "Só admin publica versão.").ExecuteAsync(c); return; }
            var b = await Corpo(c);
            string versao = b?["versao"]?.GetValue<string>() ?? "";
            byte[] dll;
            try { dll = Convert.FromBase64String(b?["dll"]?.GetValue<string>() ?? ""); } catch { dll = Array.Empty<byte>(); }
            if (versao.Length == 0 || dll.Length == 0) { await Erro(400, "Versão ou arquivo faltando.").ExecuteAsync(c); return; }
            _d.Versao = new JsonObject
            {
                ["versao"] = versao, ["notas"] = b?["notas"]?.GetValue<string>() ?? "", ["sha256"] = Convert.ToHexString(SHA256.HashData(dll)).ToLowerInvariant(),
                ["tamanho"] = dll.Length, ["dll"] = "PribeTia-" + versao + ".dll", ["zip"] = "",
            };
            await Results.Json(new JsonObject { ["ok"] = true }).ExecuteAsync(c);
        });

        app.MapGet("/api/replays", (HttpContext c, string ordem, int? pagina, string jogador) =>
        {
            var eu = Quem(c);
            IEnumerable<Replay> l = _d.Replays;
            if (!string.IsNullOrWhiteSpace(jogador))
                l = l.Where(r => r.Jogadores.Concat(new[] { r.Autor.Nome }).Any(n => string.Equals(n, jogador.Trim(), StringComparison.OrdinalIgnoreCase)));
            l = ordem switch
            {
                "curtidos" => l.OrderByDescending(r => r.Curtiram.Count).ThenByDescending(r => r.CriadoEm),
                "admin" => l.Where(r => AdminsQueCurtiram(r).Any()).OrderByDescending(r => AdminsQueCurtiram(r).Count()).ThenByDescending(r => r.CriadoEm),
                "recentes" => l.OrderByDescending(r => r.CriadoEm),
                _ => l.OrderByDescending(r => r.Curtiram.Count * 3 + r.Comentarios.Count * 2 + r.Viram.Count).ThenByDescending(r => r.CriadoEm),
            };
            var todos = l.ToList();
            int p = Math.Max(0, pagina ?? 0);
            var itens = todos.Skip(p * POR_PAGINA).Take(POR_PAGINA).Select(r => (JsonNode)Item(r, eu)).ToArray();
            return Results.Json(new JsonObject { ["itens"] = new JsonArray(itens), ["temMais"] = todos.Count > (p + 1) * POR_PAGINA });
        });

        app.MapPost("/api/replays", async c =>
        {
            var eu = Quem(c);
            if (eu == null) { await Erro(401, "Sessão expirada — entre de novo.").ExecuteAsync(c); return; }
            var b = await Corpo(c);
            if (b == null) { await Erro(400, "Pedido ilegível.").ExecuteAsync(c); return; }
            string titulo = (b["titulo"]?.GetValue<string>() ?? "").Trim(), momento = b["momento"]?.GetValue<string>() ?? "";
            byte[] trecho, capa;
            try { trecho = Convert.FromBase64String(b["trecho"]?.GetValue<string>() ?? ""); capa = Convert.FromBase64String(b["capa"]?.GetValue<string>() ?? ""); }
            catch { await Erro(400, "Arquivo ilegível.").ExecuteAsync(c); return; }
            if (titulo.Length < 3 || titulo.Length > 60) { await Erro(400, "O título precisa de 3 a 60 letras.").ExecuteAsync(c); return; }
            if (trecho.Length == 0 || capa.Length == 0) { await Erro(400, "Faltou o trecho ou a capa.").ExecuteAsync(c); return; }
            if (trecho.Length > 4 * 1024 * 1024 || capa.Length > 800 * 1024) { await Erro(413, "Arquivo grande demais.").ExecuteAsync(c); return; }
            if (_d.Replays.Any(r => r.Autor == eu && r.Momento == momento)) { await Erro(409, "Este momento já foi publicado.").ExecuteAsync(c); return; }
            var novo = new Replay
            {
                Id = NovoId(9), Titulo = titulo, Momento = momento, CriadoEm = Agora(), Autor = eu, MapId = b["mapId"]?.GetValue<int>() ?? 0,
                Duracao = Math.Max(1, b["duracao"]?.GetValue<int>() ?? 1), NomesVermelhos = b["nomesVermelhos"]?.GetValue<bool>() ?? true,
                Anonimizado = b["anonimizado"]?.GetValue<bool>() ?? false, Trecho = trecho, Capa = capa,
                Jogadores = (b["jogadores"] as JsonArray)?.Select(j => j?.GetValue<string>() ?? "").Where(j => j.Length > 0).Take(30).ToArray() ?? Array.Empty<string>(),
            };
            _d.Replays.Add(novo);
            await Results.Json(new JsonObject { ["id"] = novo.Id }).ExecuteAsync(c);
        });

        app.MapGet("/api/replays/{id}", (HttpContext c, string id) =>
        {
            var r = Achar(id);
            if (r == null) return Erro(404, "Não encontrado.");
            var eu = Quem(c);
            var item = Item(r, eu);
            item["podeApagar"] = eu != null && (eu == r.Autor || eu.Admin);
            item["comentarios"] = new JsonArray(r.Comentarios.Select(cm => (JsonNode)ComentarioJson(cm, eu)).ToArray());
            return Results.Json(item);
        });
        app.MapGet("/api/replays/{id}/capa", (string id) => Achar(id) is Replay r ? Results.Bytes(r.Capa, "image/png") : Erro(404, "Não encontrado."));
        app.MapGet("/api/replays/{id}/arquivo", (string id) => Achar(id) is Replay r ? Results.Bytes(r.Trecho, "application/gzip") : Erro(404, "Não encontrado."));
        app.MapPost("/api/replays/{id}/visto", (HttpContext c, string id) =>
        {
            var eu = Quem(c);
            if (eu == null) return Erro(401, "Sessão expirada — entre de novo.");
            if (Achar(id) is not Replay r) return Erro(404, "Não encontrado.");
            if (!r.Viram.Contains(eu.Puid)) r.Viram.Add(eu.Puid);
            return Results.Json(new JsonObject { ["vistas"] = r.Viram.Count });
        });
        app.MapPost("/api/replays/{id}/curtida", (HttpContext c, string id) =>
        {
            var eu = Quem(c);
            if (eu == null) return Erro(401, "Sessão expirada — entre de novo.");
            if (Achar(id) is not Replay r) return Erro(404, "Não encontrado.");
            if (!r.Curtiram.Remove(eu.Puid)) r.Curtiram.Add(eu.Puid);
            var i = Item(r, eu);
            return Results.Json(new JsonObject { ["curtidas"] = r.Curtiram.Count, ["euCurti"] = r.Curtiram.Contains(eu.Puid), ["curtidoPorAdmin"] = i["curtidoPorAdmin"]!.DeepClone() });
        });
        app.MapGet("/api/replays/{id}/quem-viu", (HttpContext c, string id) =>
        {
            var eu = Quem(c);
            if (eu == null) return Erro(401, "Sessão expirada — entre de novo.");
            if (Achar(id) is not Replay r) return Erro(404, "Não encontrado.");
            if (eu != r.Autor && !eu.Admin) return Erro(403, "Sem permissão.");
            var gente = r.Viram.Select(p => (JsonNode)new JsonObject { ["nome"] = _d.Contas.GetValueOrDefault(p)?.Nome ?? "?" }).ToArray();
            return Results.Json(new JsonObject { ["gente"] = new JsonArray(gente), ["vistas"] = r.Viram.Count });
        });
        app.MapDelete("/api/replays/{id}", (HttpContext c, string id) =>
        {
            var eu = Quem(c);
            if (eu == null) return Erro(401, "Sessão expirada — entre de novo.");
            if (Achar(id) is not Replay r) return Erro(404, "Não encontrado.");
            if (eu != r.Autor && !eu.Admin) return Erro(403, "Sem permissão.");
            _d.Replays.Remove(r);
            return Results.Json(new JsonObject { ["ok"] = true });
        });

        app.MapPost("/api/replays/{id}/comentarios", async (HttpContext c, string id) =>
        {
            var eu = Quem(c);
            if (eu == null) return Erro(401, "Sessão expirada — entre de novo.");
            if (Achar(id) is not Replay r) return Erro(404, "Não encontrado.");
            var b = await Corpo(c);
            string texto = (b?["texto"]?.GetValue<string>() ?? "").Trim(), responde = b?["respondeA"]?.GetValue<string>();
            if (texto.Length == 0) return Erro(400, "Escreva alguma coisa.");
            if (texto.Length > 300) return Erro(400, "O comentário passa de 300 letras.");
            if (responde != null)
            {
                var alvo = r.Comentarios.FirstOrDefault(x => x.Id == responde);
                if (alvo == null) return Erro(404, "O comentário respondido sumiu.");
                // Respostas ficam num nível só: responder uma resposta é responder a raiz dela.
                responde = alvo.RespondeA ?? alvo.Id;
            }
            var cm = new Comentario { Id = NovoId(9), Texto = texto, RespondeA = responde, CriadoEm = Agora(), Autor = eu };
            r.Comentarios.Add(cm);
            return Results.Json(ComentarioJson(cm, eu));
        });
        app.MapPost("/api/comentarios/{id}/curtida", (HttpContext c, string id) =>
        {
            var eu = Quem(c);
            if (eu == null) return Erro(401, "Sessão expirada — entre de novo.");
            var cm = _d.Replays.SelectMany(r => r.Comentarios).FirstOrDefault(x => x.Id == id);
            if (cm == null) return Erro(404, "Não encontrado.");
            if (!cm.Curtiram.Remove(eu.Puid)) cm.Curtiram.Add(eu.Puid);
            return Results.Json(new JsonObject { ["curtidas"] = cm.Curtiram.Count, ["euCurti"] = cm.Curtiram.Contains(eu.Puid) });
        });
        app.MapDelete("/api/comentarios/{id}", (HttpContext c, string id) =>
        {
            var eu = Quem(c);
            if (eu == null) return Erro(401, "Sessão expirada — entre de novo.");
            var r = _d.Replays.FirstOrDefault(x => x.Comentarios.Any(cm => cm.Id == id));
            var alvo = r?.Comentarios.First(cm => cm.Id == id);
            if (alvo == null) return Erro(404, "Não encontrado.");
            if (eu != alvo.Autor && !eu.Admin) return Erro(403, "Sem permissão.");
            r.Comentarios.Remove(alvo);
            return Results.Json(new JsonObject { ["ok"] = true });
        });

        // O vídeo: a sonda (tamanho 0) responde 400 com o código do que guarda; o pedido devolve a
        // rota de envio com um token; o PUT sobe o arquivo; o pronto o publica.
        app.MapPost("/api/replays/{id}/video", async (HttpContext c, string id) =>
        {
            var eu = Quem(c);
            if (eu == null) return Erro(401, "Sessão expirada — entre de novo.");
            if (Achar(id) is not Replay r) return Erro(404, "Não encontrado.");
            if (eu != r.Autor) return Erro(403, "Sem permissão.");
            var b = await Corpo(c);
            long tamanho = b?["tamanho"]?.GetValue<long>() ?? 0;
            if (r.Duracao > 1800) return Erro(400, "Vídeo só até 30:00.", "duracao");
            if (tamanho <= 0) return Erro(400, "Tamanho inválido.", "tamanho");
            if (tamanho > TETO_DO_VIDEO) return Erro(413, "Arquivo grande demais.");
            r.TokenDoVideo = NovoId(18);
            return Results.Json(new JsonObject { ["rota"] = "/api/replays/" + r.Id + "/video/envio?t=" + r.TokenDoVideo });
        });
        app.MapPut("/api/replays/{id}/video/envio", async (HttpContext c, string id, string t) =>
        {
            if (Achar(id) is not Replay r) return Erro(404, "Não encontrado.");
            if (r.TokenDoVideo == null || t != r.TokenDoVideo) return Erro(403, "Envio recusado.");
            using var ms = new MemoryStream();
            await c.Request.Body.CopyToAsync(ms);
            if (ms.Length == 0 || ms.Length > TETO_DO_VIDEO) return Erro(413, "Arquivo grande demais.");
            r.VideoEnviado = ms.ToArray();
            r.TokenDoVideo = null;
            return Results.Ok();
        });
        app.MapPost("/api/replays/{id}/video/pronto", (HttpContext c, string id) =>
        {
            var eu = Quem(c);
            if (eu == null) return Erro(401, "Sessão expirada — entre de novo.");
            if (Achar(id) is not Replay r) return Erro(404, "Não encontrado.");
            if (eu != r.Autor) return Erro(403, "Sem permissão.");
            if (r.VideoEnviado == null) return Erro(400, "O vídeo não chegou.");
            r.Video = r.VideoEnviado;
            r.VideoEnviado = null;
            return Results.Json(new JsonObject { ["ok"] = true, ["bytes"] = r.Video.Length });
        });
    }
}
