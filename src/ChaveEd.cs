namespace PribeTia
{
    /// <summary>Um ponto de controle da curva de câmera do editor: o tempo do clipe, a posição,
    /// o tipo de curva e o zoom.</summary>
    public sealed class ChaveEd
    {
        public float T { get; set; }
        public float X { get; set; }
        public float Y { get; set; }
        public int Curva { get; set; }
        /// <summary>
        /// A new key starts at zoom 3, not 0.
        /// </summary>
        public float Zoom { get; set; } = 3f;
    }
}
