// O jogo simulado: monta as cenas (menu, Freeplay, partida online) com os tipos do stand-in.
// Não vem de nenhum assembly do jogo: é a parte do jogo que o exemplo e os testes dirigem.
using System;
using UnityEngine;

namespace Anfitriao
{
    public static class Jogo
    {
        public static Action<DisconnectReasons> AoSair;
        internal static void SairDoJogo(DisconnectReasons motivo) => AoSair?.Invoke(motivo);
        internal static bool TarefasCompletas() => false;
    }
}
