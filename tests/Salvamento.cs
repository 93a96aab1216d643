/*
 * Drives the replay UI end to end to save, adjust, restore and edit moments of the recorded sample
 * match, then checks what landed on disk. Most tests start with NaPartida, which wipes the mod
 * folders and reopens the cached match, so Salvos() sees only what the test itself made. Replaced
 * saves are expected in salvos/.substituidos. The editor test reads the project back from the
 * edicoes folder after each action. Every test ends by leaving the replay, so the next one starts
 * outside it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Anfitriao;
using UnityEngine;
using Xunit;

namespace PribeTia.Testes;

// Salvar, ajustar e editar momentos da partida de exemplo (Bruno mata Céu em 5,5 s).
public class Salvamento
{
    static string PastaSalvos => Path.Combine(Sessao.PastaDoMod, "salvos");
    /// <summary>
    /// True when exactly one folder in .substituidos starts with the save's folder name. If
    /// .substituidos doesn't exist, GetDirectories throws instead of returning false.
    /// </summary>
    static bool Substituido(string pasta) => Directory.GetDirectories(Path.Combine(PastaSalvos, ".substituidos"), Path.GetFileName(pasta) + "*").Length == 1;
    /// <summary>
    /// Dot-named folders such as .substituidos are left out, so only visible saves count; the
    /// result is empty when salvos is missing.
    /// </summary>
    static string[] Salvos() => Directory.Exists(PastaSalvos) ? Directory.GetDirectories(PastaSalvos).Where(d => !Path.GetFileName(d).StartsWith(".")).ToArray() : new string[0];

    /// <summary>
    /// Starts from empty folders and the cached match, opens it as Tripulante, presses Space, jumps
    /// to t and lets three frames pass before the caller acts.
    /// </summary>
    static void NaPartida(float t)
    {
        Partidas.Limpar();
        Partidas.Gravada();
        Sessao.Assistir("Tripulante");
        Sessao.Tecla(KeyCode.Space);
        Tocador.Pular(t);
        Motor.Quadros(3);
    }

    // M salva o momento e o cartão aparece.
    static string SalvarComM()
    {
        // Single fails on zero saves or several, so this relies on NaPartida having emptied
        // salvos.
        Sessao.Tecla(KeyCode.M);
        Assert.True(Sessao.Esperar(() => Sessao.Mostra("✔ SALVO")));
        return Salvos().Single();
    }

    static void Campo(string rotulo, string texto)
    {
        // Last picks the most recently drawn text with that label, and the field is clicked 70 px
        // to the right of the label's right edge. Forty backspaces clear up to forty characters
        // already in the field, and the frame before Return lets the typed text arrive first.
        var r = Sessao.Textos().Last(p => p.Texto.Trim() == rotulo).Retangulo;
        Sessao.Clicar(r.xMax + 70f, r.center.y);
        Anfitriao.Entrada.Digitar(new string('\b', 40) + texto);
        Motor.Quadro();
        Sessao.Tecla(KeyCode.Return);

    }

    [Fact]
    public void MSalvaOMomentoComCapaEDesfazerGuardaNosSubstituidos()
    {
        // At 7 s the kill at 5.5 s is behind the playhead, so the saved moment is named after it.
        NaPartida(7f);
        string pasta = SalvarComM();
        Assert.True(File.Exists(Path.Combine(pasta, "trecho.belreren")));
        Assert.Contains("Kill de Bruno", File.ReadAllText(Path.Combine(pasta, "info.json")));
        var png = File.ReadAllBytes(Path.Combine(pasta, "capa.png"));
        // The cover image must begin with the fixed four-byte header, not merely exist.
        Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, png.Take(4));

        // Undo moves the save into .substituidos rather than deleting it, so Salvos() is empty but
        // Substituido finds the folder.
        Sessao.Clicar("DESFAZER");
        Assert.True(Sessao.Esperar(() => Sessao.Mostra("Desfeito")));
        Assert.Empty(Salvos());
        Assert.True(Substituido(pasta));
        Sessao.SairDoReplay();
    }

    [Fact]
    public void AjustarArrastaDigitaCortaENomeiaAntesDoPronto()
    {
        NaPartida(7f);
        string antigo = SalvarComM();
        Sessao.Clicar("AJUSTAR");
        Motor.Quadros(5);
        // The cut starts out 0:10 long. Dragging ] 300 px to the left leaves 0:07, and a start of
        // 0:02 then gives 0:05, i.e. 7 − 2. Text like abc is refused with a message and changes
        // nothing.
        Assert.True(Sessao.Mostra("AJUSTAR  0:10"));

        // A pega ] arrastada pra esquerda encurta o corte.
        var pega = Sessao.Textos().Last(p => p.Texto == "]").Retangulo;
        Sessao.Arrastar(pega.center.x, pega.center.y, pega.center.x - 300f, pega.center.y);
        Assert.True(Sessao.Mostra("AJUSTAR  0:07"));

        Campo("COMEÇA", "abc");
        Assert.True(Sessao.Mostra("Não entendi o tempo"));
        Campo("COMEÇA", "0:02");
        Assert.True(Sessao.Mostra("AJUSTAR  0:05"));

        Tocador.Pular(20f);
        Sessao.Clicar("MAIS");
        Sessao.Clicar("+ OUTRO CORTE");
        string cortes;
        // Only the part after the arrow is the cut list; two cuts split on ", " give two items.
        lock (Sessao.Log) cortes = Sessao.Log.Last(l => l.Contains("+ OUTRO CORTE → "));
        Assert.Equal(2, cortes.Split(" → ")[1].Split(", ").Length);
        Sessao.Clicar("MAIS");

        // PRONTO refuses a one-letter name. A valid name replaces the save, so Salvos stays at one
        // and the old folder goes to .substituidos.
        Campo("NOME", "A");
        Sessao.Clicar("PRONTO");
        Assert.True(Sessao.Mostra("O nome precisa de pelo menos 3 letras."));
        Campo("NOME", "Fuga pelo duto");
        Sessao.Clicar("PRONTO");
        Assert.True(Sessao.Esperar(() => Sessao.Mostra("✔ AJUSTADO")));
        var novo = Salvos().Single();
        Assert.Contains("Fuga pelo duto", File.ReadAllText(Path.Combine(novo, "info.json")));
        Assert.True(Substituido(antigo));

        // VOLTA O DE ANTES traz o antigo; ajustado de novo, SALVAR COMO OUTRO deixa os dois.
        Sessao.Clicar("DESFAZER (VOLTA O DE ANTES)");
        Assert.True(Sessao.Esperar(() => Sessao.Mostra("Voltou o de antes")));
        // Restoring brings back the old folder under its own name, not a copy under a new one.
        Assert.Equal(Path.GetFileName(antigo), Path.GetFileName(Salvos().Single()));
        Sessao.BotaoReplay();
        Sessao.Clicar("AJUSTAR O ÚLTIMO SALVO");
        Motor.Quadros(5);
        // Setting the end to 0:09 and then choosing SALVAR COMO OUTRO adds a save beside the
        // restored one instead of replacing it.
        Campo("TERMINA", "0:09");
        Sessao.Clicar("MAIS");
        Sessao.Clicar("SALVAR COMO OUTRO");
        Assert.True(Sessao.Esperar(() => Sessao.Mostra("✔ SALVO COMO OUTRO")));
        Assert.Equal(2, Salvos().Length);
        Sessao.SairDoReplay();
    }

    [Fact]
    public void SalvarInteiraNoHistoricoEDosSalvosAssistirEEditar()
    {
        Partidas.Limpar();
        Partidas.Gravada();
        if (Palco.Montado) Sessao.SairDoReplay();
        Sessao.AbrirNaAba("HISTÓRICO");
        Sessao.Esperar(() => Sessao.Mostra("Tripulante"));
        Sessao.Passar("Tripulante");
        Sessao.Clicar("SALVAR INTEIRA");
        // A predicate that is never true just waits out the timeout, here one second, so the next
        // click lands after the UI has reacted.
        Sessao.Esperar(() => false, 1);
        Sessao.Clicar("SALVAR");
        Assert.True(Sessao.Esperar(() => PribeTia.Salvos.Listar().Count == 1));
        var s = PribeTia.Salvos.Listar().Single();
        Assert.True(s.PartidaInteira);

        Sessao.Tecla(KeyCode.Escape);
        Sessao.AbrirNaAba("SALVOS");
        Assert.True(Sessao.Esperar(() => Sessao.Mostra(s.Titulo)));
        Sessao.Clicar(s.Titulo);
        Sessao.Clicar("ASSISTIR");
        Sessao.Esperar(() => false, 1);
        Sessao.Clicar("ASSISTIR");
        // The whole-match save plays as a clip (EhTrecho) of 33 s, the full recorded match;
        // loading is given 20 s.
        Assert.True(Sessao.Esperar(() => Palco.Montado && !Carregando.Visivel, 20));
        Assert.True(Tocador.G.EhTrecho);
        Assert.Equal(33f, Tocador.DuracaoClipe, 0);
        Sessao.SairDoReplay();

        Sessao.AbrirNaAba("SALVOS");
        Sessao.Esperar(() => Sessao.Mostra(s.Titulo));
        Sessao.Passar(s.Titulo);
        Sessao.Clicar("EDITAR");
        Assert.True(Sessao.Esperar(() => Palco.Montado && Sessao.Mostra("AJUSTAR  0:33"), 20));
        Sessao.SairDoReplay();
    }

    /// <summary>
    /// Reads the only project in edicoes. The editor test deletes that folder first so that Single
    /// finds only its own project.
    /// </summary>
    static ProjetoEd Projeto() => ProjetoEd.DeJson(File.ReadAllText(Directory.GetFiles(Path.Combine(Sessao.PastaDoMod, "edicoes"), "*.json").Single()));

    [Fact]
    public void OEditorDivideApagaDesfazMudaAVelocidadeMarcaENomeia()
    {
        NaPartida(10f);
        if (Directory.Exists(Path.Combine(Sessao.PastaDoMod, "edicoes"))) Directory.Delete(Path.Combine(Sessao.PastaDoMod, "edicoes"), true);
        Sessao.Clicar("CÂMERA LIVRE");
        Sessao.Clicar("EDITAR");
        Assert.True(TelaEditor.Aberto);
        Motor.Quadros(3);
        Sessao.Clicar("DIVIDIR");
        // DIVIDIR turns one clip into two, APAGAR removes one, and undo brings the count back to
        // two.
        Assert.Equal(2, Projeto().Clipes.Count);
        Sessao.Clicar("APAGAR");
        Assert.Single(Projeto().Clipes);
        // DESFAZER é o ícone à esquerda do REFAZER, no alto à direita.
        float u = Camada.H / 720f;
        Sessao.Clicar(Camada.W - 80f * u - 264f * u + 38f * u, 4f * u + 24f * u);
        Assert.Equal(2, Projeto().Clipes.Count);

        Sessao.Clicar("VELOCIDADE");
        Sessao.Clicar("2x");
        Assert.Contains(Projeto().Clipes, c => c.Vel == 2f);
        Sessao.Clicar("PRONTO");

        Sessao.Clicar("MARCAR");
        Assert.Contains(Projeto().Clipes, c => c.Chaves.Count == 1);

        Sessao.Clicar("MAIS");
        Sessao.Clicar("CAPA");
        Assert.True(Sessao.Esperar(() => Directory.GetFiles(Path.Combine(Sessao.PastaDoMod, "edicoes"), "*.png").Length == 1));
        // A qualidade anda em frações do tamanho nativo da tela, e ATUAL volta ao de antes.
        foreach (var q in new[] { "ATUAL", "BAIXA", "MÉDIA", "ALTA" }) Sessao.Clicar(q);
        // MÉDIA is 0.8 of 1920×1080, i.e. 1536×864; after ALTA the game screen is 1920 wide again.
        Assert.True(Sessao.NoLog("[editor] qualidade MÉDIA: 1536x864"));
        Assert.True(Sessao.NoLog("[editor] qualidade ALTA: 1920x1080"));
        Assert.Equal(1920, Screen.width);
        Sessao.Clicar("SEM NOME");
        Sessao.Clicar("Nome do replay");
        Anfitriao.Entrada.Digitar("Fuga de Bruno");
        Motor.Quadro();
        Sessao.Clicar("SALVAR");
        Assert.Equal("Fuga de Bruno", Projeto().Nome);

        // Fechado e aberto de novo, está como ficou.
        Sessao.Clicar(80f * u + 38f * u, 4f * u + 24f * u);
        Assert.False(TelaEditor.Aberto);
        Sessao.Clicar("EDITAR");
        Motor.Quadros(3);
        Assert.True(Sessao.Mostra("Fuga de Bruno"));
        // O Esc que fecha o editor não deixa o menu do jogo aberto.
        Sessao.Tecla(KeyCode.Escape);
        Assert.False(TelaEditor.Aberto);
        Assert.False(Tocador.MenuDoJogoAberto());
        Sessao.SairDoReplay();
    }
}
