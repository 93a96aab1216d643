/*
 * Builds the match data the tests feed the mod: hand-written NDJSON films made of a header, a
 * player list, position snapshots and kill events; folders that hold a film as filme.ndjson; and
 * gzip-packed saved moments that put one cut line before a film. Limpar empties the mod's match,
 * import and save folders. Gravada plays and records one real match per process and caches its
 * lines so a later test can restore the folder. Reler starts a catalogue reload and blocks until
 * it is done. Pasta and Importar are recomputed from Sessao.PastaDoMod on each access.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace PribeTia.Testes;

// Pastas de partida e momentos feitos à mão, no formato que o mod lê.
public static class Partidas
{
    public static string Pasta => Path.Combine(Sessao.PastaDoMod, "partidas");
    public static string Importar => Path.Combine(Sessao.PastaDoMod, "importar");

    /// <summary>
    /// Deletes partidas, importar and salvos recursively and skips any that are missing, so a test
    /// starts with no matches, imports or saves left by an earlier one.
    /// </summary>
    public static void Limpar()
    {
        foreach (var d in new[] { Pasta, Importar, Path.Combine(Sessao.PastaDoMod, "salvos") })
            if (Directory.Exists(d)) Directory.Delete(d, true);
    }

    // (id, nome, papel, impostor) de cada jogador; o primeiro é quem gravou.
    public static string[] Filme(int mapId, (int Id, string Nome, string Papel, bool Imp)[] gente, float duracao, int kills, string extraCabecalho = "")
    {
        // The header object closes right after extraCabecalho, so that text must start with a
        // comma, e.g. ",\"x\":1". Each player's colour is Id % 18 (id 7 → 7, id 20 → 2), and the
        // snapshot at t 0 places players at x = 0, 100, 200 in list order.
        var l = new List<string>
        {
            "{\"e\":\"cabecalho\",\"v\":3,\"mapId\":" + mapId + ",\"eu\":" + gente[0].Id + ",\"host\":\"" + gente[0].Nome + "\"" + extraCabecalho + "}",
            "{\"e\":\"gente\",\"p\":[" + string.Join(",", gente.Select(p => "{\"i\":" + p.Id + ",\"nome\":\"" + p.Nome + "\",\"cor\":" + p.Id % 18
                + ",\"papel\":\"" + p.Papel + "\"" + (p.Imp ? ",\"imp\":true" : "") + "}")) + "]}",
            "{\"t\":0,\"q\":[" + string.Join(",", gente.Select((p, i) => "[" + p.Id + "," + i * 100 + ",0,0,-1]")) + "]}",
        };
        // Kill k happens at t = 1 + k and is always by the first player on the second, so kills >
        // 0 needs at least two players; with kills 3 the events fall at 1, 2 and 3 s.
        for (int k = 0; k < kills; k++)
            l.Add("{\"t\":" + (1 + k) + ",\"e\":\"kill\",\"a\":" + gente[0].Id + ",\"v\":" + gente[1].Id + ",\"x\":1,\"y\":0}");
        // This closing snapshot, which holds only the first player, sets the film's end at
        // duracao; the invariant culture keeps a dot in the number, e.g. 33.5 rather than 33,5.
        l.Add("{\"t\":" + duracao.ToString(CultureInfo.InvariantCulture) + ",\"q\":[[" + gente[0].Id + ",300,0,0,-1]]}");
        return l.ToArray();
    }

    public static string Criar(string id, string[] linhas, string raiz = null, DateTime? escritaUtc = null)
    {
        string dir = Path.Combine(raiz ?? Pasta, id);
        Directory.CreateDirectory(dir);
        string f = Path.Combine(dir, "filme.ndjson");
        File.WriteAllLines(f, linhas);
        // The folder's time is set after the file is written, because creating the file inside the
        // folder changes the folder's own write time.
        if (escritaUtc != null) { File.SetLastWriteTimeUtc(f, escritaUtc.Value); Directory.SetLastWriteTimeUtc(dir, escritaUtc.Value); }
        return dir;
    }

    // Um momento salvo (.belreren): gzip com a linha "trecho" e o filme.
    public static byte[] Momento(string origem, string titulo, string[] filme, float ini, float fim)
    {
        var linhas = new List<string> { "{\"e\":\"trecho\",\"v\":1,\"origem\":\"" + origem + "\",\"titulo\":\"" + titulo + "\",\"cortes\":[["
            + ini.ToString(CultureInfo.InvariantCulture) + "," + fim.ToString(CultureInfo.InvariantCulture) + "]],\"camera\":[]}" };
        linhas.AddRange(filme);
        using var ms = new MemoryStream();
        // leaveOpen true keeps ms usable after the gzip stream is disposed, and disposing it here,
        // before ToArray, writes the gzip trailer into ms.
        using (var gz = new GZipStream(ms, CompressionLevel.Fastest, true))
        {
            var b = Encoding.UTF8.GetBytes(string.Join("\n", linhas) + "\n");
            gz.Write(b, 0, b.Length);
        }
        return ms.ToArray();
    }

    // A partida de exemplo, jogada e gravada uma vez por processo; a pasta volta se um teste a apagou.
    static string _gravada;
    static string[] _linhasDaGravada;
    public static string Gravada()
    {
        // The first call turns the session on, closes the list screen and plays a real match,
        // keeping its lines. Later calls only rewrite filme.ndjson under Pasta, and only when the
        // folder has been deleted.
        if (_gravada == null)
        {
            Sessao.Ligar();
            if (TelaLista.Aberta) TelaLista.Fechar();
            _gravada = GravacaoDaPartida.Jogar();
            _linhasDaGravada = File.ReadAllLines(Path.Combine(_gravada, "filme.ndjson"));
        }
        else if (!Directory.Exists(_gravada)) Criar(Path.GetFileName(_gravada), _linhasDaGravada);
        return _gravada;
    }

    // Espera a leitura do catálogo pedida agora terminar.
    public static void Reler()
    {
        // The read count is taken before the reload, so the wait needs a new read rather than one
        // that already finished, and it also waits for reading and indexing to be over.
        int antes = Catalogo.Leituras;
        Catalogo.Recarregar();
        Sessao.Esperar(() => Catalogo.Leituras > antes && !Catalogo.Lendo && !Catalogo.Indexando);
    }

    /// <summary>
    /// Player tables for Filme. The first entry is the recorder and, in kill events, the killer;
    /// the second entry is the victim.
    /// </summary>
    public static readonly (int, string, string, bool)[] Polus = { (0, "Ana", "Crewmate", false), (1, "Bruno", "Impostor", true), (2, "Céu", "Scientist", false) };
    public static readonly (int, string, string, bool)[] Skeld = { (3, "Ana", "Shapeshifter", true), (4, "José Ávila", "Engineer", false), (5, "Dani", "Crewmate", false) };
    public static readonly (int, string, string, bool)[] Fungle = { (7, "Ana", "Engineer", false), (8, "Rita", "Phantom", true) };
}
