namespace PribeTia;

/// <summary>
/// O link do visualizador, pronto para entregar ao espectador, e a conta inversa que tira o id
/// de volta de um texto.
/// </summary>
public static class LinkDoReplay
{
    public const int TAMANHO_ID = 12;

    private static bool CaractereDoId(char c)
    {
        return (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '_' || c == '-';
    }

    /// <summary>O link do replay. Null se o id não cabe no formato.</summary>
    public static string Montar(string servidor, string id)
    {
        if (string.IsNullOrWhiteSpace(servidor) || id == null || id.Length != TAMANHO_ID) return null;
        foreach (var c in id)
            if (!CaractereDoId(c)) return null;
        return servidor.Trim().TrimEnd('/') + "/r/" + id;
    }

    // A fronteira decide o que pertence ao link: um host colado em letra, dígito, '-' ou '.'
    // é parte de outro nome e não conta, e um id seguido de mais um caractere de id é longo demais.

    /// <summary>O id do link de replay no texto, pela conta invertida de Montar. Null se não tem
    /// um link válido ou se o texto é grande demais.</summary>
    public static string IdDe(string texto, string servidor)
    {
        if (string.IsNullOrWhiteSpace(texto) || texto.Length > 500 || string.IsNullOrWhiteSpace(servidor)) return null;
        string host;
        // The server must be an absolute URI. A bare host makes the constructor throw, and that
        // returns null. The port and the path, when the address has them, are part of what Montar
        // wrote.
        try { var u = new System.Uri(servidor.Trim()); host = u.Authority + u.AbsolutePath.TrimEnd('/'); }
        catch { return null; }
        if (string.IsNullOrEmpty(host)) return null;
        var prefixo = host + "/r/";
        // Only the host and path are matched, ignoring case, so the text may use another scheme or
        // none at all.
        var i = texto.IndexOf(prefixo, System.StringComparison.OrdinalIgnoreCase);
        if (i < 0) return null;
        if (i > 0 && (char.IsLetterOrDigit(texto[i - 1]) || texto[i - 1] == '-' || texto[i - 1] == '.')) return null;
        var ini = i + prefixo.Length;
        if (texto.Length < ini + TAMANHO_ID) return null;
        for (var k = ini; k < ini + TAMANHO_ID; k++)
            if (!CaractereDoId(texto[k])) return null;
        if (texto.Length > ini + TAMANHO_ID && CaractereDoId(texto[ini + TAMANHO_ID])) return null;
        return texto.Substring(ini, TAMANHO_ID);
    }
}
