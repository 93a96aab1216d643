// O anfitrião de exemplo: faz a parte do jogo e do BepInEx. Monta o jogo simulado no menu, com a
// conta entrada, carrega o PribeTia.dll como o carregador do BepInEx faz e roda quadros, lendo
// comandos da entrada padrão, um por linha (README, "O anfitrião de exemplo").
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Anfitriao;
using BepInEx.Unity.IL2CPP;
using UnityEngine;

static class Programa
{
    /// <summary>
    /// Options are read as "--name value" pairs; everything is configured before the plugin loads,
    /// then one command per line runs until end of input, "sair" or an exit request, and the method
    /// returns 0 whenever it returns.
    /// </summary>
    static int Main(string[] args)
    {
        // The game folder defaults to "jogo" beside the executable, and the user folder defaults
        // to "usuario" inside it; HOME points there, so anything resolving the home directory
        // writes under it.
        string pasta = Path.GetFullPath(Opcao(args, "--pasta") ?? Path.Combine(AppContext.BaseDirectory, "jogo"));
        Environment.SetEnvironmentVariable("HOME", Path.GetFullPath(Opcao(args, "--usuario") ?? Path.Combine(pasta, "usuario")));
        Directory.CreateDirectory(Environment.GetEnvironmentVariable("HOME"));
        // int.Parse throws on a non-numeric value, which stops the program before any frame runs;
        // with no options the screen is 1920×1080.
        int largura = int.Parse(Opcao(args, "--largura") ?? "1920"), altura = int.Parse(Opcao(args, "--altura") ?? "1080");
        Tela.Tamanho(largura, altura);
        Motor.TempoReal = true;
        // Read later by Clicar to add touch events to each click.
        _android = args.Contains("--android");

        Jogo.Iniciar(pasta, Opcao(args, "--nome") ?? "Você", android: args.Contains("--android"));
        // O mod do servidor parceiro (o stand-in) ao lado do PribeTia, com a pasta de partidas dele.
        if (Opcao(args, "--parceiro") is string parceiro)
        {
            // Both variables are set before the assembly is loaded; "--chave" is a bare flag that
            // takes no value.
            Environment.SetEnvironmentVariable("BELREREN_SERVIDOR_PASTA", Path.GetFullPath(parceiro));
            if (args.Contains("--chave")) Environment.SetEnvironmentVariable("BELREREN_SERVIDOR_CHAVE", "colada");
            Assembly.Load("BelreRenServidor");
        }
        // This only renames the current region, and only when a value follows "--regiao".
        if (Opcao(args, "--regiao") is string regiao) DestroyableSingleton<ServerManager>.Instance.CurrentRegion.Name = regiao;
        // O BepInEx: o plug-in fica em BepInEx/plugins e o carregador acha a classe [BepInPlugin].
        string dll = Path.Combine(BepInEx.Paths.PluginPath, "PribeTia.dll");
        // The copy overwrites any earlier one in the plugins folder, so each run loads the file
        // sitting beside the executable.
        File.Copy(Path.Combine(AppContext.BaseDirectory, "PribeTia.dll"), dll, true);
        var plugin = Assembly.LoadFrom(dll);
        IL2CPPChainloader.Iniciar().Carregar(plugin);
        // This type is found by name and reused by the "--oficina" option and the "oficina"
        // command.
        _telaLista = plugin.GetType("PribeTia.TelaLista");
        // O mod da Oficina (o anfitrião faz a parte dele): entrega os mapas, cada um abre o Freeplay nele.
        if (args.Contains("--oficina"))
            _telaLista.GetField("OpcoesDaOficina").SetValue(null, (Func<List<KeyValuePair<string, Action>>>)(() => new List<KeyValuePair<string, Action>>
                { new("The Skeld", () => Jogo.AbrirFreeplay(0)), new("Polus", () => Jogo.AbrirFreeplay(2)), new("The Fungle", () => Jogo.AbrirFreeplay(5)) }));
        Motor.Quadros(30);
        Console.WriteLine("[anfitrião] pronto: " + pasta);

        string linha;
        // The exit request is checked before each read, so a request made during the previous
        // command ends the loop without reading another line.
        while (!Motor.SaidaPedida && (linha = Console.ReadLine()) != null)
        {
            linha = linha.Trim();
            // Blank lines and lines starting with '#' are skipped without echo, so command files
            // can carry their own notes.
            if (linha.Length == 0 || linha.StartsWith("#")) continue;
            Console.WriteLine("> " + linha);
            // A failing command, such as one with a bad number, a missing argument or an unknown
            // key, only prints its message and the loop goes on; only "sair" breaks out.
            try { if (!Comando(linha)) break; }
            catch (Exception e) { Console.WriteLine("[anfitrião] erro: " + e.Message); }
        }
        return 0;
    }

    static string Opcao(string[] args, string nome)
    {
        // The first occurrence wins, and a name given as the last argument yields null, so the
        // caller's default applies.
        int i = Array.IndexOf(args, nome);
        return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
    }

    /// <summary>
    /// The invariant culture makes "1.5" read as 1.5 whatever the system locale is.
    /// </summary>
    static float Num(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    static bool Comando(string linha)
    {
        int esp = linha.IndexOf(' ');
        string cmd = esp < 0 ? linha : linha.Substring(0, esp);
        string resto = esp < 0 ? "" : linha.Substring(esp + 1).Trim();
        // Empty entries are dropped, so "clicar  10  20" gives the command "clicar" and p =
        // ["10","20"], while resto keeps the inner spacing for text commands.
        string[] p = resto.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        switch (cmd)
        {
            case "quadros": Motor.Quadros(int.Parse(p[0])); break;
            case "segundos": Motor.Segundos(Num(p[0])); break;
            case "mouse": Entrada.MoverMouseDeCima(Num(p[0]), Num(p[1])); Motor.Quadro(); break;
            case "clicar":
                // Exactly two numbers are taken as coordinates; anything else is text to find on
                // screen with its surrounding quotes removed, so clicar "Jogar" searches for
                // Jogar.
                if (p.Length == 2 && float.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                    && float.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y)) Clicar(x, y);
                else ClicarNoTexto(resto.Trim('"'));
                break;
            case "arrastar":
                // Aperta em (X1,Y1), leva o mouse até (X2,Y2) em 10 quadros e solta.
                Entrada.MoverMouseDeCima(Num(p[0]), Num(p[1])); Motor.Quadro();
                Entrada.ApertarBotao(0); Motor.Quadro();
                // Step i sits at i/10 of the way, so from (0,0) to (100,50) step 3 is at (30,15)
                // and step 10 lands exactly on the end.
                for (int i = 1; i <= 10; i++) { Entrada.MoverMouseDeCima(Num(p[0]) + (Num(p[2]) - Num(p[0])) * i / 10f, Num(p[1]) + (Num(p[3]) - Num(p[1])) * i / 10f); Motor.Quadro(); }
                Entrada.SoltarBotao(0); Motor.Quadros(3);
                break;
            case "tecla":
                var k = Tecla(p[0]);
                Entrada.ApertarTecla(k); Entrada.SoltarTecla(k); Motor.Quadros(2);
                break;
            case "segurar": Entrada.ApertarTecla(Tecla(p[0])); Motor.Quadro(); break;
            case "soltar": Entrada.SoltarTecla(Tecla(p[0])); Motor.Quadro(); break;
            case "digitar": Entrada.Digitar(resto); Motor.Quadro(); break;
            case "oficina": _telaLista.GetMethod("AbrirNaOficina").Invoke(null, null); Motor.Quadros(2); break;
            case "copiar": GUIUtility.systemCopyBuffer = resto; Motor.Quadro(); break;
            case "rolar": Entrada.Rolar(Num(p[0])); Motor.Quadro(); break;
            case "tela":
                foreach (var peca in Tela.Descrever()) Console.WriteLine("  " + peca);
                break;
            case "partida": Jogo.JogarPartida(resto.Trim('"')); Motor.Quadros(2); break;
            case "sair": return false;
            default: Console.WriteLine("[anfitrião] comando desconhecido: " + cmd); break;
        }
        return true;
    }

    /// <summary>
    /// KeyCode names match case-insensitively; an unknown name throws, and the command loop reports
    /// it.
    /// </summary>
    static KeyCode Tecla(string nome) => (KeyCode)Enum.Parse(typeof(KeyCode), nome, true);

    static bool _android;
    static Type _telaLista;

    static void Clicar(float x, float y)
    {
        Entrada.MoverMouseDeCima(x, y);
        // No Android o dedo toca a tela (começa num quadro e termina no seguinte) e a Unity ainda
        // imita o mouse com o toque.
        if (_android)
        {
            // The touch gets y flipped against Screen.height, so on a 1080-pixel screen a y of 100
            // becomes 980.
            var ponto = new Vector2(x, Screen.height - y);
            Entrada.PorToques(new[] { new Touch { fingerId = 0, phase = TouchPhase.Began, position = ponto } });
            Entrada.PorToques(new[] { new Touch { fingerId = 0, phase = TouchPhase.Ended, position = ponto } });
        }
        Entrada.ApertarBotao(0);
        Entrada.SoltarBotao(0);
        Motor.Quadros(3);
    }

    static void ClicarNoTexto(string texto)
    {
        // Three passes each take the last matching text: an exact match ignoring case, then a
        // prefix, then a substring. Searching "jog" among "Jogar" and "Jogo salvo" finds no exact
        // match, but both match as a prefix, so "Jogo salvo" is chosen.
        var pecas = Tela.Descrever().Where(t => t.Tipo == "texto").ToList();
        var alvo = pecas.LastOrDefault(t => string.Equals(t.Texto.Trim(), texto, StringComparison.OrdinalIgnoreCase))
            ?? pecas.LastOrDefault(t => t.Texto.Trim().StartsWith(texto, StringComparison.OrdinalIgnoreCase))
            ?? pecas.LastOrDefault(t => t.Texto.IndexOf(texto, StringComparison.OrdinalIgnoreCase) >= 0);
        if (alvo == null) { Console.WriteLine("[anfitrião] nenhum texto visível com \"" + texto + "\""); return; }
        // The click lands on the center of the chosen text's rectangle.
        var c = alvo.Retangulo.center;
        Console.WriteLine($"[anfitrião] clicando em \"{alvo.Texto}\" ({c.x:0},{c.y:0})");
        Clicar(c.x, c.y);
    }
}
