// Stand-in da API de outro mod, o do servidor parceiro (nem o mod nem o servidor estão ao alcance):
// só os dois membros que o PribeTia acha por reflexão. Serve as partidas de uma pasta como o
// servidor serviria: a lista (com ETag e 304), o filme de cada uma e o filme anônimo. A chave da
// conta é um stand-in simples: a variável BELREREN_SERVIDOR_CHAVE não vazia quer dizer que o
// usuário colou uma. A pasta vem de BELREREN_SERVIDOR_PASTA: cada partida é <id>.ndjson (e o
// anônimo, <id>.anonimo.ndjson); o início é o "inicio" do cabeçalho ou, sem ele, a data do arquivo.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace BelreRenMods.Servidor;

public static class ApiDoMod
{
    static string Pasta => Environment.GetEnvironmentVariable("BELREREN_SERVIDOR_PASTA") ?? "";

    public static bool TemChave => !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("BELREREN_SERVIDOR_CHAVE"));

    /// <summary>[status, etag, retry-after, json]; com arquivo, o corpo vai pra ele e o json fica nulo.</summary>
    public static string[] Get(string caminho, string etag, string arquivo, long max)
    {
        if (!TemChave) return new[] { "401", null, null, null };
        if (!Directory.Exists(Pasta)) return new[] { "503", null, null, null };
        if (caminho == "/api/mod/replays")
        {
            var partidas = new JsonArray();
            foreach (var f in Directory.GetFiles(Pasta, "*.ndjson").Where(f => !f.EndsWith(".anonimo.ndjson")).OrderBy(f => f, StringComparer.Ordinal))
            {
                var cab = Cabecalho(f);
                string inicio = cab?["inicio"]?.GetValue<string>() ?? File.GetLastWriteTimeUtc(f).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
                partidas.Add(new JsonObject { ["id"] = Path.GetFileNameWithoutExtension(f), ["inicio"] = inicio, ["mapa"] = cab?["mapId"]?.ToString() });
            }
            string json = new JsonObject { ["partidas"] = partidas }.ToJsonString();
            string tag = "\"" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json)))[..16] + "\"";
            if (etag == tag) return new[] { "304", tag, null, null };
            if (Encoding.UTF8.GetByteCount(json) > max) return new[] { "413", null, null, null };
            return new[] { "200", tag, null, json };
        }
        var m = Regex.Match(caminho, @"^/api/mod/replays/([A-Za-z0-9_-]{1,64})/(filme|filme-anonimo)\.ndjson$");
        if (!m.Success) return new[] { "404", null, null, null };
        string origem = Path.Combine(Pasta, m.Groups[1].Value + (m.Groups[2].Value == "filme" ? ".ndjson" : ".anonimo.ndjson"));
        if (!File.Exists(origem))
            return new[] { m.Groups[2].Value == "filme" || !File.Exists(Path.Combine(Pasta, m.Groups[1].Value + ".ndjson")) ? "404" : "501", null, null, null };
        if (new FileInfo(origem).Length > max) return new[] { "413", null, null, null };
        if (arquivo == null) return new[] { "200", null, null, File.ReadAllText(origem) };
        File.Copy(origem, arquivo, true);
        return new[] { "200", null, null, null };
    }

    static JsonNode Cabecalho(string f)
    {
        try { using var r = new StreamReader(f); return JsonNode.Parse(r.ReadLine() ?? "{}"); }
        catch { return null; }
    }
}
