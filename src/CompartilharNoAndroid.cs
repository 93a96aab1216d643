/*
 * Shares a file on Android. Through JNI it creates a new entry in the Downloads media collection,
 * hands back that entry's content Uri as text together with a raw file descriptor the caller now
 * owns, and then opens a send chooser for the Uri. The expected order is Criar, then Copiar to
 * stream a local file into the descriptor (or Fechar to close a descriptor that will not be
 * copied), then Abrir. Apagar and ApagarAntigos later remove copies by their Uri text. Each public
 * JNI method runs inside a local reference frame that is popped in finally. The helpers call Checa
 * after each JNI step, turning a pending Java exception into a C# exception that the public
 * methods report as text or false.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using UnityEngine;

namespace PribeTia
{
    // Compartilhar no Android: grava uma cópia em Downloads pelo MediaStore (Android 10 ou
    // mais novo), arquivo a arquivo pelo descritor aberto, e abre o seletor de compartilhar.
    internal static class CompartilharNoAndroid
    {
        /// <summary>
        /// 29 is the Android 10 SDK level, the first level with the MediaStore.Downloads
        /// collection.
        /// </summary>
        private const int API_MEDIASTORE = 29;
        /// <summary>
        /// Same value as Intent.FLAG_GRANT_READ_URI_PERMISSION; it lets the app that receives the
        /// intent read the content Uri.
        /// </summary>
        private const int FLAG_GRANT_READ_URI_PERMISSION = 1;

        /// <summary>
        /// Result of Criar: Uri holds the content Uri as a string, and Descritor is a raw
        /// descriptor detached from its ParcelFileDescriptor, so it stays open until Copiar or
        /// Fechar closes it.
        /// </summary>
        public sealed class Destino
        {
            public string Uri;
            public int Descritor;
        }

        /// <summary>
        /// Returns null with erro set on any refusal or exception, and erro stays null on success.
        /// Steps: check the SDK level, build ContentValues with a display name and a MIME type,
        /// insert into the Downloads table, turn the returned Uri into text, open it in "w" mode,
        /// and detach the descriptor.
        /// </summary>
        public static Destino Criar(string nomeDoArquivo, out string erro)
        {
            erro = null;
            // Every Java local reference created below is freed by PopLocalFrame in finally; only
            // a C# string and an int leave the method, so no reference escapes the frame.
            AndroidJNI.PushLocalFrame(32);
            try
            {
                var build = Classe("android/os/Build$VERSION");
                int sdk = AndroidJNI.GetStaticIntField(build, CampoEstatico(build, "SDK_INT", "I"));
                Checa("SDK_INT");
                if (sdk < API_MEDIASTORE)
                {
                    erro = "Mandar precisa do Android 10 ou mais novo.";
                    return null;
                }

                var resolver = Resolver();
                var downloads = Classe("android/provider/MediaStore$Downloads");
                var tabela = AndroidJNI.GetStaticObjectField(downloads, CampoEstatico(downloads, "EXTERNAL_CONTENT_URI", "Landroid/net/Uri;"));
                Checa("EXTERNAL_CONTENT_URI");

                var valores = Classe("android/content/ContentValues");
                // "()V" selects the no-argument constructor; the same put method ID is reused for
                // both columns below.
                var novo = AndroidJNI.NewObject(valores, Metodo(valores, "<init>", "()V"), new jvalue[0]);
                Checa("new ContentValues");
                var put = Metodo(valores, "put", "(Ljava/lang/String;Ljava/lang/String;)V");
                AndroidJNI.CallVoidMethod(novo, put, Args(Texto("_display_name"), Texto(nomeDoArquivo)));
                Checa("put _display_name");
                // Tipo genérico: o arquivo vai como binário.
                AndroidJNI.CallVoidMethod(novo, put, Args(Texto("mime_type"), Texto("application/octet-stream")));
                Checa("put mime_type");

                var resolverClasse = AndroidJNI.GetObjectClass(resolver);
                var insert = Metodo(resolverClasse, "insert", "(Landroid/net/Uri;Landroid/content/ContentValues;)Landroid/net/Uri;");
                // insert returns null when the provider refuses the row, which is checked right
                // after Checa.
                var uri = AndroidJNI.CallObjectMethod(resolver, insert, Args(tabela, novo));
                Checa("insert");
                if (uri == IntPtr.Zero)
                {
                    erro = "O Android não criou o arquivo em Downloads.";
                    return null;
                }

                var uriClasse = AndroidJNI.GetObjectClass(uri);
                // Unity's GetStringUTFChars returns a managed string, so the text outlives the
                // frame pop.
                var texto = AndroidJNI.GetStringUTFChars(AndroidJNI.CallObjectMethod(uri, Metodo(uriClasse, "toString", "()Ljava/lang/String;"), new jvalue[0]));
                Checa("Uri.toString");

                var descritor = AndroidJNI.CallObjectMethod(resolver, Metodo(resolverClasse, "openFileDescriptor", "(Landroid/net/Uri;Ljava/lang/String;)Landroid/os/ParcelFileDescriptor;"), Args(uri, Texto("w")));
                Checa("openFileDescriptor");
                if (descritor == IntPtr.Zero)
                {
                    erro = "O Android não abriu o arquivo em Downloads.";
                    return null;
                }

                var pfdClasse = AndroidJNI.GetObjectClass(descritor);
                // After detachFd the ParcelFileDescriptor no longer closes the descriptor, so
                // closing it becomes the C# side's job.
                var fd = AndroidJNI.CallIntMethod(descritor, Metodo(pfdClasse, "detachFd", "()I"), new jvalue[0]);
                Checa("detachFd");
                return new Destino { Uri = texto, Descritor = fd };
            }
            catch (Exception e)
            {
                // e.Message carries the step name from Checa, for example "Java recusou em
                // insert".
                erro = "Não consegui preparar o compartilhar (" + e.Message + ").";
                return null;
            }
            finally { AndroidJNI.PopLocalFrame(IntPtr.Zero); }
        }

        /// <summary>
        /// Wraps the descriptor in an owning SafeFileHandle, so disposing saida closes it; entrada
        /// is disposed first because it is declared later. It copies in 64 KiB blocks, and IO
        /// exceptions reach the caller.
        /// </summary>
        public static void Copiar(string arquivo, int descritor)
        {
            // SafeFileHandle toma o descritor de volta e fecha junto com o FileStream.
            using var saida = new FileStream(new Microsoft.Win32.SafeHandles.SafeFileHandle((IntPtr)descritor, true), FileAccess.Write);
            using var entrada = new FileStream(arquivo, FileMode.Open, FileAccess.Read, FileShare.Read);
            entrada.CopyTo(saida, 65536);
        }

        /// <summary>
        /// Closes a descriptor by wrapping it in an owning handle and disposing it, ignoring any
        /// error. Copiar already closes its descriptor, so this is for one never passed to Copiar.
        /// </summary>
        public static void Fechar(int descritor)
        {
            try { new Microsoft.Win32.SafeHandles.SafeFileHandle((IntPtr)descritor, true).Dispose(); }
            catch { }
        }

        /// <summary>
        /// Returns null on success or a message on failure. It builds an ACTION_SEND intent with
        /// the binary MIME type, puts the parsed Uri in EXTRA_STREAM, adds the read grant, wraps
        /// the intent in a chooser titled titulo, and starts it from the current activity.
        /// </summary>
        public static string Abrir(string uri, string titulo)
        {
            AndroidJNI.PushLocalFrame(32);
            try
            {
                var intent = Classe("android/content/Intent");
                var novo = AndroidJNI.NewObject(intent, Metodo(intent, "<init>", "(Ljava/lang/String;)V"), Args(Texto("android.intent.action.SEND")));
                Checa("new Intent");
                // setType and putExtra return the same Intent, so their results are ignored and
                // novo keeps being used.
                AndroidJNI.CallObjectMethod(novo, Metodo(intent, "setType", "(Ljava/lang/String;)Landroid/content/Intent;"), Args(Texto("application/octet-stream")));
                Checa("setType");
                AndroidJNI.CallObjectMethod(novo, Metodo(intent, "putExtra", "(Ljava/lang/String;Landroid/os/Parcelable;)Landroid/content/Intent;"), Args(Texto("android.intent.extra.STREAM"), UriDe(uri)));
                Checa("putExtra");
                // The int argument goes in the jvalue's i slot, because Args fills only object
                // slots.
                var leitura = new jvalue { i = FLAG_GRANT_READ_URI_PERMISSION };
                AndroidJNI.CallObjectMethod(novo, Metodo(intent, "addFlags", "(I)Landroid/content/Intent;"), new[] { leitura });
                Checa("addFlags");

                var escolher = AndroidJNI.CallStaticObjectMethod(intent, MetodoEstatico(intent, "createChooser", "(Landroid/content/Intent;Ljava/lang/CharSequence;)Landroid/content/Intent;"), Args(novo, Texto(titulo)));
                Checa("createChooser");

                var atividade = Atividade();
                var activityClasse = AndroidJNI.GetObjectClass(atividade);
                AndroidJNI.CallVoidMethod(atividade, Metodo(activityClasse, "startActivity", "(Landroid/content/Intent;)V"), Args(escolher));
                Checa("startActivity");
                return null;
            }
            catch (Exception e)
            {
                return "Não consegui abrir o compartilhar (" + e.Message + ").";
            }
            finally { AndroidJNI.PopLocalFrame(IntPtr.Zero); }
        }

        /// <summary>
        /// Returns true whenever the delete call finishes without a Java exception, even if the
        /// returned row count is zero, so a Uri whose entry is already gone still counts as
        /// removed. Returns false on any failure.
        /// </summary>
        public static bool Apagar(string uri)
        {
            AndroidJNI.PushLocalFrame(16);
            try
            {
                var resolver = Resolver();
                var delete = Metodo(AndroidJNI.GetObjectClass(resolver), "delete", "(Landroid/net/Uri;Ljava/lang/String;[Ljava/lang/String;)I");
                // The two IntPtr.Zero arguments pass Java null for the selection and its
                // arguments, so only the Uri picks the row.
                AndroidJNI.CallIntMethod(resolver, delete, Args(UriDe(uri), IntPtr.Zero, IntPtr.Zero));
                Checa("delete");
                return true;
            }
            catch
            {
                return false;
            }
            finally { AndroidJNI.PopLocalFrame(IntPtr.Zero); }
        }

        // Apaga de Downloads as cópias vencidas. Só esquece a Uri que de fato saiu; a que
        // falhou fica no livro para a próxima vez.
        public static void ApagarAntigos()
        {
            var livro = PartidasDoServidor.ArquivoMandados;
            foreach (var uri in MandarPartida.ParaApagar(livro, DateTime.UtcNow))
                if (Apagar(uri)) MandarPartida.Esquecer(livro, uri);
        }

        /// <summary>
        /// Reads the static UnityPlayer.currentActivity field and throws when it is null, which
        /// Abrir and the resolver lookup then report as a failure.
        /// </summary>
        private static IntPtr Atividade()
        {
            var unity = Classe("com/unity3d/player/UnityPlayer");
            var atividade = AndroidJNI.GetStaticObjectField(unity, CampoEstatico(unity, "currentActivity", "Landroid/app/Activity;"));
            Checa("currentActivity");
            if (atividade == IntPtr.Zero) throw new Exception("sem Activity");
            return atividade;
        }

        /// <summary>
        /// Gets the ContentResolver from the current activity and throws when the call returns
        /// null.
        /// </summary>
        private static IntPtr Resolver()
        {
            var atividade = Atividade();
            var getResolver = Metodo(AndroidJNI.GetObjectClass(atividade), "getContentResolver", "()Landroid/content/ContentResolver;");
            var resolver = AndroidJNI.CallObjectMethod(atividade, getResolver, new jvalue[0]);
            Checa("getContentResolver");
            if (resolver == IntPtr.Zero) throw new Exception("sem ContentResolver");
            return resolver;
        }

        /// <summary>
        /// Rebuilds an android.net.Uri from the text that Criar returned.
        /// </summary>
        private static IntPtr UriDe(string texto)
        {
            var uriClasse = Classe("android/net/Uri");
            var uri = AndroidJNI.CallStaticObjectMethod(uriClasse, MetodoEstatico(uriClasse, "parse", "(Ljava/lang/String;)Landroid/net/Uri;"), Args(Texto(texto)));
            Checa("Uri.parse");
            return uri;
        }

        /// <summary>
        /// Creates a Java string as a local reference, which belongs to whatever frame is current.
        /// </summary>
        private static IntPtr Texto(string s)
        {
            var r = AndroidJNI.NewStringUTF(s);
            Checa("NewStringUTF");
            return r;
        }

        /// <summary>
        /// Class names use slashes, and "$" marks a nested class. A null result with no pending
        /// exception still throws.
        /// </summary>
        private static IntPtr Classe(string nome)
        {
            var c = AndroidJNI.FindClass(nome);
            Checa("FindClass " + nome);
            if (c == IntPtr.Zero) throw new Exception("sem a classe " + nome);
            return c;
        }

        /// <summary>
        /// Takes a JNI signature, with "&lt;init&gt;" naming a constructor; a missing method leaves
        /// a Java error pending, which Checa converts.
        /// </summary>
        private static IntPtr Metodo(IntPtr c, string nome, string assinatura)
        {
            var m = AndroidJNI.GetMethodID(c, nome, assinatura);
            Checa(nome);
            return m;
        }

        private static IntPtr MetodoEstatico(IntPtr c, string nome, string assinatura)
        {
            var m = AndroidJNI.GetStaticMethodID(c, nome, assinatura);
            Checa(nome);
            return m;
        }

        private static IntPtr CampoEstatico(IntPtr c, string nome, string assinatura)
        {
            var f = AndroidJNI.GetStaticFieldID(c, nome, assinatura);
            Checa(nome);
            return f;
        }

        /// <summary>
        /// Fills only the object slot l of each jvalue, so it is only for reference arguments;
        /// IntPtr.Zero passes Java null.
        /// </summary>
        private static jvalue[] Args(params IntPtr[] objetos)
        {
            var r = new jvalue[objetos.Length];
            for (int i = 0; i < objetos.Length; i++) r[i].l = objetos[i];
            return r;
        }

        /// <summary>
        /// Must follow every JNI call, because JNI calls are not allowed while an exception is
        /// pending. It clears the exception so later calls work; the thrown message names only the
        /// step, not the Java exception text.
        /// </summary>
        private static void Checa(string onde)
        {
            if (AndroidJNI.ExceptionOccurred() == IntPtr.Zero) return;
            AndroidJNI.ExceptionClear();
            throw new Exception("Java recusou em " + onde);
        }
    }
}
