/*
 * Builds a complete PNG in memory from a top-first RGBA byte buffer using only managed code: the
 * PNG signature, an IHDR chunk, one IDAT chunk holding the zlib-compressed scanlines, and an empty
 * IEND. Pedaco frames each chunk with a big-endian length, the type, the data and a CRC-32 from
 * the shared read-only table; Grande writes the big-endian integers. No mutable state is shared
 * between calls.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace PribeTia.Vendored;

// Um gravador de PNG próprio (RGBA 8 bits, sem filtro por linha): roda fora da thread do jogo, onde
// o EncodeToPNG da Unity não pode ser chamado.
public static class Png
{
    /// <summary>
    /// Built once when the type initialises: the standard CRC-32 lookup table that PNG chunks use,
    /// with one entry per byte value.
    /// </summary>
    static readonly uint[] _crc = Tabela();
    static uint[] Tabela()
    {
        var t = new uint[256];
        for (uint n = 0; n < 256; n++)
        {
            uint c = n;
            // Each entry runs eight steps of reflected bitwise division.
            for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            t[n] = c;
        }
        return t;
    }

    /// <summary>rgba tem largura×altura×4 bytes, a primeira linha em cima.</summary>
    public static byte[] Codificar(byte[] rgba, int largura, int altura)
    {
        // Longer buffers are accepted and the extra bytes ignored; shorter ones, null or
        // non-positive sizes throw.
        if (rgba == null || largura <= 0 || altura <= 0 || rgba.Length < largura * altura * 4)
            throw new ArgumentException("pixels não batem com " + largura + "x" + altura);
        using var saida = new MemoryStream();
        // The fixed eight-byte PNG file signature.
        saida.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        var ihdr = new byte[13];
        Grande(ihdr, 0, (uint)largura); Grande(ihdr, 4, (uint)altura);
        // The remaining three bytes stay zero: default compression, filter method 0 and no
        // interlacing.
        ihdr[8] = 8; ihdr[9] = 6;   // 8 bits, RGBA
        Pedaco(saida, "IHDR", ihdr);
        using (var dados = new MemoryStream())
        {
            // leaveOpen is true so dados can still be read after this stream is disposed. Disposal
            // flushes the final block, which is why ToArray comes after this using ends.
            using (var z = new ZLibStream(dados, CompressionLevel.Optimal, true))
            {
                int linha = largura * 4;
                // Each scanline is prefixed with filter type 0 (none), so a 2-pixel-wide image
                // writes 9 bytes per row.
                for (int y = 0; y < altura; y++) { z.WriteByte(0); z.Write(rgba, y * linha, linha); }
            }
            Pedaco(saida, "IDAT", dados.ToArray());
        }
        Pedaco(saida, "IEND", Array.Empty<byte>());
        return saida.ToArray();
    }

    /// <summary>
    /// The length counts only the data; the CRC covers the four type bytes plus the data, not the
    /// length.
    /// </summary>
    static void Pedaco(Stream s, string tipo, byte[] dados)
    {
        var cab = new byte[8];
        Grande(cab, 0, (uint)dados.Length);
        // Each type character is cast to a single byte, so the type must be four one-byte
        // characters.
        for (int i = 0; i < 4; i++) cab[4 + i] = (byte)tipo[i];
        s.Write(cab);
        s.Write(dados);
        // The CRC starts at all ones and is inverted at the end, as CRC-32 requires.
        uint c = 0xFFFFFFFFu;
        for (int i = 4; i < 8; i++) c = _crc[(c ^ cab[i]) & 0xFF] ^ (c >> 8);
        foreach (byte b in dados) c = _crc[(c ^ b) & 0xFF] ^ (c >> 8);
        var fim = new byte[4];
        Grande(fim, 0, c ^ 0xFFFFFFFFu);
        s.Write(fim);
    }

    /// <summary>
    /// Writes v big-endian: 256 becomes 00 00 01 00.
    /// </summary>
    static void Grande(byte[] b, int o, uint v) { b[o] = (byte)(v >> 24); b[o + 1] = (byte)(v >> 16); b[o + 2] = (byte)(v >> 8); b[o + 3] = (byte)v; }
}
