// Peças que faltam, de pé só para o todo compilar: cada corpo lança NotImplementedException com o
// número da issue que escreve a peça de verdade (e tira daqui o que escreveu).
using System;
using System.Collections.Generic;

namespace PribeTia;



public static class Tocador
{
    public static Gravacao G { get => throw new NotImplementedException("issue 6"); }
    public static float T { get => throw new NotImplementedException("issue 6"); }
    public static bool Tocando { get => throw new NotImplementedException("issue 6"); set => throw new NotImplementedException("issue 6"); }
    public static float Vel { get => throw new NotImplementedException("issue 6"); set => throw new NotImplementedException("issue 6"); }
    public static readonly float[] VELOCIDADES = { 0.25f, 0.5f, 1f, 2f, 3f, 4f, 6f, 8f };
    public static float Inicio { get => throw new NotImplementedException("issue 6"); }
    public static float Fim { get => throw new NotImplementedException("issue 6"); }
    public static float DuracaoClipe { get => throw new NotImplementedException("issue 6"); }
    public static bool Saindo { get => throw new NotImplementedException("issue 6"); }
    public static bool ReuniaoEsperandoSoltar { get => throw new NotImplementedException("issue 6"); }
    public static string[] SabotagensAgora { get => throw new NotImplementedException("issue 6"); }
    public static Dictionary<int, List<KeyValuePair<float, bool>>> Invisivel { get => throw new NotImplementedException("issue 6"); }
    public static Dictionary<int, List<KeyValuePair<float, bool>>> Duto { get => throw new NotImplementedException("issue 6"); }
    public static Instantes InstantesDaPartida { get => throw new NotImplementedException("issue 6"); }
    public static void Iniciar(Gravacao g) => throw new NotImplementedException("issue 6");
    public static void Esquecer() => throw new NotImplementedException("issue 6");
    public static void Update() => throw new NotImplementedException("issue 6");
    public static void AlternarPlay() => throw new NotImplementedException("issue 6");
    public static void Pular(float t) => throw new NotImplementedException("issue 6");
    public static void AplicarTempo() => throw new NotImplementedException("issue 6");
    public static void TrocarVelocidade(int passos) => throw new NotImplementedException("issue 6");
    public static float ParaClipe(float t) => throw new NotImplementedException("issue 6");
    public static float DoClipe(float c) => throw new NotImplementedException("issue 6");
    public static float PassoQuadro(int passos) => throw new NotImplementedException("issue 6");
    public static void ComecarArrasto() => throw new NotImplementedException("issue 6");
    public static void Arrastar(float t) => throw new NotImplementedException("issue 6");
    public static void SoltarArrasto(float t) => throw new NotImplementedException("issue 6");
    public static void AssentarPor(float segundos) => throw new NotImplementedException("issue 6");
    public static bool MenuDoJogoAberto() => throw new NotImplementedException("issue 6");
    public static Ato ReuniaoAgora() => throw new NotImplementedException("issue 6");
}
public static class Olhos
{
    public static bool Livre { get => throw new NotImplementedException("issue 6"); }
    public static int Pov { get => throw new NotImplementedException("issue 6"); }
    public static int Selecionado { get => throw new NotImplementedException("issue 6"); }
    public static bool Seguir { get => throw new NotImplementedException("issue 6"); set => throw new NotImplementedException("issue 6"); }
    public static bool CameraDoAutor { get => throw new NotImplementedException("issue 6"); set => throw new NotImplementedException("issue 6"); }
    public static float ZoomDaVisao { get => throw new NotImplementedException("issue 6"); }
    public static bool SemNomes { get => throw new NotImplementedException("issue 6"); set => throw new NotImplementedException("issue 6"); }
    public static bool SemContorno { get => throw new NotImplementedException("issue 6"); set => throw new NotImplementedException("issue 6"); }
    public static bool Fantasmas { get => throw new NotImplementedException("issue 6"); set => throw new NotImplementedException("issue 6"); }
    public static Action AoClicarNoVazio { get => throw new NotImplementedException("issue 6"); set => throw new NotImplementedException("issue 6"); }
    public static bool GestoDoDedoNoMundo { get => throw new NotImplementedException("issue 6"); }
    public static bool PodeAproximar { get => throw new NotImplementedException("issue 6"); }
    public static bool PodeAfastar { get => throw new NotImplementedException("issue 6"); }
    public static float[] Estado() => throw new NotImplementedException("issue 6");
    public static void CameraLivre() => throw new NotImplementedException("issue 6");
    public static void VerJogador(int id) => throw new NotImplementedException("issue 6");
    public static void Selecionar(int id) => throw new NotImplementedException("issue 6");
    public static bool DefinirCameraLivre(UnityEngine.Vector2 pos, float zoom) => throw new NotImplementedException("issue 6");
    public static void Encaixar() => throw new NotImplementedException("issue 6");
    public static void EncaixarMapa() => throw new NotImplementedException("issue 6");
    public static void ZoomPorBotao(float fator) => throw new NotImplementedException("issue 6");
    public static bool CliqueNoMundo() => throw new NotImplementedException("issue 6");
    public static void Iniciar(Gravacao g) => throw new NotImplementedException("issue 6");
    public static void Update() => throw new NotImplementedException("issue 6");
    public static void ColarNoUpdate() => throw new NotImplementedException("issue 6");
    public static void LateUpdate() => throw new NotImplementedException("issue 6");
    public static void Restaurar() => throw new NotImplementedException("issue 6");
}
public static class Direcao
{
    public static bool Avaliar(List<ChaveDeCamera> l, float t, PosicaoDe pos, float zoomVisao, out QuadroDeCamera q) => throw new NotImplementedException("issue 6");
    public static List<ChaveDeCamera> DosCortes(List<ChaveDeCamera> chaves, List<float[]> cortes) => throw new NotImplementedException("issue 6");
    public static float ParaClipe(List<float[]> cortes, float t) => throw new NotImplementedException("issue 6");
    public static float DoClipe(List<float[]> cortes, float c) => throw new NotImplementedException("issue 6");
    public static void Normalizar(List<ChaveDeCamera> chaves) => throw new NotImplementedException("issue 6");
    public static List<ChaveDeCamera> Mesclar(List<ChaveDeCamera> atuais, List<ChaveDeCamera> novos, out int mantidos, out int descartados) => throw new NotImplementedException("issue 6");
    public static List<ChaveDeCamera> Automatico(Gravacao g, List<float[]> cortes, bool hud, out string pedido) => throw new NotImplementedException("issue 6");
    public static float[] AmostraEm(List<float[]> camera, float t) => throw new NotImplementedException("issue 6");
    public static float InstanteDaCapa(Gravacao g, List<float[]> cortes, out Ato ato, out string porque) => throw new NotImplementedException("issue 6");
    public static List<float[]> CameraDoSalvamento(List<float[]> gravada, Gravacao g, List<ChaveDeCamera> pontos, List<float[]> cortes, PosicaoDe pos, float zoomVisao, out bool assada) => throw new NotImplementedException("issue 6");
    public static string SincronizarComOSalvo(Gravacao g, List<ChaveDeCamera> pontos, List<float[]> camera, bool assada, bool cortesIguais) => throw new NotImplementedException("issue 6");
    public static void Ler(System.Text.Json.JsonElement arr, List<ChaveDeCamera> destino, int maxId) => throw new NotImplementedException("issue 6");
    public static void Escrever(System.Text.StringBuilder o, List<ChaveDeCamera> chaves) => throw new NotImplementedException("issue 6");
}
public static class CameraDoMundo
{
    public static UnityEngine.Camera Atual { get => throw new NotImplementedException("issue 6"); }
    public static bool Ligada { get => throw new NotImplementedException("issue 6"); }
    public static int Ligou { get => throw new NotImplementedException("issue 6"); }
    public static int Desligou { get => throw new NotImplementedException("issue 6"); }
    public static int Varreduras { get => throw new NotImplementedException("issue 6"); }
    public static UnityEngine.Vector3 MundoParaTela(UnityEngine.Vector3 mundo) => throw new NotImplementedException("issue 6");
}
public static class HudPessoa
{
    public static bool Ligado { get => throw new NotImplementedException("issue 6"); set => throw new NotImplementedException("issue 6"); }
    public static bool AtivoAgora { get => throw new NotImplementedException("issue 6"); }
    public static void Invalidar() => throw new NotImplementedException("issue 6");
    public static void EsconderPecas(HudManager hud) => throw new NotImplementedException("issue 6");
    public static void DesligarSetas(string porque) => throw new NotImplementedException("issue 6");
    public static int AlvoDaFaca { get => throw new NotImplementedException("issue 6"); }
}
public static class TelaDaPessoa
{
    public static bool TelaAberta { get => throw new NotImplementedException("issue 6"); }
    public static bool MapaEhDaTela { get => throw new NotImplementedException("issue 6"); }
    public static bool MostrandoPainelDeTarefas { get => throw new NotImplementedException("issue 6"); }
}
public static class ReuniaoNativa
{
    public static void Instalar() => throw new NotImplementedException("issue 6");
    public static void Esquecer() => throw new NotImplementedException("issue 6");
    public static bool TelaAberta { get => throw new NotImplementedException("issue 6"); }
    public static bool Reconstruindo { get => throw new NotImplementedException("issue 6"); }
    public static void CalarSons(SoundManager sm) => throw new NotImplementedException("issue 6");
    public static bool MouseNoAcabar() => throw new NotImplementedException("issue 6");
    public static void AcabarVotacao() => throw new NotImplementedException("issue 6");
    public static bool MouseNoChat() => throw new NotImplementedException("issue 6");
    public static bool AcabarDisponivel { get => throw new NotImplementedException("issue 6"); }
    public static bool CloneNaTela { get => throw new NotImplementedException("issue 6"); }
    public static UnityEngine.Rect RetanguloAcabar { get => throw new NotImplementedException("issue 6"); }
    public static bool MostrarPainelReserva(Ato reuniao) => throw new NotImplementedException("issue 6");
    public static bool PularForcado { get => throw new NotImplementedException("issue 6"); }
}
public static class PecasDePapel
{
    public static void CalarPapel(PlayerControl pc, string nome) => throw new NotImplementedException("issue 6");
    public static void VigiarJa() => throw new NotImplementedException("issue 6");
    public static void Devolver() => throw new NotImplementedException("issue 6");
}
public static class Testemunhas
{
    public static VisaoDaKill QuemViu(Gravacao g, Ato kill) => throw new NotImplementedException("issue 6");
    public static VisaoDaKill QuemViuAproximado(Gravacao g, Ato kill) => throw new NotImplementedException("issue 6");
    public static bool CenaDisponivel(Gravacao g) => throw new NotImplementedException("issue 6");
}
public static class GravadorDeVideo
{
    public sealed class Qualidade
    {
        public int Altura, Fps, Kbps;
        public bool CabeNaComunidade => throw new NotImplementedException("issue 8");
        public long BytesEstimados(float segundos) => throw new NotImplementedException("issue 8");
    }
    public const string RECADO_FILA_CHEIA = "";
    public static bool Gravando { get => throw new NotImplementedException("issue 8"); }
    public static bool Comecar(string arquivo, float segundos, bool praComunidade, Action<string, bool> aoTerminar) => throw new NotImplementedException("issue 8");
    public static void Terminar(bool guardar, string porque) => throw new NotImplementedException("issue 8");
    public static string ArquivoPara(string titulo) => throw new NotImplementedException("issue 8");
    public static string Recado { get => throw new NotImplementedException("issue 8"); }
    public static string RecadoLimpeza { get => throw new NotImplementedException("issue 8"); }
    public static string EstimativaMB(float segundos, bool praComunidade) => throw new NotImplementedException("issue 8");
    public static Qualidade UltimaQualidade { get => throw new NotImplementedException("issue 8"); }
    public static int PedirParaComunidade(string idPublicado, string titulo, float duracao, bool comecaNoComeco) => throw new NotImplementedException("issue 8");
    public static bool ClipeComecaNoComecoDaPartida(Salvo s) => throw new NotImplementedException("issue 8");
    public static bool InverterForcado { get => throw new NotImplementedException("issue 8"); }
}

public static class FotoDeBoneco
{
    public static Arquivo Ler(string caminho, out string aviso) => throw new NotImplementedException("issue 9");
    public static string Gravar(string caminho, Arquivo doc) => throw new NotImplementedException("issue 9");
    public static string HashDaRoupa(int cor, string chapeu, string pele, string visor, string pet) => throw new NotImplementedException("issue 9");
    public static Plano Planejar(string nome, int cor, string corNome, string chapeu, string pele, string visor, string pet, Arquivo doc, HashSet<string> arquivosUsados, Func<string, bool> existe) => throw new NotImplementedException("issue 9");
    public static string AntigoDoPlano(string nome, Plano plano, Arquivo doc, HashSet<string> arquivos) => throw new NotImplementedException("issue 9");
    public static void Registrar(Arquivo doc, string nome, Ficha ficha, bool principal, string substitui) => throw new NotImplementedException("issue 9");
    public static string TextoDoFim(int feitos, int refeitos, int jaTinham, string pasta, List<string> semFoto, int pets = 0) => throw new NotImplementedException("issue 9");
    public static string TextoDoProgresso(int feitas, int total) => throw new NotImplementedException("issue 9");
    public static List<float> TemposCandidatos(List<float[]> cortes, float ini, float fim, float passo, List<float> evitar, float longe, out int olhados) => throw new NotImplementedException("issue 9");
    public static Escolha Escolher(List<float> tempos, int olhados, float passo, int[] ids, Func<float, Dictionary<int, string>> motivos) => throw new NotImplementedException("issue 9");
    public static Dictionary<int, string> MotivosNoInstante(EstadoDoInstante e, int[] ids) => throw new NotImplementedException("issue 9");
    public static Quadro Enquadrar(float alturaCorpo, float centroX, float peY, float minX, float maxX, float minY, float maxY) => throw new NotImplementedException("issue 9");
    public static Quadro EnquadrarPeca(float pxPorUnidade, float ancoraX, float baseY, float minX, float maxX, float minY, float maxY) => throw new NotImplementedException("issue 9");
    public static string ArquivoDaPeca(string arquivo, string peca) => throw new NotImplementedException("issue 9");
    public static string GravarPeca(byte[] preto, byte[] branco, Quadro q, int fator, bool espelhado, bool linear, string caminho) => throw new NotImplementedException("issue 9");
    public static string GravarPng(byte[] preto, byte[] branco, Quadro q, int fator, bool espelhado, bool linear, string caminho, string antigo, out bool apagouAntigo) => throw new NotImplementedException("issue 9");
    public static string GravarConferencia(byte[] pixels, int largura, int altura, bool topo, int x0, int y0, int x1, int y1, bool espelhado, int alturaFoto, string caminho) => throw new NotImplementedException("issue 9");
    public static bool SemPetId(string pet) => throw new NotImplementedException("issue 9");
    public static string PartidaDoId(string id) => throw new NotImplementedException("issue 9");
    public static int[] OrdemDeDesenho(List<PecaDaOrdem> pecas, out int peloJogo, out int peloEmpate) => throw new NotImplementedException("issue 9");
    public enum Acao { Nova, Refazer, Pular }
    public sealed class Plano { public Acao Acao; public string Arquivo, Porque, Substitui; public bool Principal; }
    public sealed class Arquivo { }
    public sealed class Ficha
    {
        public string Nome, Arquivo, CorNome, CorHex, Chapeu, Pele, Visor, Pet, Placa, Hash, Partida, FotografadoEm, Conferencia;
        public int Cor, VersaoDaFoto = 4, Super, Largura, Altura;
        public float PxPorUnidade, PeX, PeY;
        public bool Completo, ComPet, Espelhado, Relaxado, SemPet;
        public PecaDoJson Boneco;
        public PetDoJson PetFoto;
    }
    public sealed class PecaDoJson { public string Arquivo; public int Largura, Altura; public float PxPorUnidade, PeX, PeY; public bool Espelhado; }
    public sealed class PetDoJson { public string Id, Arquivo; public int Largura, Altura; public float PxPorUnidade, PeX, PeY, DxDoDono, DyDoDono; public bool Espelhado; }
    public struct Quadro { public int Largura, Altura, RW, RH; public float PxPorUnidade, PeY, CentroX, CentroY, MeiaAlturaMundo, MeioXMundo, BaseMundo; }
    public enum Papel { Outro, PetSombra, Pet, ChapeuTras, Corpo, Roupa, Visor, ChapeuFrente }
    public sealed class PecaDaOrdem { public Papel Papel; public int Camada, Ordem, Fila; public float Z; }
    public sealed class Escolha
    {
        public int Indice, Limpos, Alvos, Olhados;
        public float T;
        public bool Estavel, DentroDosCortes;
        public Dictionary<int, string> Motivo;
        public HashSet<int> NuncaLimpos;
        public double Ms { get; set; }
    }
}

public static partial class Salvar
{
    static string ValorDoCampo(bool entrada) => throw new NotImplementedException("issue 7");
    static void ContinuarArrastoDaPega(Gravacao g, UnityEngine.Vector2 mouse) => throw new NotImplementedException("issue 7");
}
public static partial class TelaLista
{
    static void DepoisDeBaixarParaMandar(MandarPartida.Preparo p) => throw new NotImplementedException("issue 12");
}
public static partial class Palco
{
    static void AncorarSeMudou(HudManager hud, UnityEngine.Camera principal, string porque, bool reforco) => throw new NotImplementedException("issue 6");
}
public static partial class OpcoesDaPartida
{
    public static void Restaurar(string porque) => throw new NotImplementedException("issue 6");
    static bool TrocarLogica(LogicOptions logica, AmongUs.GameOptions.IGameOptions copia, string quando) => throw new NotImplementedException("issue 6");
}
public sealed partial class IconeDeJogador
{
    bool Fotografar(Palco.Ator a) => throw new NotImplementedException("issue 6");
    void Encaixar(UnityEngine.Rect r) => throw new NotImplementedException("issue 6");
}
public static partial class BarraDeTarefas
{
    static bool AcharBarra(HudManager hud) => throw new NotImplementedException("issue 6");
}
internal static partial class SaidaDeVideo
{
    static partial class Java
    {
        static void Preparar() => throw new NotImplementedException("issue 12");
    }
}
