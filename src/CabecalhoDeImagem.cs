namespace PribeTia
{
    // Mede o tamanho em pixels de uma imagem só pelo cabeçalho — SEM decodificar (PNG e JPEG).
    // Existe por uma razão de segurança: uma imagem de poucos KB pode *declarar* 50 mil × 50 mil
    // pixels e estourar a memória ao decodificar. Por isso a conferência tem que acontecer ANTES
    // da decodificação — é o que CabeNoLimite faz.
    public static class CabecalhoDeImagem
    {
        // 921.600 pixels (1280 × 720).
        public const int MAXIMO_PIXELS = 921600;
        public const int MAXIMO_LADO = 2048;    // cada lado tem que caber no teto da textura

        // true quando o buffer traz a assinatura e o tamanho vem inteiro; largura/altura = 0 quando não.
        public static bool Medir(byte[] b, out int largura, out int altura)
        {
            largura = altura = 0;
            // 24 bytes is the least needed to reach the PNG width and height at offsets 16 to 23.
            if (b == null || b.Length < 24) return false;

            // PNG: assinatura de 8 bytes + bloco IHDR de 13 bytes; IHDR é sempre o primeiro.
            if (b[0] == 137 && b[1] == 80 && b[2] == 78 && b[3] == 71 &&
                b[12] == 73 && b[13] == 72 && b[14] == 68 && b[15] == 82) // bytes 12-15 = "IHDR"
            {
                // Width and height are 4-byte big-endian values read into long, so a set top bit
                // stays positive and is then refused below. For example, bytes 00 00 05 00 give
                // 1280.
                long l = ((long)b[16] << 24) | ((long)b[17] << 16) | ((long)b[18] << 8) | b[19]; // big-endian
                long a = ((long)b[20] << 24) | ((long)b[21] << 16) | ((long)b[22] << 8) | b[23];
                if (l <= 0 || a <= 0 || l > int.MaxValue || a > int.MaxValue) return false;
                largura = (int)l; altura = (int)a;
                return true;
            }

            // JPEG: é uma sequência de segmentos marcados por 0xFF. Andamos de segmento em
            // segmento até achar um marcador SOF (0xC0 a 0xCF); DHT/JPG/DAC (0xC4/0xC8/0xCC)
            // ficam de fora de propósito. Fim do arquivo antes da imagem: sem medida, sem
            // decodificar. Nunca há leitura fora do buffer.
            if (b[0] == 0xFF && b[1] == 0xD8)
            {
                int p = 2;
                // p + 3 < Length keeps the two length bytes at p + 2 and p + 3 inside the buffer.
                while (p + 3 < b.Length)
                {
                    if (b[p] != 0xFF) return false;                 // dessincronizou: recusa
                    byte marc = b[p + 1];
                    if (marc == 0xFF) { p++; continue; }            // fill bytes entre marcadores
                    if (marc == 0x01 || (marc >= 0xD0 && marc <= 0xD8)) { p += 2; continue; } // TEM/RST: sem tamanho
                    if (marc == 0xD9 || marc == 0xDA) return false; // EOI/SOS antes do frame: recusa
                    // The length counts its own two bytes. For example, a segment at p = 2 with
                    // tam = 16 puts the next marker at 20.
                    int tam = (b[p + 2] << 8) | b[p + 3];           // inclui o próprio campo
                    if (tam < 2) return false;
                    if ((marc >= 0xC0 && marc <= 0xCF)
                        && marc != 0xC4 && marc != 0xC8 && marc != 0xCC) // C4/C8/CC = DHT/JPG/DAC
                    {
                        // SOF needs bytes through p + 8: length (2), precision (1), height (2) and
                        // width (2).
                        if (p + 8 >= b.Length) return false;        // SOF incompleto dentro do buffer
                        altura = (b[p + 5] << 8) | b[p + 6];        // precisão(1) pulada
                        largura = (b[p + 7] << 8) | b[p + 8];
                        if (largura <= 0 || altura <= 0) return false; // SOF zerado: recusa
                        return true;
                    }
                    p += 2 + tam;                                   // próximo segmento
                }
            }
            return false;
        }

        // A porta do tamanho: true quando dá pra ler e os dois lados cabem nos limites. Devolve
        // false pra bytes inválidos OU grandes demais — e em qualquer caso antes de decodificar.
        public static bool CabeNoLimite(byte[] b, int maximoPixels = MAXIMO_PIXELS)
        {
            int l, a;
            if (!Medir(b, out l, out a)) return false;
            // Both sides are checked before the product, which is taken in long. For example, 2048
            // × 2048 = 4,194,304 passes the side limit but fails the 921,600 pixel limit.
            return l <= MAXIMO_LADO && a <= MAXIMO_LADO && (long)l * a <= maximoPixels;
        }
    }
}
