/*
 * Holds a pan-and-zoom matrix for a canvas and updates it from zoom and pan input or fits it
 * around a content rectangle. The matrix starts as all zeros in a default struct, so each update
 * method first sets it to identity. Each update multiplies a new scale or translation onto the
 * right of the existing matrix, so it applies after earlier steps.
 */
using System;
using System.Numerics;

namespace RalnoNia
{
    /// <summary>
    /// Stored in GUI storage across passes and returned by reference.
    /// </summary>
    [Serializable]
    public struct CanvasTransform
    {
        /// <summary>
        /// Distinguishes a fresh default struct from a set-up one.
        /// </summary>
        public bool IsInitialized;
        public Matrix4x4 Mtx;

        /// <summary>
        /// The scale is 1 + zoomDelta about the pivot, so 0.1 zooms in 10% and -0.1 zooms out 10%.
        /// </summary>
        public void AddZoom(float zoomDelta, Vector2 pivot)
        {
            if (!IsInitialized)
            {
                IsInitialized = true;
                Mtx = Matrix4x4.Identity;
            }

            if (zoomDelta != 0)
                Mtx *= Matrix4x4.CreateScale(1f + zoomDelta, 1f + zoomDelta, 1, new Vector3(pivot, 0));
        }

        public void AddPan(Vector2 deltaPosition)
        {
            if (!IsInitialized)
            {
                IsInitialized = true;
                Mtx = Matrix4x4.Identity;
            }

            if (deltaPosition != default)
                Mtx *= Matrix4x4.CreateTranslation(new Vector3(deltaPosition, 0));
        }

        public void UpdateMtx(
            float scrollDelta, Vector2 scrollPivot, Vector2 deltaPosition)
        {
            if (!IsInitialized)
            {
                IsInitialized = true;
                Mtx = Matrix4x4.Identity;
            }

            if (scrollDelta != 0.0f)
            {
                // The clamp keeps each call between 0.8 and 1.2 scale, so a wheel delta of 3 zooms
                // like a delta of 1.
                scrollDelta = PgMath.Max(-1, PgMath.Min(1, scrollDelta));
                var s = 1f + scrollDelta * 0.2f;
                Mtx *= Matrix4x4.CreateScale(s, s, 1, new Vector3(scrollPivot, 0));
            }

            if (deltaPosition != default)
            {
                Mtx *= Matrix4x4.CreateTranslation(new Vector3(deltaPosition, 0));
            }
        }

        /// <summary>
        /// Scales to fit the smaller ratio times zoom and centres the content: canvas 800x600 at
        /// the origin and content 400x100 at the origin give scale 2 and translation (0, 200).
        /// IsInitialized is set, so a later update builds on this matrix.
        /// </summary>
        public void FitTo(PgRect canvasRect, PgRect contentRect, float zoom)
        {
            var wr = canvasRect.Width / contentRect.Width;
            var hr = canvasRect.Height / contentRect.Height;
            float scale = PgMath.Min(wr, hr) * zoom;
            var ctr1 = new Vector2(canvasRect.X + canvasRect.Width * 0.5f, canvasRect.Y + canvasRect.Height * 0.5f);
            var ctr2 = new Vector2(contentRect.X + contentRect.Width * 0.5f, contentRect.Y + contentRect.Height * 0.5f);
            IsInitialized = true;
            Mtx = Matrix4x4.CreateScale(scale, scale, 1) * Matrix4x4.CreateTranslation(new Vector3(ctr1 - ctr2 * scale, 0));
        }
    }
}
