using UnityEngine;

namespace MunShot.Capture
{
    /// <summary>
    /// Where a <see cref="FrameShape"/> sits in a picture: the largest rectangle of the shape's
    /// proportions, centred. The frame guides and the photo's crop both fit with it, so the photo
    /// keeps exactly what the guides showed.
    /// </summary>
    public static class PhotoFrame
    {
        /// <summary>
        /// The shape's frame inside a <paramref name="width"/> × <paramref name="height"/> area,
        /// relative to the area's origin. Full, or an area without size, gives the whole area: a
        /// 1920×1080 area gives (240, 0, 1440, 1080) for Classic4By3 and (0, 128.57, 1920, 822.86) for
        /// Cinema21By9.
        /// </summary>
        public static Rect Fit(float width, float height, FrameShape shape)
        {
            float aspect = Aspect(shape);
            if (aspect <= 0f || width <= 0f || height <= 0f)
                return new Rect(0f, 0f, Mathf.Max(0f, width), Mathf.Max(0f, height));

            // Full width first; when that's too tall for the area, full height instead.
            float w = width;
            float h = width / aspect;
            if (h > height)
            {
                h = height;
                w = height * aspect;
            }
            return new Rect((width - w) * 0.5f, (height - h) * 0.5f, w, h);
        }

        /// <summary>Width over height of the shape; 0 for Full, which has no proportions of its own.</summary>
        public static float Aspect(FrameShape shape)
        {
            switch (shape)
            {
                case FrameShape.Wide16By9: return 16f / 9f;
                case FrameShape.Photo3By2: return 3f / 2f;
                case FrameShape.Classic4By3: return 4f / 3f;
                case FrameShape.Square: return 1f;
                case FrameShape.Cinema21By9: return 21f / 9f;
                case FrameShape.Portrait9By16: return 9f / 16f;
                default: return 0f;
            }
        }
    }
}
