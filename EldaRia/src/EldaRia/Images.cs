/*
 * Serves the embedded toolbar icons through one property per icon. Each property calls Load with
 * its own name, which CallerMemberName supplies. Load builds the resource name, decodes the PNG
 * once and keeps the result in a shared dictionary, so later reads return the same Image.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.CompilerServices;

namespace EldaRia
{
    /// <summary>
    /// The 16-pixel toolbar icons, embedded as EldaRia.Images.&lt;name&gt;.png and loaded once each.
    /// </summary>
    internal static class Images
    {
        /// <summary>
        /// Every access goes through lock(cache), so the lookup and the insert act as one step and
        /// each icon is decoded at most once.
        /// </summary>
        private static readonly Dictionary<string, Image> cache = new Dictionary<string, Image>();

        /// <summary>
        /// The property name is the resource name, e.g. CircleRed_16 reads
        /// EldaRia.Images.CircleRed_16.png; renaming a property changes the resource it looks for.
        /// </summary>
        internal static Image CircleRed_16 => Load();
        internal static Image CircleBlue_16 => Load();
        internal static Image CircleYellow_16 => Load();
        internal static Image CircleBlack_16 => Load();
        internal static Image Check_16 => Load();
        internal static Image XMark_16 => Load();
        internal static Image Plus_16 => Load();
        internal static Image Minus_16 => Load();
        internal static Image Trash_16 => Load();

        private static Image Load([CallerMemberName] string name = null)
        {
            lock (cache)
            {
                if (!cache.TryGetValue(name, out var image))
                {
                    using (var stream = typeof(Images).Assembly.GetManifestResourceStream("EldaRia.Images." + name + ".png"))
                    using (var loaded = Image.FromStream(stream))
                    {
                        // A copy, so that the image does not depend on the closed stream.
                        image = new Bitmap(loaded);
                    }
                    // Stored only after a successful load; if reading or decoding throws, nothing
                    // is cached and the next read tries again.
                    cache[name] = image;
                }
                // Every caller gets this same cached instance, so disposing it would affect all
                // later reads.
                return image;
            }
        }
    }
}
