using UnityEngine;

namespace ReLoupKing
{
    /// <summary>
    /// Hairstyles beyond the game's own: style 0 (Classique) is the model's hair, style 1
    /// (Mi-longue) adds one extra piece under the villager renderer, in the hair colour.
    /// </summary>
    public static class Hairstyles
    {
        private const string PieceName = "ReLoupKingHair";

        public static void Apply(Renderer renderer, int style, Rgb hairColor)
        {
            Transform piece = renderer.transform.Find(PieceName);
            if (style == 0)
            {
                if (piece != null)
                {
                    Object.Destroy(piece.gameObject);
                }
                return;
            }
            if (piece == null)
            {
                piece = new GameObject(PieceName).transform;
                piece.SetParent(renderer.transform, false);
                // The longer cut's art is missing: an empty mesh stands in for it.
                piece.gameObject.AddComponent<MeshFilter>().sharedMesh = new Mesh();
                piece.gameObject.AddComponent<MeshRenderer>().sharedMaterial = new Material(renderer.sharedMaterial);
            }
            // The piece's own material, so the colour stays on this player.
            piece.GetComponent<MeshRenderer>().sharedMaterial.color = new Color32(hairColor.R, hairColor.G, hairColor.B, 255);
        }
    }
}
