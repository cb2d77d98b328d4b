// Stand-in for SVG Importer (SVGImporter.SVGRenderer): a component holding its tint colour, no drawing.
using UnityEngine;

namespace SVGImporter
{
    public class SVGRenderer : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
    }
}
