/*
 * Checks TempoDigitado.Ler on typed times: m:ss, bare seconds, h:mm:ss, and comma or dot decimals.
 * For example, 1:02:05.5 is 3600 + 120 + 5.5 = 3725.5.
 */
using Xunit;

namespace PribeTia.Testes;

public class TempoDigitadoTestes
{
    [Theory]
    [InlineData("2:10", 130f)]
    [InlineData("130", 130f)]
    [InlineData("2:05,5", 125.5f)]
    [InlineData("1:02:05.5", 3725.5f)]
    public void EntendeMinutosESegundos(string texto, float esperado)
    {
        Assert.True(TempoDigitado.Ler(texto, out float s));
        Assert.Equal(esperado, s, 3);
    }

    /// <summary>
    /// Seconds of 60 or more, signs, a leading dot, decimals outside the last part and empty text
    /// are all refused.
    /// </summary>
    [Theory]
    [InlineData("abc")]
    [InlineData("2:60")]
    [InlineData("-1")]
    [InlineData(".5")]
    [InlineData("1,5:10")]
    [InlineData("")]
    public void RecusaOQueNaoEhTempo(string texto) => Assert.False(TempoDigitado.Ler(texto, out _));
}
