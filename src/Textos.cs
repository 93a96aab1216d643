using System.Text;
using UnityEngine;

namespace PribeTia;

/// <summary>Textos prontos pra tela: limpos, cortados, e os nomes de papel, cor e sabotagem.</summary>
public static class Textos
{
    /// <summary>
    /// Seguro pra pôr num rótulo: null vira "", controle vira espaço, as marcas de rich text ficam
    /// neutras (‹ ›, como Gravacao faz), aparado e cortado em max sem partir um emoji.
    /// </summary>
    public static string Limpo(string s, int max)
    {
        if (string.IsNullOrEmpty(s)) return "";
        var sb = new StringBuilder(s.Length);
        foreach (char ch in s) sb.Append(char.IsControl(ch) ? ' ' : ch == '<' ? '‹' : ch == '>' ? '›' : ch);
        return TextosDoSalvar.Cortar(sb.ToString().Trim(), max);
    }

    /// <summary>O nome do papel gravado, em português; um papel desconhecido fica como veio.</summary>
    public static string NomeDoPapel(string papel)
    {
        if (string.IsNullOrEmpty(papel)) return "?";
        switch (papel)
        {
            case "Crewmate": return "Tripulante";
            case "Impostor": return "Impostor";
            case "Scientist": return "Cientista";
            case "Engineer": return "Engenheiro";
            case "Shapeshifter": return "Metamorfo";
            case "Noisemaker": return "Barulhento";
            case "Phantom": return "Espectro";
            case "Tracker": return "Rastreador";
            case "Detective": return "Detetive";
            case "Viper": return "Víbora";
            case "Judge": return "Juiz";
            case "CrewmateGhost": return "Fantasma";
            case "ImpostorGhost": return "Fantasma impostor";
            case "GuardianAngel": return "Anjo da guarda";
            default: return Limpo(papel, 24);
        }
    }

    // As cores dos jogadores, na ordem de Anonimato.NOMES_DAS_CORES.
    static readonly Color32[] CORES =
    {
        new Color32(198, 17, 17, 255), new Color32(19, 46, 210, 255), new Color32(17, 128, 45, 255), new Color32(238, 84, 187, 255),
        new Color32(240, 125, 13, 255), new Color32(246, 246, 87, 255), new Color32(63, 71, 78, 255), new Color32(215, 225, 241, 255),
        new Color32(107, 47, 188, 255), new Color32(113, 73, 30, 255), new Color32(56, 255, 221, 255), new Color32(80, 240, 57, 255),
        new Color32(95, 29, 46, 255), new Color32(236, 192, 211, 255), new Color32(240, 231, 168, 255), new Color32(117, 133, 147, 255),
        new Color32(145, 136, 119, 255), new Color32(215, 100, 100, 255),
    };

    /// <summary>A cor do jogador (0..COR_MAXIMA); fora disso, cinza.</summary>
    public static Color CorDoJogador(int cor) => cor >= 0 && cor < CORES.Length ? CORES[cor] : new Color(0.5f, 0.5f, 0.5f, 1f);

    /// <summary>"RRGGBB", sem o #.</summary>
    public static string Hex(Color c)
    {
        Color32 k = c;
        return k.r.ToString("X2") + k.g.ToString("X2") + k.b.ToString("X2");
    }

    /// <summary>O nome de um sistema sabotado que não tem frase própria.</summary>
    public static string NomeDaSabotagem(string sis)
    {
        switch (sis)
        {
            case "Electrical": return "luzes";
            case "Comms": return "comunicação";
            case "Reactor": return "reator";
            case "Laboratory": return "sismógrafo";
            case "LifeSupp": return "oxigênio";
            case "HeliSabotage": return "colisão";
            case "MushroomMixupSabotage": return "cogumelos";
            case "Doors": return "portas";
            case "Sabotage": return "sabotagem";
            case "Ventilation": return "ventilação";
            case "Security": return "câmeras";
            case "Admin": return "admin";
            case "MedBay": return "enfermaria";
            default: return string.IsNullOrEmpty(sis) ? "?" : Limpo(sis, 24);
        }
    }
}
