/*
 * Checks that the mod loads with no warning lines in the startup log, that it writes its default
 * config entries, and that it points at this session's community. It then opens the list through
 * the REPLAYS button and closes it once with Escape and once with ×.
 */
using System.IO;
using System.Linq;
using Anfitriao;
using UnityEngine;
using Xunit;

namespace PribeTia.Testes;

public class Inicio
{
    [Fact]
    public void OModLigaPoeOBotaoNoMenuEAListaAbreEFecha()
    {
        Sessao.Ligar();
        Assert.True(Sessao.NoLog("[replay] carregado"));
        // Any startup log line that begins with "Warning" fails the test.
        Assert.DoesNotContain(Sessao.LogDoInicio, l => l.StartsWith("Warning"));
        string cfg = File.ReadAllText(Path.Combine(Sessao.PastaDoJogo, "BepInEx", "config", "com.belreren.replay.cfg"));
        Assert.Contains("[Celular]", cfg);
        Assert.Contains("Gravador = true", cfg);
        Assert.Contains("TelaDeVitoria = true", cfg);
        Assert.Equal(Sessao.UrlDaComunidade, Comunidade.Url);
        Assert.True(Sessao.Mostra("REPLAYS"));

        Sessao.Clicar("REPLAYS");
        Assert.True(TelaLista.Aberta);
        // Five frames let the tabs draw before their labels are checked.
        Motor.Quadros(5);
        Assert.True(Sessao.Mostra("HISTÓRICO"));
        Assert.True(Sessao.Mostra("SALVOS"));
        Sessao.Tecla(KeyCode.Escape);
        Assert.False(TelaLista.Aberta);
        Assert.False(Sessao.Mostra("HISTÓRICO"));

        Sessao.Clicar("REPLAYS");
        Motor.Quadros(5);
        Sessao.Clicar("×");
        Assert.False(TelaLista.Aberta);
    }
}
