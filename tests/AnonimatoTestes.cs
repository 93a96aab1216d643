/*
 * Checks Anonimato.Aplicar on small gzip clips made of one JSON event per line. Hiding names must
 * strip other players' names, both from events and from chat text, while "Ana" stays. Hiding chat
 * must drop the speech events and count them.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Xunit;

namespace PribeTia.Testes;

public class AnonimatoTestes
{
    static byte[] Clipe(params string[] linhas)
    {
        using var ms = new MemoryStream();
        // The gzip stream leaves ms open and is disposed before ToArray, so the gzip trailer is
        // already in the buffer when the bytes are taken.
        using (var gz = new GZipStream(ms, CompressionLevel.Fastest, true))
        {
            var b = Encoding.UTF8.GetBytes(string.Join("\n", linhas) + "\n");
            gz.Write(b, 0, b.Length);
        }
        return ms.ToArray();
    }

    static string Texto(byte[] clipe)
    {
        using var gz = new GZipStream(new MemoryStream(clipe), CompressionMode.Decompress);
        using var sr = new StreamReader(gz);
        return sr.ReadToEnd();
    }

    [Fact]
    public void TiraOsNomesDosOutrosDaGenteEDoChatEMantemOAutor()
    {
        // Adds a meeting speech event after the first two lines of the match, and its text names
        // Bruno, so the check also covers names mentioned inside chat.
        var clipe = Clipe(Filmes.Partida.Take(2).Append("{\"t\":2.5,\"e\":\"fala\",\"i\":2,\"texto\":\"vi o Bruno no duto\",\"reuniao\":true}").ToArray());
        var r = Anonimato.Aplicar(clipe, esconderNomes: true, esconderChat: false);
        string t = Texto(r.Bytes);
        Assert.DoesNotContain("Bruno", t);
        Assert.DoesNotContain("Céu", t);
        Assert.Contains("\"Ana\"", t);
        Assert.True(r.NomesTrocados >= 2);
        Assert.True(r.MencoesTrocadas >= 1);
    }

    [Fact]
    public void EsconderOChatTiraAsFalas()
    {
        var clipe = Clipe(Filmes.Partida);
        var r = Anonimato.Aplicar(clipe, esconderNomes: false, esconderChat: true);
        Assert.DoesNotContain("\"fala\"", Texto(r.Bytes));
        Assert.Equal(1, r.FalasTiradas);
    }
}
