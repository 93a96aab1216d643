using UnityEngine;

namespace PribeTia
{
    // O selo de mod (ModManager.ModStamp) é um objeto só, compartilhado por todos os mods.
    // Cada mod chama Tick dizendo se está em ação; a tabela fica no AppDomain, então todos
    // veem a mesma. O selo acende quando algum mod está em ação e, quando nenhum está, o Tick
    // apaga SÓ o que ele mesmo acendeu (o marco ACENDEMOS): se o selo está aceso sem o marco,
    // é de outro mod e fica como está. A conferência acontece no máximo uma vez por segundo,
    // a não ser que o resultado mude.
    internal static class Selo
    {
        private const string CHAVE = "belreren.selo.quem-esta-em-acao";
        private const string ACENDEMOS = "__acendido-por-nos"; // só o Tick liga/desliga isto
        private static System.Collections.Generic.Dictionary<string, bool> _quem;
        private static float _proximaConferida;
        private static bool _ultimo;

        // Guarda a tabela no AppDomain, para que todos os mods que chamam o Tick usem a mesma.
        private static System.Collections.Generic.Dictionary<string, bool> Quem()
        {
            if (_quem != null) return _quem;
            var entrada = System.AppDomain.CurrentDomain.GetData(CHAVE)
                as System.Collections.Generic.Dictionary<string, bool>;
            if (entrada == null)
            {
                entrada = new System.Collections.Generic.Dictionary<string, bool>();
                System.AppDomain.CurrentDomain.SetData(CHAVE, entrada);
            }
            return _quem = entrada;
        }

        public static void Tick(string mod, bool emAcao)
        {
            var quem = Quem();
            // This mod's entry is written before the scan. The marker entry shares the table and
            // is skipped when counting.
            quem[mod] = emAcao;
            bool algum = false;
            foreach (var item in quem)
                if (item.Value && item.Key != ACENDEMOS) { algum = true; break; }

            float agora = Time.unscaledTime; // independe da escala de tempo do jogo
            // A changed result always gets through. _ultimo is only updated once the stamp is
            // reached, so a change keeps being retried on every call until ModManager and its
            // stamp exist.
            if (algum == _ultimo && agora < _proximaConferida) return; // mesmo resultado, sem pressa
            _proximaConferida = agora + 1f;

            if (!DestroyableSingleton<ModManager>.InstanceExists) return;
            ModManager m = DestroyableSingleton<ModManager>.Instance;
            SpriteRenderer selo = m != null ? m.ModStamp : null;
            if (selo == null) return;

            bool visivel = selo.enabled && selo.gameObject.activeInHierarchy;
            bool aceso = quem.TryGetValue(ACENDEMOS, out bool meu_acendimento) && meu_acendimento;
            _ultimo = algum;

            // The marker is set only when this Tick makes the stamp visible. A stamp already shown
            // by another mod gets no marker, so it is never switched off here.
            if (algum && !visivel)
            {
                m.ShowModStamp();    // mostra o selo
                selo.enabled = true; // o enabled segura o selo aceso dali em diante
                quem[ACENDEMOS] = true;
                Plugin.Registro.LogInfo("[selo] aceso (" + mod + (emAcao ? "" : ", por outro mod dele") + ")");
            }
            else if (!algum && visivel && aceso)
            {
                // Só apaga o selo que este Tick acendeu.
                selo.enabled = false;
                // Clearing the marker means a later Tick will not switch off a stamp that someone
                // else lit again.
                quem[ACENDEMOS] = false;
                Plugin.Registro.LogInfo("[selo] apagado (" + mod + ")");
            }
        }
    }
}
