/*
 * Midia converts between image bytes and Unity textures for replay covers. TexturaDe checks the
 * header against a pixel limit, then decodes the bytes. Fotografar renders an existing camera into
 * a RenderTexture with the UI layer and the listed Camada objects hidden, then returns the pixels
 * as PNG. ComDestaque decodes a cover through TexturaDe and builds a temporary scene far from the
 * playfield: a sprite of the photo, a rounded backdrop, a coloured bar and two TextMeshPro labels.
 * It renders that scene once with its own camera and encodes the result. Each method returns null
 * on failure and destroys the Unity objects it created in its catch or finally blocks.
 */
using System;
using System.IO;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using TMPro;
using UnityEngine;

namespace PribeTia;

/// <summary>Imagens da capa dos replays: leitura com limite de tamanho, foto da
/// câmera e capa com a mensagem do chat.</summary>
public static class Midia
{
    /// <summary>Lê um PNG ou JPG numa textura, recusando imagem maior que o limite
    /// de pixels antes de descompactar. Nulo em qualquer falha.</summary>
    public static Texture2D TexturaDe(byte[] bytes, int maximoPixels = 1280 * 720)
    {
        // Input shorter than eight bytes is rejected before the header is inspected at all.
        if (bytes == null || bytes.Length < 8) return null;
        if (!CabecalhoDeImagem.CabeNoLimite(bytes, maximoPixels))
        {
            // The size is measured again only for the warning text; if Medir cannot read the
            // header, the message says the format is unknown.
            Plugin.Avisar("[replay] imagem recusada: " +
                (CabecalhoDeImagem.Medir(bytes, out int lw, out int lh) ? lw + "x" + lh : "formato desconhecido"));
            return null;
        }
        Texture2D tex = null;
        try
        {
            // LoadImage resizes this texture to the decoded image's own dimensions.
            tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!ImageConversion.LoadImage(tex, bytes))
            {
                // A decode that returns false throws nothing, so the texture is destroyed here
                // rather than in the catch.
                UnityEngine.Object.Destroy(tex);
                return null;
            }
            tex.filterMode = FilterMode.Bilinear;
            // HideAndDontSave keeps the texture out of the hierarchy and out of scene unloads, so
            // the caller owns it and must Destroy it, as ComDestaque does in its finally.
            tex.hideFlags = HideFlags.HideAndDontSave;
            return tex;
        }
        catch (Exception e)
        {
            try { if (tex != null) UnityEngine.Object.Destroy(tex); } catch { }
            Plugin.Avisar("[replay] textura: " + e.Message);
            return null;
        }
    }

    /// <summary>A foto da capa de um replay: o que a câmera do jogo enxerga, sem a
    /// camada de UI e com as camadas pedidas escondidas, desenhada numa
    /// RenderTexture e devolvida em PNG.</summary>
    public static byte[] Fotografar(Camera cam, Camada[] esconder, int largura = 640, int altura = 360)
    {
        if (cam == null) return null;
        RenderTexture rt = null;
        Texture2D tex = null;
        // The array length is zero when esconder is null, so the loops below are skipped. Each
        // entry records whether that layer was visible, so the finally block shows again only the
        // layers this method hid.
        var voltar = new bool[esconder?.Length ?? 0];
        int cullingOriginal = cam.cullingMask;
        try
        {
            for (int i = 0; i < voltar.Length; i++)
            {
                voltar[i] = esconder[i].Visivel;
                esconder[i].Mostrar(false);
            }
            rt = new RenderTexture(largura, altura, 24);
            var anterior = cam.targetTexture;
            cam.targetTexture = rt;
            // The mask is changed only for this one Render call and restored on the next line; the
            // finally block restores it again if Render throws first.
            cam.cullingMask = cullingOriginal & ~(1 << 5);   // a camada UI do Unity
            cam.Render();
            cam.cullingMask = cullingOriginal;
            cam.targetTexture = anterior;
            // ReadPixels copies from whatever RenderTexture is active, so rt is made active and
            // the previous one is put back afterwards.
            var atual = RenderTexture.active;
            RenderTexture.active = rt;
            tex = new Texture2D(largura, altura, TextureFormat.RGB24, false);
            tex.ReadPixels(new Rect(0, 0, largura, altura), 0, 0);
            tex.Apply();
            RenderTexture.active = atual;
            var png = tex.EncodeToPNG();
            // The encoded PNG is copied element by element into a plain byte[] that the caller
            // receives.
            var bytes = new byte[png.Length];
            for (int i = 0; i < bytes.Length; i++) bytes[i] = png[i];
            return bytes;
        }
        catch (Exception e)
        {
            Plugin.Registro.LogWarning("[replay] foto da capa: " + e.Message);
            return null;
        }
        finally
        {
            // The mask differs from the original here only when an exception skipped the reset
            // after Render.
            try { if (cam.cullingMask != cullingOriginal) cam.cullingMask = cullingOriginal; } catch { }
            for (int i = 0; i < voltar.Length; i++)
                if (voltar[i]) esconder[i].Mostrar(true);
            try { if (rt != null) { rt.Release(); UnityEngine.Object.Destroy(rt); } } catch { }
            try { if (tex != null) UnityEngine.Object.Destroy(tex); } catch { }
        }
    }

    /// <summary>Uma cópia da foto da capa com a mensagem do chat (autor e texto)
    /// numa faixa embaixo, montada numa cena à parte, longe do que está sendo
    /// visto, e renderizada numa RenderTexture. Devolve o PNG novo, ou nulo em
    /// qualquer falha.</summary>
    public static byte[] ComDestaque(byte[] png, string autor, Color corAutor, string texto, bool fantasma)
    {
        // Without a message there is nothing to highlight, so a cover with blank text yields null
        // instead of a copy.
        if (png == null || string.IsNullOrWhiteSpace(texto)) return null;
        var fonte = Ui.Fonte(false);
        // The bold font falls back to the regular one; only a missing regular font aborts.
        var fonteN = Ui.Fonte(true) ?? fonte;
        if (fonte == null) return null;   // sem a fonte do jogo não há o que escrever

        Texture2D tex = null;
        Texture2D lida = null;
        RenderTexture rt = null;
        GameObject raiz = null;
        Sprite cru = null;
        try
        {
            // The cover passes the same 1280x720 pixel limit, so a larger image makes the whole
            // method return null.
            tex = Midia.TexturaDe(png, 1280 * 720);
            if (tex == null) return null;
            // With orthographicSize h/2 and one pixel per unit on the sprite, each photo pixel
            // maps to one output pixel. Point filtering keeps those pixels unblended.
            tex.filterMode = FilterMode.Point;
            int w = tex.width, h = tex.height;
            const int margem = 18, barra = 8, vao = 16;
            // Every object goes on this one layer, and the camera culls to that layer 50000 units
            // away, so it renders the objects built here.
            int camada = Ui.CamadaInterface;

            GameObject Filho(string nome, float bz)
            {
                var g = new GameObject(nome) { layer = camada };
                g.transform.SetParent(raiz.transform, false);
                g.transform.localPosition = new Vector3(0f, 0f, bz);
                return g;
            }
            // de retângulo em pixels (y para baixo, a partir da borda de cima) para
            // posição local, com a origem no centro da foto
            Vector3 Centro(Rect retangulo, float z)
                => new Vector3(retangulo.x + retangulo.width / 2f - w / 2f,
                               h / 2f - (retangulo.y + retangulo.height / 2f), z);

            // Centro turns a y-down pixel rectangle into a local position centred on the photo.
            // For w=640, h=360 and a rect (18, 200, 604, 142), x = 18+302-320 = 0 and y =
            // 180-(200+71) = -91.
            raiz = new GameObject("PribeTia_DestaqueDaCapa");
            raiz.layer = camada;
            raiz.transform.position = new Vector3(50000f, 50000f, 0f);   // longe do que está sendo visto

            // The camera sits at z -10 looking toward +z. Layers with more negative z (text at
            // -0.03, bar at -0.02, backdrop at -0.01) are nearer, and their sortingOrder follows
            // the same order.
            var cam = Filho("camera", -10f).AddComponent<Camera>();
            cam.enabled = false;                    // renderiza só quando chamada
            cam.orthographic = true;
            cam.orthographicSize = h / 2f;
            cam.nearClipPlane = 0.1f;
            cam.farClipPlane = 100f;
            cam.cullingMask = 1 << camada;
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = Color.black;

            cru = Sprite.Create(tex, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), 1f, 0,
                                SpriteMeshType.FullRect);
            var foto = Filho("foto", 0f).AddComponent<SpriteRenderer>();
            foto.sprite = cru;
            foto.sortingOrder = 0;

            // largura do texto: a foto menos as margens, a barra e um respiro
            float miolo = w - 2f * margem - barra - 32f;
            string brutoM = Textos.Limpo(texto.Trim(), 120);

            // a mensagem vem antes do nome e do fundo, para ser medida
            var msg = Filho("mensagem", -0.03f).AddComponent<TextMeshPro>();
            msg.font = fonte;
            try { if (fonte.material != null) msg.fontSharedMaterial = fonte.material; } catch { }
            msg.richText = true;
            msg.enableWordWrapping = true;
            msg.overflowMode = TextOverflowModes.Ellipsis;
            msg.alignment = TextAlignmentOptions.TopLeft;
            msg.color = Color.white;
            // Sizes are tried from largest to smallest until the bold text fits three lines of
            // 1.32 line height; at 40 px that limit is 158.4. If even 22 px overflows, the height
            // is clamped and Ellipsis cuts the rest.
            float mFator = Ui.FatorFonte(fonte), mPx = 40f, mAltura = 0f;
            foreach (float tentativa in new[] { 40f, 36f, 32f, 28f, 25f, 22f })
            {
                mPx = tentativa;
                msg.fontSize = mPx * mFator;
                mAltura = msg.GetPreferredValues("<b>" + brutoM + "</b>", miolo, 0).y;
                if (mAltura <= mPx * 1.32f * 3f) break;
            }
            mAltura = Mathf.Min(mAltura, mPx * 1.32f * 3f);
            // The 46 covers the 12 top inset, the 30-pixel name row and a 4-pixel gap. Then come
            // the text, whose box is 4 taller, and the 12 bottom inset. With mAltura 100, faixa is
            // 162.
            float faixa = 46f + mAltura + 12f + 4f;

            // The band stays margem pixels above the bottom edge and inside the side margins.
            var fundoR = new Rect(margem, h - margem - faixa, w - 2f * margem, faixa);
            var fundo = Filho("fundo", -0.01f).AddComponent<SpriteRenderer>();
            fundo.sprite = Ui.SpriteRedondo();
            fundo.drawMode = SpriteDrawMode.Sliced;
            fundo.size = new Vector2(fundoR.width, fundoR.height);
            fundo.color = new Color(0.03f, 0.04f, 0.07f, 0.84f);
            fundo.sortingOrder = 1;
            fundo.transform.localPosition = Centro(fundoR, -0.01f);

            // Luminance uses the 0.299/0.587/0.114 weights. A colour darker than 0.42 is pulled
            // toward white by up to 75%; with luz 0.21, the blend factor is (0.21/0.42)*0.75 =
            // 0.375.
            float luz = 0.299f * corAutor.r + 0.587f * corAutor.g + 0.114f * corAutor.b;
            Color forte = luz < 0.42f
                ? Color.Lerp(corAutor, Color.white, Mathf.Clamp01((0.42f - luz) / 0.42f) * 0.75f)
                : corAutor;
            forte.a = 1f;

            // The bar is inset 10 pixels from the backdrop's left edge and 12 from its top and
            // bottom.
            var barraR = new Rect(fundoR.x + 10f, fundoR.y + 12f, barra, fundoR.height - 24f);
            var barraS = Filho("barra", -0.02f).AddComponent<SpriteRenderer>();
            barraS.sprite = Ui.SpriteQuadrado();
            barraS.drawMode = SpriteDrawMode.Sliced;
            barraS.size = new Vector2(barraR.width, barraR.height);
            barraS.color = forte;
            barraS.sortingOrder = 2;
            barraS.transform.localPosition = Centro(barraR, -0.02f);

            float tx = barraR.xMax + vao;
            var nomeR = new Rect(tx, fundoR.y + 12f, miolo, 30f);
            var nome = Filho("nome", -0.03f).AddComponent<TextMeshPro>();
            nome.font = fonteN;
            try { if (fonteN.material != null) nome.fontSharedMaterial = fonteN.material; } catch { }
            nome.richText = true;
            nome.enableWordWrapping = false;
            nome.overflowMode = TextOverflowModes.Ellipsis;
            nome.alignment = TextAlignmentOptions.Left;
            nome.fontSize = 24f * Ui.FatorFonte(fonteN);
            nome.color = forte;
            nome.rectTransform.sizeDelta = new Vector2(nomeR.width, nomeR.height);
            nome.transform.localPosition = Centro(nomeR, -0.03f);
            nome.sortingOrder = 3;
            // A blank author becomes "Alguém". The name is cut to 24 characters before the ghost
            // tag is added, so the tag is never cut.
            nome.text = Textos.Limpo(string.IsNullOrWhiteSpace(autor) ? "Alguém" : autor.Trim(), 24)
                        + (fantasma ? "  <color=#b8c0d0><size=80%>(fantasma)</size></color>" : "");

            var msgR = new Rect(tx, nomeR.yMax + 4f, miolo, mAltura + 4f);
            msg.rectTransform.sizeDelta = new Vector2(msgR.width, msgR.height);
            msg.transform.localPosition = Centro(msgR, -0.03f);
            msg.sortingOrder = 3;
            msg.text = "<b>" + brutoM + "</b>";
            try { nome.ForceMeshUpdate(false, false); msg.ForceMeshUpdate(false, false); }
            catch { }

            // One render is enough because nothing else touches this scene before it is destroyed.
            rt = new RenderTexture(w, h, 24);
            cam.targetTexture = rt;
            cam.aspect = (float)w / h;
            cam.Render();                            // uma vez; ninguém mais mexe nesta cena
            cam.targetTexture = null;

            var atual = RenderTexture.active;
            RenderTexture.active = rt;
            lida = new Texture2D(w, h, TextureFormat.RGB24, false);
            lida.ReadPixels(new Rect(0, 0, w, h), 0, 0);
            lida.Apply();
            RenderTexture.active = atual;

            var feita = lida.EncodeToPNG();
            var dentro = new byte[feita.Length];
            for (int i = 0; i < dentro.Length; i++) dentro[i] = feita[i];
            Plugin.Registro.LogInfo($"[replay] capa com mensagem do chat: letra {mPx:0} px, faixa {faixa:0} px de {h}, {dentro.Length / 1024} KB");
            return dentro;
        }
        catch (Exception e)
        {
            Plugin.Registro.LogWarning("[replay] capa com mensagem do chat: " + e.Message);
            return null;
        }
        finally
        {
            // Destroy is deferred to the end of the frame, so the root is also deactivated to take
            // it out of any rendering before then.
            try { if (raiz != null) { raiz.SetActive(false); UnityEngine.Object.Destroy(raiz); } } catch { }
            try { if (rt != null) { rt.Release(); UnityEngine.Object.Destroy(rt); } } catch { }
            try { if (lida != null) UnityEngine.Object.Destroy(lida); } catch { }
            // The sprite is destroyed before the texture it was cut from.
            try { if (cru != null) UnityEngine.Object.Destroy(cru); } catch { }
            try { if (tex != null) UnityEngine.Object.Destroy(tex); } catch { }
        }
    }
}
