/*
 * Parses a version-2 effect blob into element records, texture parameter records and one shared
 * float key table, then links the elements into a parent tree. Read checks the header counts and
 * the exact total length before decoding anything. It decodes the keys first, because each
 * element's curves are slices copied out of that table. Parent links are filled in last, from each
 * element's Children list, once every element exists.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace EvsaVel.OriginalEffects
{
    public sealed class EffectData
    {
        /// <summary>
        /// One entry per 880-byte element record, in file order; an element's index is what
        /// Children and Parent refer to.
        /// </summary>
        public Element[] Elements;
        public TextureParameter[] Textures;
        /// <summary>
        /// Shared key table; each Curve holds its own copy of a slice of it.
        /// </summary>
        public FloatKey[] Keys;
        /// <summary>
        /// Reads a 32-bit integer at byte offset o in the machine's byte order.
        /// </summary>
        private static int I(byte[] b, int o) { return BitConverter.ToInt32(b, o); }
        /// <summary>
        /// Reads a (count, start) pair at offset and copies keys[start .. start+count) into a new
        /// array, so a later change to the shared table does not reach the curve.
        /// </summary>
        private static Curve CurveAt(byte[] b, int offset, FloatKey[] keys)
        {
            int c = I(b, offset), start = I(b, offset + 4);
            // Written as start > keys.Length - c so that start + c is never computed and cannot
            // overflow; e.g. 10 keys, c=4, start=7 gives 7 > 6 and is rejected, while start=6
            // reads keys 6..9.
            if (c < 0 || start < 0 || start > keys.Length - c) throw new InvalidDataException("Original EFXB curve range");
            FloatKey[] own = new FloatKey[c];
            Array.Copy(keys, start, own, 0, c);
            return new Curve(own);
        }
        public static EffectData Read(byte[] bytes)
        {
            // Header is 24 bytes: a magic word at 0, version 2 at 4, and the element, key and
            // texture counts at 12, 16 and 20; bytes 8..11 are not read.
            if (bytes == null || bytes.Length < 24 || I(bytes, 0) != 0x42584645 || I(bytes, 4) != 2) throw new InvalidDataException("Original EFXB2 magic/version");
            int elements = I(bytes, 12), keyCount = I(bytes, 16), textures = I(bytes, 20);
            // Sizes are summed in long so large counts cannot wrap, and the blob must match
            // exactly; e.g. 1 element, 2 keys and 1 texture need 24 + 880 + 16 + 184 = 1104 bytes.
            if (elements < 0 || elements > 4096 || keyCount < 0 || keyCount > 1048576 || textures < 0 || textures > 4096 || 24L + 880L * elements + 8L * keyCount + 184L * textures != bytes.Length) throw new InvalidDataException("Original EFXB extents");
            EffectData data = new EffectData { Elements = new Element[elements], Textures = new TextureParameter[textures], Keys = new FloatKey[keyCount] };
            // Layout is header, then all element records, then the key table, then the texture
            // records.
            int curveBase = 24 + 880 * elements, textureBase = curveBase + 8 * keyCount;
            // Each key is two consecutive 4-byte floats.
            for (int i = 0; i < keyCount; ++i) data.Keys[i] = new FloatKey(BitConverter.ToSingle(bytes, curveBase + 8 * i), BitConverter.ToSingle(bytes, curveBase + 8 * i + 4));
            for (int i = 0; i < elements; ++i)
            {
                // Each element gets its own 880-byte copy, and curve descriptor offsets below are
                // relative to that copy.
                byte[] raw = new byte[880];
                Array.Copy(bytes, 24 + 880 * i, raw, 0, 880);
                Element e = new Element(raw);
                e.Curves = new Curve[16];
                // Sixteen curve descriptors sit 8 bytes apart from offset 88, and two more sit at
                // 460 and 468.
                for (int c = 0; c < 16; ++c) e.Curves[c] = CurveAt(raw, 88 + 8 * c, data.Keys);
                e.Gravity = CurveAt(raw, 460, data.Keys);
                e.DirectionAcceleration = CurveAt(raw, 468, data.Keys);
                data.Elements[i] = e;
            }
            for (int parent = 0; parent < elements; ++parent)
                foreach (int child in data.Elements[parent].Children)
                {
                    // A child must come after its parent, be in range, and not already have a
                    // Parent other than -1; this means links can only point forward, so they
                    // cannot form a cycle, and a second parent claiming the same child is rejected
                    // once the first has set it.
                    if (child <= parent || child >= elements || data.Elements[child].Parent != -1) throw new InvalidDataException("Original EFXB tree");
                    data.Elements[child].Parent = parent;
                }
            // Texture records follow the key table, 184 bytes each.
            for (int i = 0; i < textures; ++i)
            {
                byte[] raw = new byte[184];
                Array.Copy(bytes, textureBase + 184 * i, raw, 0, 184);
                data.Textures[i] = new TextureParameter(raw);
            }
            return data;
        }
    }
}
