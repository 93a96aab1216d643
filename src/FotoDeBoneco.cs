using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using PribeTia.Vendored;

namespace PribeTia;

/// <summary>
/// A parte da FOTO DOS BONECOS que não mexe na Unity: o bonecos.json, o plano de cada um (nova,
/// refeita ou pulada), a escolha do instante, o enquadramento, a ordem de desenho das peças e os
/// PNG (o alfa tirado do par preto/branco). O que grava roda em Task, fora da thread do jogo.
/// </summary>
public static class FotoDeBoneco
{
    /// <summary>A versão da foto de agora; fotos de versão menor são refeitas.</summary>
    public const int VERSAO = 4;
    /// <summary>O corpo sai com esta altura na foto.</summary>
    public const float ALTURA_DO_CORPO_PX = 720f;
    const int MAXIMO_PX = 2048;
    const float FOLGA = 0.05f;

    public enum Acao { Nova, Refazer, Pular }
    public sealed class Plano { public Acao Acao; public string Arquivo, Porque, Substitui; public bool Principal; }

    /// <summary>O bonecos.json: as fichas e, por nome, a foto principal.</summary>
    public sealed class Arquivo
    {
        public int Versao = 1;
        public List<Ficha> Bonecos = new List<Ficha>();
        public Dictionary<string, string> Principal = new Dictionary<string, string>();
    }

    public sealed class Ficha
    {
        public string Nome, Arquivo, CorNome, CorHex, Chapeu, Pele, Visor, Pet, Placa, Hash, Partida, FotografadoEm, Conferencia;
        public int Cor, VersaoDaFoto = VERSAO, Super, Largura, Altura;
        public float PxPorUnidade, PeX, PeY;
        public bool Completo, ComPet, Espelhado, Relaxado, SemPet;
        public PecaDoJson Boneco;
        public PetDoJson PetFoto;
    }
    public sealed class PecaDoJson { public string Arquivo; public int Largura, Altura; public float PxPorUnidade, PeX, PeY; public bool Espelhado; }
    public sealed class PetDoJson { public string Id, Arquivo; public int Largura, Altura; public float PxPorUnidade, PeX, PeY, DxDoDono, DyDoDono; public bool Espelhado; }

    /// <summary>
    /// O quadro de uma foto: a imagem (Largura×Altura) e o render (RW×RH, o mesmo tamanho a 1×);
    /// a câmera no centro (CentroX, CentroY) com meia altura MeiaAlturaMundo; no mundo, a imagem
    /// vai de MeioXMundo ± Largura/2/PxPorUnidade e de BaseMundo pra cima. PeY é a linha do pé,
    /// contada de cima.
    /// </summary>
    public struct Quadro { public int Largura, Altura, RW, RH; public float PxPorUnidade, PeY, CentroX, CentroY, MeiaAlturaMundo, MeioXMundo, BaseMundo; }

    public enum Papel { Outro, PetSombra, Pet, ChapeuTras, Corpo, Roupa, Visor, ChapeuFrente }
    public sealed class PecaDaOrdem { public Papel Papel; public int Camada, Ordem, Fila; public float Z; }

    public sealed class Escolha
    {
        public int Indice = -1, Limpos, Alvos, Olhados;
        public float T;
        public bool Estavel, DentroDosCortes;
        public Dictionary<int, string> Motivo = new Dictionary<int, string>();
        public HashSet<int> NuncaLimpos = new HashSet<int>();
        public double Ms { get; set; }
    }

    // ---- o bonecos.json ----

    static readonly JsonSerializerOptions _json = new JsonSerializerOptions { IncludeFields = true, WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    /// <summary>Sem arquivo, um documento vazio; ilegível, também, com o aviso (e o velho guardado ao lado).</summary>
    public static Arquivo Ler(string caminho, out string aviso)
    {
        aviso = null;
        if (!File.Exists(caminho)) return new Arquivo();
        try
        {
            var doc = JsonSerializer.Deserialize<Arquivo>(File.ReadAllText(caminho), _json) ?? new Arquivo();
            doc.Bonecos ??= new List<Ficha>();
            doc.Bonecos.RemoveAll(f => f == null || string.IsNullOrEmpty(f.Nome) || string.IsNullOrEmpty(f.Arquivo));
            doc.Principal ??= new Dictionary<string, string>();
            return doc;
        }
        catch (Exception e)
        {
            string copia = caminho + ".ilegivel";
            try { File.Copy(caminho, copia, true); } catch { }
            aviso = "bonecos.json ilegível (" + e.Message + ") — começo um novo; o velho ficou em " + Path.GetFileName(copia);
            return new Arquivo();
        }
    }

    /// <summary>Grava num temporário e troca de uma vez; null, ou o erro.</summary>
    public static string Gravar(string caminho, Arquivo doc)
    {
        try
        {
            string tmp = caminho + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(doc, _json), new UTF8Encoding(false));
            File.Move(tmp, caminho, true);
            return null;
        }
        catch (Exception e) { return e.Message; }
    }

    public static string HashDaRoupa(int cor, string chapeu, string pele, string visor, string pet)
    {
        var b = SHA1.HashData(Encoding.UTF8.GetBytes(cor + "|" + chapeu + "|" + pele + "|" + visor + "|" + pet));
        return Convert.ToHexString(b, 0, 6).ToLowerInvariant();
    }

    // O nome do arquivo: o nome do jogador sem o que não cabe num nome de arquivo.
    static string Base(string nome)
    {
        var sb = new StringBuilder();
        foreach (char c in nome.Trim()) sb.Append(char.IsLetterOrDigit(c) || c == ' ' || c == '-' || c == '_' ? c : '_');
        string s = sb.ToString().Trim();
        return s.Length == 0 ? "boneco" : s;
    }

    /// <summary>
    /// O plano de um jogador: pula quem já tem a foto desta versão com a mesma roupa e cor; refaz
    /// quem tem uma versão velha (ou perdeu o arquivo); os outros ganham um arquivo novo, que não
    /// bate com o de ninguém nesta rodada nem com um que já existe.
    /// </summary>
    public static Plano Planejar(string nome, int cor, string corNome, string chapeu, string pele, string visor, string pet, Arquivo doc,
        HashSet<string> arquivosUsados, Func<string, bool> existe)
    {
        string hash = HashDaRoupa(cor, chapeu, pele, visor, pet);
        var velha = doc?.Bonecos.LastOrDefault(f => f.Nome == nome && f.Hash == hash);
        if (velha != null && velha.VersaoDaFoto >= VERSAO && existe(velha.Arquivo))
            return new Plano { Acao = Acao.Pular, Arquivo = velha.Arquivo, Porque = "já tem foto desta versão com a mesma roupa e cor" };
        bool deOutro(string a) => doc != null && doc.Bonecos.Any(f => string.Equals(f.Arquivo, a, StringComparison.OrdinalIgnoreCase) && !ReferenceEquals(f, velha));
        bool livre(string a) => !arquivosUsados.Contains(a) && !deOutro(a) && (velha != null && string.Equals(velha.Arquivo, a, StringComparison.OrdinalIgnoreCase) || !existe(a));
        string b = Base(nome), arquivo = b + ".png";
        if (!livre(arquivo) && !string.IsNullOrEmpty(corNome)) arquivo = b + " (" + Base(corNome) + ").png";
        for (int n = 2; !livre(arquivo); n++) arquivo = b + " (" + n + ").png";
        if (velha != null)
            return new Plano { Acao = Acao.Refazer, Arquivo = arquivo, Substitui = velha.Arquivo, Principal = true,
                Porque = velha.VersaoDaFoto < VERSAO ? "refaz a versão " + velha.VersaoDaFoto : "o arquivo da foto sumiu" };
        return new Plano { Acao = Acao.Nova, Arquivo = arquivo, Principal = true, Porque = doc != null && doc.Bonecos.Any(f => f.Nome == nome) ? "roupa ou cor nova" : "primeira foto" };
    }

    /// <summary>A foto velha com outro nome de arquivo, pra apagar depois da nova; null sem ela ou se outro plano desta rodada a usa.</summary>
    public static string AntigoDoPlano(string nome, Plano plano, Arquivo doc, HashSet<string> arquivos)
    {
        if (plano?.Substitui == null || string.Equals(plano.Substitui, plano.Arquivo, StringComparison.OrdinalIgnoreCase)) return null;
        return arquivos.Contains(plano.Substitui) ? null : plano.Substitui;
    }

    /// <summary>A ficha entra no índice no lugar da que ela substitui (e da de mesmo arquivo); a principal vira a foto do nome.</summary>
    public static void Registrar(Arquivo doc, string nome, Ficha ficha, bool principal, string substitui)
    {
        doc.Bonecos.RemoveAll(f => string.Equals(f.Arquivo, ficha.Arquivo, StringComparison.OrdinalIgnoreCase)
            || substitui != null && string.Equals(f.Arquivo, substitui, StringComparison.OrdinalIgnoreCase));
        doc.Bonecos.Add(ficha);
        if (principal || !doc.Principal.ContainsKey(nome)) doc.Principal[nome] = ficha.Arquivo;
    }

    public static string TextoDoFim(int feitos, int refeitos, int jaTinham, string pasta, List<string> semFoto, int pets = 0)
    {
        var sb = new StringBuilder("FOTO DOS BONECOS: ");
        sb.Append(feitos == 0 ? "nenhuma foto nova" : feitos + " foto(s)");
        if (refeitos > 0) sb.Append(" (").Append(refeitos).Append(" refeita(s))");
        if (pets > 0) sb.Append(", ").Append(pets).Append(" pet(s)");
        if (jaTinham > 0) sb.Append(" · ").Append(jaTinham).Append(" já tinham foto");
        if (semFoto != null && semFoto.Count > 0) sb.Append(" · sem foto: ").Append(string.Join(", ", semFoto));
        return sb.Append(" · em ").Append(pasta).ToString();
    }

    public static string TextoDoProgresso(int feitas, int total) => "FOTO DOS BONECOS: " + feitas + " de " + total + "…";

    public static bool SemPetId(string pet) => string.IsNullOrEmpty(pet) || pet == CosmeticsLayer.EMPTY_PET_ID;

    /// <summary>A pasta da partida (yyyy-MM-dd_HH-mm-ss) dentro do id; sem ela, o próprio id.</summary>
    public static string PartidaDoId(string id)
    {
        if (string.IsNullOrEmpty(id)) return "";
        var m = Regex.Match(id, @"\d{4}-\d{2}-\d{2}_\d{2}-\d{2}-\d{2}");
        return m.Success ? m.Value : id;
    }

    public static string ArquivoDaPeca(string arquivo, string peca) => Path.GetFileNameWithoutExtension(arquivo) + "-" + peca + ".png";

    // ---- o instante ----

    /// <summary>
    /// Instantes a cada passo: primeiro os de dentro dos cortes (olhados = quantos), depois os do
    /// resto da partida; longe dos já tentados.
    /// </summary>
    public static List<float> TemposCandidatos(List<float[]> cortes, float ini, float fim, float passo, List<float> evitar, float longe, out int olhados)
    {
        var r = new List<float>();
        // Sem cortes (a partida inteira), ela toda conta como dentro.
        if (cortes == null || cortes.Count == 0) cortes = new List<float[]> { new[] { ini, fim } };
        bool perto(float t) => evitar != null && evitar.Any(e => Math.Abs(e - t) < longe);
        bool dentro(float t) => cortes.Any(c => t >= c[0] - 0.0001f && t <= c[1] + 0.0001f);
        foreach (var c in cortes.OrderBy(c => c[0]))
                for (float t = Math.Max(ini, c[0]); t <= Math.Min(fim, c[1]) + 0.0001f; t += passo)
                    if (!perto(t)) r.Add(t);
        olhados = r.Count;
        for (float t = ini; t <= fim + 0.0001f; t += passo)
            if (!dentro(t) && !perto(t)) r.Add(t);
        return r;
    }

    /// <summary>
    /// O instante com mais jogadores limpos; no empate, um estável (limpos também um passo antes e
    /// depois) e de dentro dos cortes, o primeiro. Índice -1 quando nenhum tem ninguém limpo.
    /// </summary>
    public static Escolha Escolher(List<float> tempos, int olhados, float passo, int[] ids, Func<float, Dictionary<int, string>> motivos)
    {
        var e = new Escolha { Alvos = ids.Length, Olhados = tempos.Count };
        var limposAlgumaVez = new HashSet<int>();
        var ultimo = new Dictionary<int, string>();
        int melhor = -1, melhorNota = -1;
        for (int i = 0; i < tempos.Count; i++)
        {
            var m = motivos(tempos[i]) ?? new Dictionary<int, string>();
            foreach (int id in ids) if (!m.ContainsKey(id)) limposAlgumaVez.Add(id); else ultimo[id] = m[id];
            int limpos = ids.Length - m.Count;
            if (limpos == 0) continue;
            bool estavel = Limpos(motivos, tempos[i] - passo, m) && Limpos(motivos, tempos[i] + passo, m);
            int nota = limpos * 4 + (estavel ? 2 : 0) + (i < olhados ? 1 : 0);
            if (nota > melhorNota) { melhorNota = nota; melhor = i; e.Estavel = estavel; e.Motivo = m; }
        }
        e.NuncaLimpos = new HashSet<int>(ids.Where(id => !limposAlgumaVez.Contains(id)));
        if (melhor < 0)
        {
            e.Motivo = ultimo;
            return e;
        }
        e.Indice = melhor;
        e.T = tempos[melhor];
        e.Limpos = ids.Length - e.Motivo.Count;
        e.DentroDosCortes = melhor < olhados;
        return e;
    }

    // Os limpos em t também estão limpos em outro instante.
    static bool Limpos(Func<float, Dictionary<int, string>> motivos, float t, Dictionary<int, string> emT)
    {
        var m = motivos(t);
        return m != null && m.Keys.All(emT.ContainsKey);
    }

    /// <summary>Por que cada um não sai na foto agora (só quem tem motivo entra).</summary>
    public static Dictionary<int, string> MotivosNoInstante(EstadoDoInstante e, int[] ids)
    {
        var r = new Dictionary<int, string>();
        foreach (int id in ids)
        {
            int s = e == null ? -1 : e.Slot(id);
            string m = s < 0 || !e.Presente[s] ? "fora da partida"
                : e.Morte[s] != Instantes.VIVO ? "morto"
                : e.Reuniao != null ? "em reunião"
                : e.NoDuto[s] ? "no duto"
                : e.Invisivel[s] ? "invisível"
                : e.Transformado[s] >= 0 ? "transformado"
                : null;
            if (m != null) r[id] = m;
        }
        return r;
    }

    // ---- o quadro ----

    /// <summary>O corpo com 720 px de altura, o pé no centroX; cabe tudo, com uma folga.</summary>
    public static Quadro Enquadrar(float alturaCorpo, float centroX, float peY, float minX, float maxX, float minY, float maxY)
        => Montar(ALTURA_DO_CORPO_PX / Math.Max(0.01f, alturaCorpo), centroX, peY, minX, maxX, minY, maxY);

    /// <summary>Uma peça na escala dada; Largura 0 quando passaria de 2048 px.</summary>
    public static Quadro EnquadrarPeca(float pxPorUnidade, float ancoraX, float baseY, float minX, float maxX, float minY, float maxY)
    {
        var q = Montar(pxPorUnidade, ancoraX, baseY, minX, maxX, minY, maxY);
        return q.Largura > MAXIMO_PX || q.Altura > MAXIMO_PX ? default : q;
    }

    static Quadro Montar(float px, float meioX, float peY, float minX, float maxX, float minY, float maxY)
    {
        float meia = Math.Max(meioX - minX, maxX - meioX) + FOLGA;
        float baixo = Math.Min(minY, peY) - FOLGA, cima = Math.Max(maxY, peY) + FOLGA;
        // O milésimo tira o arredondamento do float (0,35 × 900 não vira 316).
        int largura = Math.Max(2, (int)Math.Ceiling(meia * px - 0.001f) * 2);
        int altura = Math.Max(2, (int)Math.Ceiling((cima - baixo) * px - 0.001f));
        float alturaMundo = altura / px;
        return new Quadro
        {
            Largura = largura, Altura = altura, RW = largura, RH = altura, PxPorUnidade = px,
            MeioXMundo = meioX, BaseMundo = baixo, CentroX = meioX, CentroY = baixo + alturaMundo / 2f,
            MeiaAlturaMundo = alturaMundo / 2f, PeY = (baixo + alturaMundo - peY) * px,
        };
    }

    /// <summary>
    /// De trás pra frente: a camada de ordenação, a ordem, a fila do material e o Z (o mais longe
    /// primeiro); no empate disso tudo, o papel (sombra do pet atrás, chapéu da frente na frente).
    /// </summary>
    public static int[] OrdemDeDesenho(List<PecaDaOrdem> pecas, out int peloJogo, out int peloEmpate)
    {
        int Jogo(PecaDaOrdem a, PecaDaOrdem b)
        {
            int c = a.Camada.CompareTo(b.Camada);
            if (c == 0) c = a.Ordem.CompareTo(b.Ordem);
            if (c == 0) c = a.Fila.CompareTo(b.Fila);
            if (c == 0) c = b.Z.CompareTo(a.Z);
            return c;
        }
        var ordem = Enumerable.Range(0, pecas.Count).ToArray();
        Array.Sort(ordem, (i, j) =>
        {
            int c = Jogo(pecas[i], pecas[j]);
            if (c == 0) c = pecas[i].Papel.CompareTo(pecas[j].Papel);
            return c != 0 ? c : i.CompareTo(j);
        });
        peloJogo = peloEmpate = 0;
        for (int k = 1; k < ordem.Length; k++)
        {
            var a = pecas[ordem[k - 1]]; var b = pecas[ordem[k]];
            if (Jogo(a, b) != 0) peloJogo++;
            else if (a.Papel != b.Papel) peloEmpate++;
        }
        return ordem;
    }

    // ---- os PNG ----

    /// <summary>
    /// A foto de um par de leituras (fundo preto e fundo branco, RGBA, linha 0 embaixo, RW×fator
    /// por RH×fator): reduz por fator, tira o alfa (o que muda entre os fundos é o que deixa passar),
    /// passa pra sRGB se o jogo desenha em linear, vira pra linha de cima primeiro e espelha se o
    /// boneco olhava pra esquerda.
    /// </summary>
    public static byte[] Pixels(byte[] preto, byte[] branco, Quadro q, int fator, bool espelhado, bool linear)
    {
        int w = q.Largura, h = q.Altura, wr = q.RW * fator, f2 = fator * fator;
        if (preto == null || branco == null || preto.Length < wr * q.RH * fator * 4 || branco.Length < preto.Length)
            throw new ArgumentException("leituras de tamanho errado");
        var saida = new byte[w * h * 4];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                float pr = 0, pg = 0, pb = 0, br = 0, bg = 0, bb = 0;
                for (int dy = 0; dy < fator; dy++)
                    for (int dx = 0; dx < fator; dx++)
                    {
                        int o = ((y * fator + dy) * wr + x * fator + dx) * 4;
                        pr += preto[o]; pg += preto[o + 1]; pb += preto[o + 2];
                        br += branco[o]; bg += branco[o + 1]; bb += branco[o + 2];
                    }
                pr /= f2 * 255f; pg /= f2 * 255f; pb /= f2 * 255f; br /= f2 * 255f; bg /= f2 * 255f; bb /= f2 * 255f;
                float a = Math.Clamp(1f - ((br - pr) + (bg - pg) + (bb - pb)) / 3f, 0f, 1f);
                float r = a > 0.002f ? pr / a : 0, g = a > 0.002f ? pg / a : 0, b = a > 0.002f ? pb / a : 0;
                if (linear) { r = Srgb(r); g = Srgb(g); b = Srgb(b); }
                int xs = espelhado ? w - 1 - x : x;
                int d = ((h - 1 - y) * w + xs) * 4;
                saida[d] = Byte(r); saida[d + 1] = Byte(g); saida[d + 2] = Byte(b); saida[d + 3] = Byte(a);
            }
        return saida;
    }

    static float Srgb(float c) => c <= 0.0031308f ? c * 12.92f : 1.055f * MathF.Pow(c, 1f / 2.4f) - 0.055f;
    static byte Byte(float v) => (byte)Math.Clamp((int)Math.Round(v * 255f), 0, 255);

    public static string GravarPeca(byte[] preto, byte[] branco, Quadro q, int fator, bool espelhado, bool linear, string caminho)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(caminho));
            string tmp = caminho + ".tmp";
            File.WriteAllBytes(tmp, Png.Codificar(Pixels(preto, branco, q, fator, espelhado, linear), q.Largura, q.Altura));
            File.Move(tmp, caminho, true);
            return null;
        }
        catch (Exception e) { return e.Message; }
    }

    public static string GravarPng(byte[] preto, byte[] branco, Quadro q, int fator, bool espelhado, bool linear, string caminho, string antigo, out bool apagouAntigo)
    {
        apagouAntigo = false;
        string erro = GravarPeca(preto, branco, q, fator, espelhado, linear, caminho);
        if (erro != null || antigo == null || string.Equals(Path.GetFullPath(antigo), Path.GetFullPath(caminho), StringComparison.OrdinalIgnoreCase)) return erro;
        try { if (File.Exists(antigo)) { File.Delete(antigo); apagouAntigo = true; } } catch { }
        return null;
    }

    /// <summary>
    /// O recorte da tela onde a foto está (x0..x1, y0..y1 com y de baixo; topo = a leitura vem com
    /// a linha de cima primeiro), na altura da foto, espelhado como ela.
    /// </summary>
    public static string GravarConferencia(byte[] pixels, int largura, int altura, bool topo, int x0, int y0, int x1, int y1, bool espelhado, int alturaFoto, string caminho)
    {
        try
        {
            x0 = Math.Clamp(x0, 0, largura); x1 = Math.Clamp(x1, 0, largura); y0 = Math.Clamp(y0, 0, altura); y1 = Math.Clamp(y1, 0, altura);
            int rw = x1 - x0, rh = y1 - y0;
            if (rw < 1 || rh < 1) return "recorte vazio";
            int h = Math.Max(1, alturaFoto), w = Math.Max(1, (int)Math.Round(rw * (h / (float)rh)));
            var saida = new byte[w * h * 4];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int sx = x0 + Math.Min(rw - 1, x * rw / w);
                    int syBaixo = y1 - 1 - Math.Min(rh - 1, y * rh / h);
                    int linha = topo ? altura - 1 - syBaixo : syBaixo;
                    int o = (linha * largura + sx) * 4, d = (y * w + (espelhado ? w - 1 - x : x)) * 4;
                    saida[d] = pixels[o]; saida[d + 1] = pixels[o + 1]; saida[d + 2] = pixels[o + 2]; saida[d + 3] = 255;
                }
            Directory.CreateDirectory(Path.GetDirectoryName(caminho));
            File.WriteAllBytes(caminho, Png.Codificar(saida, w, h));
            return null;
        }
        catch (Exception e) { return e.Message; }
    }
}
