// Peças que faltam, de pé só para o todo compilar: cada corpo lança NotImplementedException com o
// número da issue que escreve a peça de verdade (e tira daqui o que escreveu).
using System;
using System.Collections.Generic;

namespace PribeTia;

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
}
public static partial class TelaLista
{
    static void DepoisDeBaixarParaMandar(MandarPartida.Preparo p) => throw new NotImplementedException("issue 12");
}
internal static partial class SaidaDeVideo
{
    static partial class Java
    {
        static void Preparar() => throw new NotImplementedException("issue 12");
    }
}
