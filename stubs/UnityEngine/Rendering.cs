// Stand-in for Unity's cameras, textures, renderers and physics components (UnityEngine, UnityEngine.AI,
// UnityEngine.Rendering). The renderer is not rebuilt: a camera's Render() clears its target to its
// background colour. PNG encoding is handed to SkiaSharp. Not Unity itself.
using System;
using System.Runtime.InteropServices;
using SkiaSharp;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        public RenderTexture targetTexture;
        public Color backgroundColor;
        public float fieldOfView = 60;

        public void Render()
        {
            Array.Fill(targetTexture.pixels, backgroundColor);
        }
    }

    public class RenderTexture : Object
    {
        public static RenderTexture active;
        public int width, height;
        internal Color[] pixels;

        public RenderTexture(int width, int height, int depth)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }
    }

    // Pixels row by row from the bottom, as Unity.
    public class Texture2D : Object
    {
        public int width, height;
        Color[] pixels;

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }

        public void ReadPixels(Rect source, int destX, int destY)
        {
            var from = RenderTexture.active;
            for (var y = 0; y < (int)source.height; y++)
                for (var x = 0; x < (int)source.width; x++)
                    pixels[(destY + y) * width + destX + x] = from.pixels[((int)source.y + y) * from.width + (int)source.x + x];
        }

        /// <summary>
        /// The body is empty; in Unity, Apply uploads pixel changes to the GPU, while here the
        /// pixels live only in this array.
        /// </summary>
        public void Apply() { }

        public Color[] GetPixels() => (Color[])pixels.Clone();

        public byte[] EncodeToPNG()
        {
            var bytes = new byte[pixels.Length * 4];
            for (var i = 0; i < pixels.Length; i++)
            {
                var c = pixels[i];
                var o = ((height - 1 - i / width) * width + i % width) * 4;
                bytes[o] = Byte(c.r); bytes[o + 1] = Byte(c.g); bytes[o + 2] = Byte(c.b); bytes[o + 3] = Byte(c.a);
            }
            using var bitmap = new SKBitmap(width, height, SKColorType.Rgba8888, SKAlphaType.Unpremul);
            Marshal.Copy(bytes, 0, bitmap.GetPixels(), bytes.Length);
            return bitmap.Encode(SKEncodedImageFormat.Png, 100).ToArray();
        }

        static byte Byte(float f) => (byte)(Math.Clamp(f, 0f, 1f) * 255 + 0.5f);
    }

    public class Shader : Object
    {
        /// <summary>
        /// This always returns a new shader with the given name, whereas Unity returns null when no
        /// shader of that name is found.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        public Shader shader;

        public Material(Shader shader)
        {
            this.shader = shader;
        }
    }

    public class LineRenderer : Component
    {
        public int positionCount;
        public Material material;
        public float widthMultiplier;
        public Color startColor, endColor;
        public Vector3[] positions = new Vector3[0];

        public void SetPosition(int index, Vector3 position)
        {
            Array.Resize(ref positions, positionCount);
            positions[index] = position;
        }
    }

    public class BoxCollider : Component
    {
        public Vector3 size;
    }

    public class Rigidbody : Component { }

    public static class GeometryUtility
    {
        // No renderer: the planes are left unset.
        public static Plane[] CalculateFrustumPlanes(Camera camera) => new Plane[6];
    }
}

namespace UnityEngine.AI
{
    public class NavMeshPath
    {
        public Vector3[] corners = new Vector3[0];
    }
}

namespace UnityEngine.Rendering { }
