using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace PribeTia;

/// <summary>
/// As partidas gravadas pelo servidor BELREREN BR valem 30 dias desde o começo: depois disso não
/// se baixam, não se mandam e são apagadas daqui. Roda fora da thread do jogo.
/// </summary>
public static class ValidadeDoBelrerenBr
{
    public const int DIAS = 30;

    /// <summary>Passou de 30 dias desde o começo. Um começo no futuro não venceu.</summary>
    public static bool Venceu(DateTime inicioUtc, DateTime agoraUtc)
        => inicioUtc <= agoraUtc && agoraUtc - inicioUtc >= TimeSpan.FromDays(DIAS);

    /// <summary>
    /// O começo da partida em UTC: o "inicio" do importada.json; sem ele, o nome da pasta (hora
    /// local). Nunca depois de agora.
    /// </summary>
    public static DateTime InicioDe(string pastaDaPartida, DateTime agoraUtc)
    {
        DateTime? inicio = null;
        try
        {
            string marca = Path.Combine(pastaDaPartida, Gravacao.MARCA_IMPORTADA);
            if (File.Exists(marca))
            {
                using var d = JsonDocument.Parse(File.ReadAllText(marca));
                if (d.RootElement.TryGetProperty("inicio", out var i) && i.ValueKind == JsonValueKind.String
                    && DateTime.TryParse(i.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var t))
                    inicio = t;
            }
        }
        catch { }
        if (inicio == null && DateTime.TryParseExact(Path.GetFileName(pastaDaPartida ?? ""), "yyyy-MM-dd_HH-mm-ss",
                CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var local))
            inicio = local.ToUniversalTime();
        return inicio == null || inicio.Value > agoraUtc ? agoraUtc : inicio.Value;
    }

    public sealed class Varredura
    {
        public readonly List<string> Mensagens = new List<string>();
        public int Apagadas;
    }

    /// <summary>
    /// Apaga as partidas do servidor que venceram (pastas datadas de pastaPartidas) e o que sobrou
    /// vencido em pastaBaixando (downloads e pastas mandar-…).
    /// </summary>
    public static Varredura Varrer(string pastaPartidas, string pastaBaixando, DateTime agoraUtc)
    {
        var r = new Varredura();
        try
        {
            if (Directory.Exists(pastaPartidas))
                foreach (var d in Directory.GetDirectories(pastaPartidas))
                {
                    string nome = Path.GetFileName(d);
                    if (!DateTime.TryParseExact(nome, "yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out _)) continue;
                    if (!DoServidor(d) || !Venceu(InicioDe(d, agoraUtc), agoraUtc)) continue;
                    if (Apagar(pastaPartidas, d, out string porque)) { r.Apagadas++; r.Mensagens.Add("venceu (" + DIAS + " dias): apaguei " + nome); }
                    else r.Mensagens.Add("venceu, mas não apaguei " + nome + ": " + porque);
                }
            if (Directory.Exists(pastaBaixando))
                foreach (var d in Directory.GetDirectories(pastaBaixando))
                {
                    string nome = Path.GetFileName(d);
                    DateTime? inicio = null;
                    if (nome.StartsWith(MandarPartida.PREFIXO_PASTA, StringComparison.Ordinal))
                        foreach (var f in Directory.GetFiles(d)) inicio ??= MandarPartida.DataDoNome(Path.GetFileName(f));
                    inicio ??= Directory.GetLastWriteTimeUtc(d);
                    if (!Venceu(inicio.Value, agoraUtc)) continue;
                    if (Apagar(pastaBaixando, d, out string porque)) r.Mensagens.Add("sobra vencida em .baixando: apaguei " + nome);
                    else r.Mensagens.Add("sobra vencida em .baixando, não apaguei " + nome + ": " + porque);
                }
        }
        catch (Exception e) { r.Mensagens.Add("varredura: " + e.Message); }
        return r;
    }

    // Do servidor: importada.json dele (de BELREREN BR, ou com o id do servidor) ou o cabeçalho com a origem dele.
    static bool DoServidor(string pasta)
    {
        try
        {
            string marca = Path.Combine(pasta, Gravacao.MARCA_IMPORTADA);
            if (File.Exists(marca))
            {
                using var d = JsonDocument.Parse(File.ReadAllText(marca));
                var r = d.RootElement;
                if (r.TryGetProperty("servidor", out _)) return true;
                if (r.TryGetProperty("de", out var de) && de.ValueKind == JsonValueKind.String && de.GetString() == "BELREREN BR") return true;
            }
            string filme = Path.Combine(pasta, "filme.ndjson");
            if (!File.Exists(filme)) return false;
            using var sr = new StreamReader(filme);
            string l = sr.ReadLine();
            if (string.IsNullOrEmpty(l)) return false;
            using var c = JsonDocument.Parse(l);
            return c.RootElement.TryGetProperty("origem", out var o) && o.ValueKind == JsonValueKind.String && o.GetString() == Gravacao.ORIGEM_BELREREN_BR;
        }
        catch { return false; }
    }

    // Só uma pasta direto debaixo da raiz, sem link nem subpasta-link dentro.
    static bool Apagar(string raiz, string dir, out string porque)
    {
        porque = null;
        try
        {
            var d = new DirectoryInfo(dir);
            if (!string.Equals(Path.GetFullPath(d.Parent.FullName).TrimEnd(Path.DirectorySeparatorChar), Path.GetFullPath(raiz).TrimEnd(Path.DirectorySeparatorChar), StringComparison.Ordinal))
            { porque = "fora da pasta"; return false; }
            if ((d.Attributes & FileAttributes.ReparsePoint) != 0) { porque = "é um link"; return false; }
            foreach (var item in d.EnumerateFileSystemInfos("*", SearchOption.AllDirectories))
                if ((item.Attributes & FileAttributes.ReparsePoint) != 0) { porque = "tem link dentro (" + item.Name + ")"; return false; }
            d.Delete(true);
            return true;
        }
        catch (Exception e) { porque = e.Message; return false; }
    }
}
