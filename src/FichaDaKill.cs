using System.Collections.Generic;

namespace PribeTia
{
    /// <summary>Um jogador na visão do corpo.</summary>
    public sealed class Testemunha
    {
        public int Id;
        /// <summary>
        /// This is the role as recorded. When PapeisIncertos is set it may be wrong, and
        /// TripulantesQueViram inherits that error.
        /// </summary>
        public bool Impostor;
        /// <summary>distância ao corpo em unidades do mundo; negativo = desconhecida</summary>
        public float Distancia;
        /// <summary>o alcance de visão dele naquele instante (ou -1)</summary>
        public float Raio;
        /// <summary>posição relativa ao corpo, em unidades do mundo</summary>
        public float DX, DY;
        /// <summary>estava no DUTO no instante</summary>
        public bool NoDuto;
    }

    /// <summary>
    ///     A visão do corpo: quem estava perto no instante da morte — quem viu, quem estava atrás da parede
    ///     e quem estava fora da tela.
    /// </summary>
    public sealed class VisaoDaKill
    {
        public float T;                 // instante da morte
        public float X, Y;              // o corpo
        /// <summary>
        /// Both start at -1 until the death's participants are filled in.
        /// </summary>
        public int Assassino = -1, Vitima = -1;   // os envolvidos na morte
        public bool Aproximado;         // a posição do corpo é aproximada
        public string Fonte;            // de onde veio o que esta visão usou

        /// <summary>o raio de visão é estimado — a visão é imprecisa</summary>
        public bool RaioAproximado;
        /// <summary>as opções de luz da partida estavam gravadas</summary>
        public bool OpcoesDeLuzGravadas;
        /// <summary>os papéis dos jogadores podem estar errados</summary>
        public bool PapeisIncertos;

        /// <summary>quantos dos que viram eram tripulantes</summary>
        public int TripulantesQueViram { get { int n = 0; foreach (var t in Viram) if (!t.Impostor) n++; return n; } }
        /// <summary>
        /// TripulantesQueViram walks this list on every read. It excludes those marked Impostor.
        /// </summary>
        public readonly List<Testemunha> Viram = new List<Testemunha>();        // na visão: raio + linha de visão + luz
        /// <summary>
        /// These players were within range, so they are kept apart from ForaDaTela, who were off
        /// the game's screen.
        /// </summary>
        public readonly List<Testemunha> AtrasDaParede = new List<Testemunha>();// NÃO viu: estava no raio, sem linha de visão
        public readonly List<Testemunha> ForaDaTela = new List<Testemunha>();   // fora da tela do jogo
    }
}
