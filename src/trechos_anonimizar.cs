using System.Collections.Generic;
using System.Text;
using System.Text.Json;

namespace PribeTia;

// Máscara dos nomes e do chat na hora de publicar.
public sealed class PessoaAnonima
{
    public int Id = -1, Cor = -1;          // -1 = não apareceu na linha gente
    public string Real, Anonimo;           // Real = o nome original; Anonimo = o que entra no lugar
    public bool Autor;                     // é quem gravou: o nome dele pode ficar
    internal readonly List<string> Nomes = new List<string>();   // variantes do nome
    internal readonly List<string[]> Palavras = new List<string[]>(); // cada nome dividido nas próprias palavras
    internal readonly List<string> Pedacos = new List<string>(); // pedaços do nome
    internal readonly List<string[]> PedacosSeguidos = new List<string[]>(); // sequências de pedaços do nome
}

/// <summary>
/// The output of an anonymisation: the rewritten bytes, counters for the summary, and the mapping
/// from person to mask.
/// </summary>
public sealed class Anonimizacao
{
    public byte[] Bytes;
    public bool EsconderNomes, EsconderChat;
    public int NomesTrocados, MencoesTrocadas, FalasTiradas, LinhasReescritas, LinhasQuebradasTiradas;
    public int HostsTrocados;                       // quantas vezes o "host" foi trocado
    public int NomesQueSaoCor;                      // nicks que são também uma cor
    public readonly List<PessoaAnonima> Pessoas = new List<PessoaAnonima>();
    public bool ManterAutor = true;
    internal Anonimato.Trocador Trocador;

    public bool HostTrocado => HostsTrocados > 0;

    /// <summary>
    /// Text passes through unchanged unless names are hidden and a replacer exists.
    /// </summary>
    public string Texto(string s)
        => (EsconderNomes && Trocador != null) ? Trocador.Texto(s) : s;

    public string Resumo
    {
        get
        {
            var s = new StringBuilder();
            // Human-readable summary. The per-person list appears only when names are hidden.
            s.Append("nomes ").Append(EsconderNomes ? "escondidos" : "reais")
             .Append(", chat ").Append(EsconderChat ? "tirado" : "mantido");
            if (EsconderNomes)
            {
                s.Append(": ").Append(NomesTrocados).Append(" nome(s) na linha gente, ")
                 .Append(MencoesTrocadas).Append(" menção(ões) em texto");
                if (HostTrocado) s.Append(", host trocado");
                if (!ManterAutor) s.Append(", quem gravou também vira cor");
                if (NomesQueSaoCor > 0) s.Append(", ").Append(NomesQueSaoCor).Append(" nick(s) de cor continuam no chat");
                s.Append(" [");
                bool prim = true;
                foreach (var p in Pessoas)
                {
                    if (!prim) s.Append(", ");
                    prim = false;
                    // People marked Autor are listed as kept instead of showing a mask.
                    s.Append(p.Id).Append('→').Append(p.Autor ? "(quem gravou, fica)" : p.Anonimo);
                }
                s.Append(']');
            }
            if (EsconderChat) s.Append("; ").Append(FalasTiradas).Append(" fala(s) tirada(s)");
            s.Append("; ").Append(LinhasReescritas).Append(" linha(s) reescrita(s)");
            if (LinhasQuebradasTiradas > 0) s.Append(", ").Append(LinhasQuebradasTiradas).Append(" linha(s) ilegível(is) tirada(s)");
            return s.ToString();
        }
    }
}
