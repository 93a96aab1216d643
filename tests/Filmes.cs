/*
 * Holds a small hand-written recording and a helper that writes any lines as filme.ndjson into a
 * fresh temporary folder, for tests to load with Gravacao. The assembly attribute in this file
 * turns off parallel test execution, so every test class that shares the session and the match
 * folders runs one at a time.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PribeTia.Testes;

// Um filme.ndjson pequeno, escrito à mão no formato que Gravacao lê.
public static class Filmes
{
    /// <summary>
    /// The lines are a header, the player list, position frames (t plus a q array per player) and
    /// timed events. The kill at t 1.5 falls between the frames at 1 and 2.
    /// </summary>
    public static readonly string[] Partida =
    {
        "{\"e\":\"cabecalho\",\"v\":3,\"mapa\":\"Pb\",\"mapId\":2,\"eu\":0,\"host\":\"Ana\",\"opcoes\":{\"KillCooldown\":30}}",
        "{\"e\":\"gente\",\"p\":[{\"i\":0,\"nome\":\"Ana\",\"cor\":1,\"papel\":\"Crewmate\"},{\"i\":1,\"nome\":\"Bruno\",\"cor\":2,\"papel\":\"Impostor\",\"imp\":true},{\"i\":2,\"nome\":\"Céu\",\"cor\":3,\"papel\":\"Scientist\"}]}",
        "{\"t\":0,\"q\":[[0,0,0,0,-1],[1,100,0,0,-1],[2,200,0,0,-1]]}",
        "{\"t\":1,\"q\":[[0,100,0,0,-1],[1,100,100,0,-1],[2,200,0,0,-1]]}",
        "{\"t\":2,\"q\":[[0,200,0,0,-1],[1,200,200,0,-1],[2,200,0,4,-1]]}",
        "{\"t\":1.5,\"e\":\"kill\",\"a\":1,\"v\":2,\"x\":2,\"y\":0}",
        "{\"t\":2,\"e\":\"reuniao\",\"on\":true,\"quem\":0,\"corpo\":2}",
        "{\"t\":2.5,\"e\":\"fala\",\"i\":0,\"texto\":\"foi o Bruno\",\"reuniao\":true}",
        "{\"t\":3,\"e\":\"voto\",\"i\":0,\"em\":1}",
        "{\"t\":3.5,\"e\":\"reuniao\",\"on\":false}",
        "{\"t\":4,\"e\":\"ejetado\",\"i\":1}",
        "{\"t\":5,\"q\":[[0,300,0,0,-1]]}",
    };

    public static string Pasta(string nome, IEnumerable<string> linhas)
    {
        // The GUID level keeps each call's folder distinct; the last folder level takes the given
        // name.
        string pasta = Path.Combine(Path.GetTempPath(), "pribetia-testes", System.Guid.NewGuid().ToString("N"), nome);
        Directory.CreateDirectory(pasta);
        File.WriteAllLines(Path.Combine(pasta, "filme.ndjson"), linhas);
        return pasta;
    }
}
