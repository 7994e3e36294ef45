using System.Collections.Generic;
using UnityEngine;
using VikingLib.UI.Hub;

namespace VikingHomage.UI
{
    /// <summary>
    /// Sprites of the wheel art embedded under WheelArt/. Each file is loaded once, then cached; a missing
    /// file caches as null.
    /// </summary>
    public static class WheelSpriteAtlas
    {
        private static readonly Dictionary<string, Sprite> Cache = new Dictionary<string, Sprite>();

        public static Sprite Load(string fileName)
        {
            if (!Cache.TryGetValue(fileName, out Sprite sprite))
            {
                sprite = VikingHubTheme.LoadEmbeddedSprite(typeof(WheelSpriteAtlas).Assembly, "WheelArt." + fileName);
                Cache[fileName] = sprite;
            }

            return sprite;
        }

        /// <summary>
        /// A spell's icon is WheelArt/spell_{id}.png; null when the spell has none.
        /// </summary>
        public static Sprite LoadSpellIcon(string spellId)
        {
            return Load($"spell_{spellId}.png");
        }
    }
}
