// The start's console screen: prints a UI hierarchy as a tree.
using System;
using System.Globalization;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BangBangExample
{
    /// <summary>
    /// Screens renders a GameObject tree depth-first as text. Children follow their parent, each a
    /// level deeper. Each line carries notes for the object's enabled Image, AspectRatioFitter and
    /// TMP_Text components.
    /// </summary>
    public static class Screens
    {
        public static void Print(string title, GameObject root)
        {
            Console.WriteLine($"=== {title} ===");
            Console.Write(Render(root));
        }

        // One line per active object (activeSelf, from the root down), indented two spaces a level.
        public static string Render(GameObject root)
        {
            var sb = new StringBuilder();
            // A null root gives an empty string, so Print writes only the title line.
            if (root != null) Append(sb, root, 0);
            return sb.ToString();
        }

        private static void Append(StringBuilder sb, GameObject go, int depth)
        {
            // An inactive object is skipped along with its whole subtree, even children that are
            // active themselves.
            if (!go.activeSelf) return;
            sb.Append(' ', depth * 2).Append(go.name);
            foreach (var c in go.GetComponents<Component>())
            {
                // Disabled behaviours add nothing to the line.
                if (c is Behaviour b && !b.enabled) continue;
                if (c is Image img)
                {
                    // A sprite with an empty name prints as `unnamed`. Alpha shows only below 1;
                    // an Image with no sprite and alpha 0.5 gives ` [image: none, alpha 0.50]`.
                    string sprite = img.sprite == null ? "none" : img.sprite.name.Length > 0 ? img.sprite.name : "unnamed";
                    string alpha = img.color.a < 1f ? ", alpha " + img.color.a.ToString("F2", CultureInfo.InvariantCulture) : "";
                    sb.Append($" [image: {sprite}{alpha}]");
                }
                else if (c is AspectRatioFitter fitter)
                {
                    sb.Append(" [aspect " + fitter.aspectRatio.ToString("F2", CultureInfo.InvariantCulture) + "]");
                }
                else if (c is TMP_Text text)
                {
                    sb.Append($" \"{text.text}\"");
                }
            }
            sb.Append('\n');
            foreach (Transform child in go.transform) Append(sb, child.gameObject, depth + 1);
        }
    }
}
