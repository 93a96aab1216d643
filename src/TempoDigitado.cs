using System;
using System.Globalization;

namespace PribeTia
{
    /// <summary>
    /// O tempo que se digita para ir até ele, como lido de um texto.
    /// Aceita "2:10", "130" e "2:05.5".
    /// </summary>
    public static class TempoDigitado
    {
        /// <summary>O erro que aparece quando o tempo não bate com o formato.</summary>
        public const string NAO_ENTENDI = "Não entendi o tempo. Use minutos:segundos, ex.: 2:10";

        /// <summary>
        /// Até três partes separadas por dois-pontos, só com dígitos; a última pode ter vírgula ou ponto decimal.
        /// Nada de sinal nem notação científica. Da segunda parte em diante, cada uma fica abaixo de 60.
        /// </summary>
        public static bool Ler(string s, out float segundos)
        {
            segundos = 0f;
            if (s == null) return false;
            s = s.Trim();
            // More than 16 characters is refused before any parsing.
            if (s.Length == 0 || s.Length > 16) return false;
            var partes = s.Split(':');
            if (partes.Length > 3) return false;
            double total = 0d;
            for (int i = 0; i < partes.Length; i++)
            {
                var p = partes[i].Trim();
                bool ultima = i == partes.Length - 1;
                if (p.Length == 0) return false;
                // Only digits are allowed. A comma or point is accepted only in the last part.
                foreach (char ch in p) if (!(ch >= '0' && ch <= '9')) { if (!(ultima && (ch == ',' || ch == '.'))) return false; }
                p = p.Replace(',', '.');
                // One separator, never at either edge: "2." and ".5" are refused, and "2.5.1" as
                // well.
                if (p.IndexOf('.') != p.LastIndexOf('.') || p.StartsWith(".") || p.EndsWith(".")) return false;
                double v;
                if (!double.TryParse(p, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out v)) return false;
                // Só o que vem depois da primeira parte é limitado: "90:30" é minuto, e "2:60" não passa.
                if (partes.Length > 1 && i > 0 && v >= 60) return false;
                // Each part shifts the total by 60. For example, "1:02:05.5" gives (1·60 + 2)·60 +
                // 5.5 = 3725.5.
                total = total * 60d + v;
            }
            if (total < 0 || total > 360000) return false;  // 0 até 100 h, de sobra para uma partida
            segundos = (float)total;
            return true;
        }
    }
}
