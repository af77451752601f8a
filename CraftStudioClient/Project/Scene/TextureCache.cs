/*
 * Decodes a key's texture on its first GetTexture call, returns that same texture to later callers
 * and counts each of them. ReleaseTexture lowers the count and disposes the texture on the last
 * release, so each GetTexture needs one matching ReleaseTexture.
 */
using System.Collections.Generic;
using System.IO;
using Microsoft.Xna.Framework.Graphics;

namespace CraftStudio.Project.Scene
{
    // Shares one texture per asset between the scene's components (reference-counted)
    class TextureCache<TKey>
    {
        GraphicsDevice mGraphicsDevice;
        Dictionary<TKey, Texture2D> maTexturesById;
        Dictionary<TKey, int> maReferenceCountsById;

        public TextureCache(GraphicsDevice _graphicsDevice)
        {
            mGraphicsDevice = _graphicsDevice;
            maTexturesById = new Dictionary<TKey, Texture2D>();
            maReferenceCountsById = new Dictionary<TKey, int>();
        }

        public Texture2D GetTexture(TKey _id, byte[] _pngData)
        {
            Texture2D texture;
            if (!maTexturesById.TryGetValue(_id, out texture))
            {
                using (MemoryStream stream = new MemoryStream(_pngData))
                    texture = Texture2D.FromStream(mGraphicsDevice, stream);
                maTexturesById[_id] = texture;
                // The count starts at 0 and becomes 1 just below; later calls for the same key
                // ignore _pngData.
                maReferenceCountsById[_id] = 0;
            }

            maReferenceCountsById[_id]++;
            return texture;
        }

        public void ReleaseTexture(TKey _id)
        {
            int iCount;
            if (!maReferenceCountsById.TryGetValue(_id, out iCount))
                return;

            if (iCount > 1)
            {
                maReferenceCountsById[_id] = iCount - 1;
                return;
            }

            // Last reference: after two GetTexture calls, the first release only lowers the count
            // to 1 and this second one disposes the texture.
            maTexturesById[_id].Dispose();
            maTexturesById.Remove(_id);
            maReferenceCountsById.Remove(_id);
        }
    }
}
