using System;

namespace PribeTia
{
    // Diz aos mods vizinhos se o replay está tocando, escrito no marco compartilhado do
    // AppDomain.
    //
    // Contrato:
    //   chave "belreren.replay.tocando", valor bool. Só é escrito quando o valor muda.

    public static class SinalDoReplay
    {
        public const string CHAVE = "belreren.replay.tocando";

        // Tocando: na nave, no freeplay, e com o palco montado ou um pedido esperando no freeplay.
        public static bool Calcular(bool naNave, bool noFreeplay, bool palcoMontado, bool pedidoEsperandoNoFreeplay)
        {
            return naNave && noFreeplay && (palcoMontado || pedidoEsperandoNoFreeplay);
        }

        /// <summary>
        /// Starts as null, so the first Publicar always writes, even for false.
        /// </summary>
        private static System.Nullable<bool> _publicado;

        // Publica a cada mudança, a primeira vez inclusive. Repetir a mesma coisa não faz nada.
        public static void Publicar(bool tocando, string porque)
        {
            if (_publicado.HasValue && _publicado.Value == tocando)
                return;

            // This is recorded before the write. If SetData fails, the same value is not tried
            // again on later calls.
            _publicado = tocando;
            try
            {
                System.AppDomain.CurrentDomain.SetData(CHAVE, tocando);
            }
            catch
            {
                // se falhar, o replay segue como se ninguém estivesse ouvindo.
            }
            try
            {
                Log?.Invoke("[replay] sinal pros outros mods: " + CHAVE
                    + " = " + (tocando ? "true" : "false") + " (" + porque + ")");
            }
            catch
            {
                // falha no log não interrompe o replay.
            }
        }

        // Só um bool true conta como tocando; qualquer outra coisa, ou erro, é false.
        public static bool Ler()
        {
            try
            {
                object valor = System.AppDomain.CurrentDomain.GetData(CHAVE);
                // null, or a value of any other type stored under the key, reads as false.
                return valor is bool b && b;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// When Log is null, nothing is logged.
        /// </summary>
        public static Action<string> Log;

        // Esquece o último valor publicado, para testes.
        public static void EsquecerParaTeste()
        {
            _publicado = null;
        }
    }
}
