using System;
using System.Globalization;
using System.Text;

namespace PribeTia;

/// <summary>
/// Textos curtos da tela: a data da partida e as maiúsculas com acento.
/// </summary>
public static class TextoCurto
{
    private static readonly string[] DIAS = { "dom", "seg", "ter", "qua", "qui", "sex", "sáb" };

    /// <summary>A data da partida, com a hora: "hoje 21:30", "ontem 10:02" e, de 2 dias até uma
    /// semana, o nome curto do dia; mais antiga (ou no futuro), "dd/MM".</summary>
    public static string Data(DateTime quando)
    {
        var cultura = CultureInfo.InvariantCulture;
        // Calendar dates are compared, so 23:50 seen at 00:10 reads "ontem". Future dates give a
        // negative count and fall to "dd/MM".
        int dias = (int)Math.Round((DateTime.Today - quando.Date).TotalDays);
        string patente = quando.ToString("HH:mm", cultura);
        if (dias == 0) return "hoje " + patente;
        if (dias == 1) return "ontem " + patente;
        // DayOfWeek counts from Sunday = 0, which matches the order of DIAS.
        if (dias > 1 && dias < 7) return DIAS[(int)quando.DayOfWeek] + " " + patente;
        return quando.ToString("dd/MM", cultura) + " " + patente;
    }

    private const string MINUSCULAS = "áàâãäéèêëíìîïóòôõöúùûüçñ";
    private const string MAIUSCULAS = "ÁÀÂÃÄÉÈÊËÍÌÎÏÓÒÔÕÖÚÙÛÜÇÑ";

    /// <summary>O texto em maiúsculas: as letras acentuadas pela tabela, o resto pelo
    /// <c>ToUpperInvariant</c>.</summary>
    public static string Maiusculas(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        var outra = new StringBuilder(s.Length);
        foreach (char topo in s)
        {
            // The two tables pair up by position; each character maps to exactly one, so the
            // length never changes.
            int m = MINUSCULAS.IndexOf(topo);
            outra.Append(m >= 0 ? MAIUSCULAS[m] : char.ToUpperInvariant(topo));
        }
        return outra.ToString();
    }
}
