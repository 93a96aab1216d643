// O aparelho Android simulado: um stand-in do sistema e do app que hospeda o jogo (nada do Android
// de verdade). Responde às classes e métodos JNI que o mod chama como um aparelho responderia, de
// forma simples: a Activity; o MediaStore dos Downloads (arquivos de verdade na pasta Download dos
// dados do jogo, com o descritor aberto pro mod escrever); o Intent do compartilhar (cada escolha
// aberta fica em Compartilhados); e o exportador de vídeo do app, cujos estados andam conforme é
// chamado e cujo arquivo fica na pasta de filmes. Classe ou método que ele não tem deixa a exceção
// pendente, como no Java.
using System;
using System.Collections.Generic;
using System.IO;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace Anfitriao
{
    public sealed class Aparelho : Java.IAparelho
    {
        /// <summary>
        /// Fixed at 33 whatever machine runs the host; on a real device Build.VERSION.SDK_INT
        /// reports that device's own API level.
        /// </summary>
        public int Sdk = 33;
        public readonly string PastaDownloads, PastaFilmes;
        public readonly List<string> Compartilhados = new List<string>();

        sealed class ClasseJ { public string Nome; }
        sealed class MetodoJ { public string Chave; }
        sealed class CampoJ { public string Chave; }
        sealed class Uri { public string Texto, Caminho; }
        sealed class Descritor { public Microsoft.Win32.SafeHandles.SafeFileHandle Arquivo; }
        sealed class Intent { public string Acao, Tipo, Titulo; public Uri Anexo; public Intent Dentro; }
        sealed class Objeto { public string Classe; }

        static readonly HashSet<string> CONHECIDOS = new HashSet<string>
        {
            "android/os/Build$VERSION.SDK_INT", "android/provider/MediaStore$Downloads.EXTERNAL_CONTENT_URI", "com/unity3d/player/UnityPlayer.currentActivity",
            "android/content/ContentValues.<init>", "android/content/ContentValues.put", "android/app/Activity.getContentResolver", "android/app/Activity.startActivity",
            "android/content/ContentResolver.insert", "android/content/ContentResolver.openFileDescriptor", "android/content/ContentResolver.delete",
            "android/net/Uri.toString", "android/net/Uri.parse", "android/os/ParcelFileDescriptor.detachFd",
            "android/content/Intent.<init>", "android/content/Intent.setType", "android/content/Intent.putExtra", "android/content/Intent.addFlags", "android/content/Intent.createChooser",
            "dev/allofus/fusioncore/tools/ExportarVideo.pedir", "dev/allofus/fusioncore/tools/ExportarVideo.comecar", "dev/allofus/fusioncore/tools/ExportarVideo.parar",
            "dev/allofus/fusioncore/tools/ExportarVideo.estado", "dev/allofus/fusioncore/tools/ExportarVideo.recado", "dev/allofus/fusioncore/tools/ExportarVideo.compartilhar",
            "dev/allofus/fusioncore/tools/ExportarVideo.esquecer",
        };

        readonly Dictionary<IntPtr, object> _objetos = new Dictionary<IntPtr, object>();
        readonly Dictionary<object, IntPtr> _ids = new Dictionary<object, IntPtr>();
        long _proximo = 0x1000;
        readonly Objeto _atividade = new Objeto { Classe = "android/app/Activity" }, _resolver = new Objeto { Classe = "android/content/ContentResolver" };
        readonly Dictionary<string, Uri> _uris = new Dictionary<string, Uri>();
        const string DOWNLOADS = "content://media/external/downloads";

        // O exportador do app: NADA 0, PRONTA 3, GRAVANDO 4, FECHANDO 5, SALVO 6.
        int _estado;
        string _video, _recado = "";
        float _segundos;
        bool _guardar;

        public Aparelho(string pastaDosDados)
        {
            PastaDownloads = Path.Combine(pastaDosDados, "Download");
            PastaFilmes = Path.Combine(pastaDosDados, "Movies", "BelreRen Replay");
            // A densidade da tela de um celular, não a do computador.
            Screen.dpi = 420f;
        }

        IntPtr Id(object o)
        {
            if (o == null) return IntPtr.Zero;
            if (_ids.TryGetValue(o, out var id)) return id;
            id = (IntPtr)(_proximo += 8);
            _objetos[id] = o; _ids[o] = id;
            return id;
        }
        T De<T>(IntPtr id) where T : class => _objetos.TryGetValue(id, out var o) ? o as T : null;
        IntPtr Falhar() { Java.Excecao = (IntPtr)1; return IntPtr.Zero; }

        public IntPtr Classe(string nome)
        {
            foreach (var k in CONHECIDOS) if (k.StartsWith(nome + ".", StringComparison.Ordinal)) return Id(Classes(nome));
            return Falhar();
        }
        readonly Dictionary<string, ClasseJ> _classes = new Dictionary<string, ClasseJ>();
        ClasseJ Classes(string nome) => _classes.TryGetValue(nome, out var c) ? c : _classes[nome] = new ClasseJ { Nome = nome };

        public IntPtr ClasseDe(IntPtr obj) => _objetos.TryGetValue(obj, out var o) ? Id(Classes(o switch
        {
            Objeto x => x.Classe, Uri => "android/net/Uri", Descritor => "android/os/ParcelFileDescriptor", Intent => "android/content/Intent",
            Dictionary<string, string> => "android/content/ContentValues", _ => "java/lang/Object",
        })) : IntPtr.Zero;

        public IntPtr Metodo(IntPtr classe, string nome, string assinatura, bool estatico)
        {
            var c = De<ClasseJ>(classe);
            string chave = c?.Nome + "." + nome;
            // The signature and the static flag are ignored, so any name listed in CONHECIDOS
            // resolves; JNI's GetMethodID and GetStaticMethodID also match the signature and leave
            // NoSuchMethodError pending when it differs.
            return c != null && CONHECIDOS.Contains(chave) ? Id(new MetodoJ { Chave = chave }) : Falhar();
        }

        public IntPtr Campo(IntPtr classe, string nome, string assinatura)
        {
            var c = De<ClasseJ>(classe);
            string chave = c?.Nome + "." + nome;
            // The signature is ignored here as well, whereas JNI's GetStaticFieldID also checks
            // the field type.
            return c != null && CONHECIDOS.Contains(chave) ? Id(new CampoJ { Chave = chave }) : Falhar();
        }

        public object LerCampo(IntPtr classe, IntPtr campo) => De<CampoJ>(campo)?.Chave switch
        {
            "android/os/Build$VERSION.SDK_INT" => Sdk,
            "android/provider/MediaStore$Downloads.EXTERNAL_CONTENT_URI" => Id(UriDe(DOWNLOADS)),
            "com/unity3d/player/UnityPlayer.currentActivity" => Id(_atividade),
            _ => null,
        };

        // A Uri de um arquivo dos Downloads diz o nome dele: vale de uma vez pra outra do jogo.
        Uri UriDe(string texto) => _uris.TryGetValue(texto, out var u) ? u : _uris[texto] = new Uri
        {
            Texto = texto,
            Caminho = texto.StartsWith(DOWNLOADS + "/") ? Path.Combine(PastaDownloads, System.Uri.UnescapeDataString(texto.Substring(DOWNLOADS.Length + 1))) : null,
        };

        public IntPtr NovoTexto(string s) => Id(new Objeto { Classe = "java/lang/String:" + s });
        public string Texto(IntPtr s) => De<Objeto>(s)?.Classe is string t && t.StartsWith("java/lang/String:") ? t.Substring("java/lang/String:".Length) : null;

        public object Chamar(IntPtr alvo, IntPtr metodo, jvalue[] a)
        {
            string chave = De<MetodoJ>(metodo)?.Chave;
            switch (chave)
            {
                case "android/content/ContentValues.<init>": return Id(new Dictionary<string, string>());
                case "android/content/ContentValues.put": De<Dictionary<string, string>>(alvo)[Texto(a[0].l)] = Texto(a[1].l); return null;
                case "android/app/Activity.getContentResolver": return Id(_resolver);
                // Nothing is launched: the chooser is only recorded in Compartilhados and printed
                // to the console.
                case "android/app/Activity.startActivity":
                    var escolha = De<Intent>(a[0].l);
                    Compartilhados.Add((escolha?.Titulo ?? "") + " · " + escolha?.Dentro?.Tipo + " · " + escolha?.Dentro?.Anexo?.Caminho);
                    Console.WriteLine("[aparelho] compartilhar: " + Compartilhados[Compartilhados.Count - 1]);
                    return null;
                case "android/content/ContentResolver.insert":
                    var valores = De<Dictionary<string, string>>(a[1].l);
                    Directory.CreateDirectory(PastaDownloads);
                    // Only _display_name is read and the target Uri argument is ignored, so
                    // inserting the same name twice gives back the same Uri and file, whereas
                    // MediaStore adds a new row for each insert.
                    return Id(UriDe(DOWNLOADS + "/" + System.Uri.EscapeDataString(Path.GetFileName(valores["_display_name"]))));
                case "android/content/ContentResolver.openFileDescriptor":
                    var destino = De<Uri>(a[0].l);
                    // The mode argument is ignored and the file is always created or truncated for
                    // writing, while ContentResolver.openFileDescriptor honours modes such as "r";
                    // with no file path this returns zero without a pending exception, where
                    // Android throws FileNotFoundException.
                    return destino?.Caminho == null ? IntPtr.Zero : Id(new Descritor { Arquivo = File.OpenHandle(destino.Caminho, FileMode.Create, FileAccess.Write) });
                case "android/content/ContentResolver.delete":
                    var apagar = De<Uri>(a[0].l);
                    if (apagar?.Caminho == null || !File.Exists(apagar.Caminho)) return 0;
                    File.Delete(apagar.Caminho);
                    return 1;
                case "android/os/ParcelFileDescriptor.detachFd":
                    var d = De<Descritor>(alvo);
                    int fd = (int)d.Arquivo.DangerousGetHandle();
                    d.Arquivo.SetHandleAsInvalid();
                    return fd;
                case "android/net/Uri.toString": return NovoTexto(De<Uri>(alvo)?.Texto);
                case "android/net/Uri.parse": return Id(UriDe(Texto(a[0].l)));
                case "android/content/Intent.<init>": return Id(new Intent { Acao = Texto(a[0].l) });
                case "android/content/Intent.setType": De<Intent>(alvo).Tipo = Texto(a[0].l); return alvo;
                // The extra's name is ignored and only a Uri value is kept, so a second putExtra
                // replaces the first; Android's Intent stores each extra under its own key.
                case "android/content/Intent.putExtra": De<Intent>(alvo).Anexo = De<Uri>(a[1].l); return alvo;
                // The flags are dropped, while Android's addFlags ORs them into the intent.
                case "android/content/Intent.addFlags": return alvo;
                case "android/content/Intent.createChooser": return Id(new Intent { Acao = "chooser", Dentro = De<Intent>(a[0].l), Titulo = Texto(a[1].l) });
                case "dev/allofus/fusioncore/tools/ExportarVideo.pedir":
                    _video = Path.Combine(PastaFilmes, Texto(a[4].l));
                    _segundos = a[3].f;
                    _estado = 3;
                    _recado = "";
                    return 0;
                case "dev/allofus/fusioncore/tools/ExportarVideo.comecar": if (_estado == 3) _estado = 4; return 0;
                case "dev/allofus/fusioncore/tools/ExportarVideo.parar": _guardar = a[0].z; _estado = 5; return 0;
                case "dev/allofus/fusioncore/tools/ExportarVideo.estado":
                    // O fecho acontece na próxima pergunta: o arquivo fica em Filmes (ou some, se cancelou).
                    if (_estado == 5)
                    {
                        if (_guardar)
                        {
                            Directory.CreateDirectory(PastaFilmes);
                            File.WriteAllText(_video, "gravação da tela do aparelho: " + _segundos + " s pedidos\n");
                            _recado = "Salvo em Filmes/BelreRen Replay/" + Path.GetFileName(_video);
                            _estado = 6;
                        }
                        else _estado = 0;
                    }
                    return _estado;
                case "dev/allofus/fusioncore/tools/ExportarVideo.recado": return _recado;
                case "dev/allofus/fusioncore/tools/ExportarVideo.compartilhar":
                    // O vídeo que existe, mesmo depois do esquecer.
                    if (_video == null || !File.Exists(_video)) return false;
                    Compartilhados.Add(Texto(a[1].l) + " · video/mp4 · " + _video);
                    Console.WriteLine("[aparelho] compartilhar: " + Compartilhados[Compartilhados.Count - 1]);
                    return true;
                case "dev/allofus/fusioncore/tools/ExportarVideo.esquecer": _estado = 0; return 0;
                default: return Falhar();
            }
        }
    }
}
