// Stand-in de Unity.TextMeshPro.dll: o texto guarda o que foi escrito e mede de modo aproximado
// (0,55 de largura e 1,25 de altura por ponto de fonte, em décimos de unidade), nunca zero.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft = 257, Top = 258, Left = 513, Center = 514, Right = 516, MidlineLeft = 4097, MidlineRight = 4100 }
    public enum TextOverflowModes { Overflow, Ellipsis }

    public class TMP_Asset : UnityEngine.Object
    {
        public Material material;
    }

    public class TMP_FontAsset : TMP_Asset
    {
        readonly HashSet<char> _letras;
        // Sem lista, a fonte tem todos os caracteres.
        public TMP_FontAsset(string nome, string letras = null)
        {
            name = nome;
            material = new Material(nome + " Material");
            _letras = letras == null ? null : new HashSet<char>(letras);
        }
        /// <summary>
        /// Both flags are ignored here and only this font's own list is consulted, unlike
        /// TextMeshPro, which can search fallback fonts and add missing characters to a dynamic
        /// atlas.
        /// </summary>
        public bool HasCharacter(char character, bool searchFallbacks, bool tryAddCharacter)
            => _letras == null || _letras.Contains(character) || char.IsWhiteSpace(character);
    }

    [PedeRectTransform]
    public class TMP_Text : Behaviour
    {
        public const float LARGURA_POR_PONTO = 0.055f, ALTURA_POR_PONTO = 0.125f;
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public Color color { get; set; } = Color.white;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextOverflowModes overflowMode { get; set; }
        public bool richText { get; set; } = true;
        public bool enableWordWrapping { get; set; } = true;
        public Material fontSharedMaterial { get; set; }
        public RectTransform rectTransform => transform as RectTransform;

        static readonly Regex _marcas = new Regex("<[^<>]*>");
        public string TextoSemMarcas(string t) => richText ? _marcas.Replace(t ?? "", "") : t ?? "";
        public Vector2 GetPreferredValues(string text)
        {
            var linhas = TextoSemMarcas(text).Split('\n');
            int maior = 0;
            foreach (var l in linhas) maior = Math.Max(maior, l.Length);
            return new Vector2(maior * fontSize * LARGURA_POR_PONTO, Math.Max(1, linhas.Length) * fontSize * ALTURA_POR_PONTO);
        }
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            var v = GetPreferredValues(text);
            if (!enableWordWrapping || width <= 0 || v.x <= width) return v;
            float linhas = (float)Math.Ceiling(v.x / width);
            return new Vector2(width, v.y * linhas);
        }
        /// <summary>
        /// An empty body in this stub: TextMeshPro regenerates the text mesh and layout here, while
        /// this stub measures only when asked.
        /// </summary>
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false) { }
    }

    public class TextMeshPro : TMP_Text
    {
        public int sortingOrder { get; set; }
    }
}
