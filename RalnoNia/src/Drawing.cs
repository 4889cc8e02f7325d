/*
 * Extension methods on Gui that append geometry to the current UI mesh. Most of them first set the
 * mesh texture (the white texture for flat colour, or the given texture) and then add quads,
 * triangles, arcs, lines or a raw geometry command, since the texture is mesh state that the
 * following geometry uses. Overloads without a rect draw into the current node's rect. The grid,
 * line and arc helpers read the current transform, so thin geometry fades out and curves get a
 * segment count that suits the current scale. RequestPass and RequestFrameIn only change
 * frame-scheduling state on the Gui.
 */
using System;
using System.Numerics;
using RalnoNia.Internal;

namespace RalnoNia
{
    public static partial class Drawing
    {
        public static void DrawPixelGrid(this Gui gui, PgColor lineColor, bool enableCanvas)
        {
            if (enableCanvas)
                gui.MakeCanvas();

            // pixelSize comes from the current transform and sets both the grid line widths and,
            // through its larger component, the fade factor below.
            Vector2 pixelSize = gui.CurrentTransform.ComputePixelSize();
            // With the smoothstep edges reversed, the factor is 1 at a pixel size of 0 and 0 from
            // 0.4 up, so the grid fades out as the pixel size grows.
            lineColor.A *= PgMath.Smoothstep(0.4f, 0.0f, PgMath.MaxXY(pixelSize));

            // The state scope limits the z-index change below to the grid's own quads.
            using (gui.EnterStateScope())
            {
                gui.SetZIndex(999);

                // A nearly transparent grid adds no quads at all.
                if (lineColor.A > 0.01f)
                {
                    // There is one vertical line per whole unit of width plus one for the far
                    // edge, so a rect 10 wide gets 11 lines, each one pixel wide.
                    gui.DrawLinesX(gui.Rect, (int)gui.Rect.Width + 1, lineColor, pixelSize.X);
                    gui.DrawLinesY(gui.Rect, (int)gui.Rect.Height + 1, lineColor, pixelSize.Y);
                }
            }
        }

        /// <summary>
        /// This draws the same grid over an explicit rect, without the canvas, the z-index or the
        /// transparency cutoff, so it adds quads even when faded to alpha 0.
        /// </summary>
        public static void DrawPixelGrid(this Gui gui, PgRect rect, PgColor lineColor)
        {
            Vector2 pixelSize = gui.CurrentTransform.ComputePixelSize();
            lineColor.A *= PgMath.Smoothstep(0.4f, 0.0f, PgMath.MaxXY(pixelSize));;
            gui.DrawLinesX(rect, (int)rect.Width + 1, lineColor, pixelSize.X);
            gui.DrawLinesY(rect, (int)rect.Height + 1, lineColor, pixelSize.Y);
        }
        
        public static View<PgVertexQuad> DrawLinesX(this Gui gui, PgRect rect, int numLines, PgColor color, float lineWidth = 1.0f)
        {
            // Empty rects and a zero line count add nothing and return a default view.
            if (rect.Width <= 0 || rect.Height <= 0 || numLines == 0)
                return default;
            
            gui.CurrentUiMesh.SetWhiteTexture();
            
            // quads is a view of numLines newly added quads, which the loop fills in place and the
            // caller may still edit.
            var quads = gui.CurrentUiMesh.AddTriangulatedQuads(numLines);
            // The spacing fits the lines inside the rect: with width 10, line width 1 and 11
            // lines, the spacing is 0.9, so the last line sits at X + 9 and its right side meets
            // the rect's right edge. With a single line only the first position is used.
            var spacing = (rect.Width - lineWidth) / (numLines - 1.0f);

            var lineRect = rect;
            lineRect.Width = lineWidth;
            for (int i = 0; i < numLines; i++)
            {
                quads[i].Set(lineRect, color);
                lineRect.X += spacing;
            }

            return quads;
        }
        
        /// <summary>
        /// Unlike the rect overload, the spacing is given directly and nothing is checked; lines
        /// start at tl and step right, each one height tall.
        /// </summary>
        public static View<PgVertexQuad> DrawLinesX(this Gui gui, Vector2 tl, float spacing, float height, int numLines, PgColor color, float lineWidth = 1.0f)
        {
            gui.CurrentUiMesh.SetWhiteTexture();
            var quads = gui.CurrentUiMesh.AddTriangulatedQuads(numLines);
            var rect = new PgRect(tl.X, tl.Y, lineWidth, height);
            for (int i = 0; i < numLines; i++)
            {
                quads[i].Set(rect, color);
                rect.X += spacing;
            }
            return quads;
        }
        
        /// <summary>
        /// This is the horizontal counterpart: lines width wide, stepping down by spacing from tl.
        /// </summary>
        public static View<PgVertexQuad> DrawLinesY(this Gui gui, Vector2 tl, float spacing, float width, int numLines, PgColor color, float lineWidth = 1.0f)
        {
            gui.CurrentUiMesh.SetWhiteTexture();
            var quads = gui.CurrentUiMesh.AddTriangulatedQuads(numLines);
            var rect = new PgRect(tl.X, tl.Y, width, lineWidth);
            for (int i = 0; i < numLines; i++)
            {
                quads[i] = default;
                quads[i].Set(rect, color);
                rect.Y += spacing;
            }
            return quads;
        }

        /// <summary>
        /// Horizontal lines are spread over the rect's height the same way DrawLinesX spreads them
        /// over its width; here only negative sizes return early.
        /// </summary>
        public static View<PgVertexQuad> DrawLinesY(this Gui gui, PgRect rect, int numLines, PgColor color, float lineWidth = 1.0f)
        {
            if (rect.Width < 0 || rect.Height < 0)
                return default;
            
            gui.CurrentUiMesh.SetWhiteTexture();

            var quads = gui.CurrentUiMesh.AddTriangulatedQuads(numLines);
            // For example, height 5, lineWidth 1 and 6 lines give a spacing of 0.8, which puts the
            // last line at Y + 4.
            var spacing = (rect.Height - lineWidth) / (numLines - 1.0f);

            var lineRect = rect;
            lineRect.Height = lineWidth;
            for (int i = 0; i < numLines; i++)
            {
                quads[i] = default;
                quads[i].Set(lineRect, color);
                lineRect.Y += spacing;
            }

            return quads;
        }

        public static void RequestPass(this Gui gui, string reason, bool markLayoutDirty = true)
        {
            // This marks the current frame as not to be served and records the reason in the pass
            // log.
            gui.State.ServeFrame = false;
            gui.State.RequestPassLog.Add(gui, reason);

            // Layout is marked dirty by default; pass false to request the pass without setting
            // the layout system's dirty flag.
            if (markLayoutDirty)
                gui.InternalData.LayoutSystem.IsDirty = true;
            
            // The argument is built and the event invoked only when at least one handler is
            // registered.
            if (gui.InternalData.Events.RequestPreparePass.InvocationList.Count > 0)
            {
                gui.InternalData.Events.RequestPreparePass.Invoke(gui, 
                    new GuiEvents.RequestPreparePassMethodPointerArg
                    {
                        RequestPassReason = reason,
                        MarkLayoutDirty   = markLayoutDirty,
                    }
                );
            }
        }

        public static void RequestFrameIn(this Gui gui, float seconds)
        {
            // The earliest request wins: after calls with 2 and 0.5 seconds the value is 0.5, and
            // a later call with 3 leaves it at 0.5.
            gui.State.RequestedFrameIn = PgMath.Min(gui.State.RequestedFrameIn, seconds);
        }
        
        public static void DrawBorders(this Gui gui, in PgRect rect, in PgColor color, float size = 1.0f)
            => gui.CurrentUiMesh.DrawBorders(rect, color, size);
        
        public static LayoutNode DrawTexture(this Gui gui, in PgTexture tex)
        {
            // The node expands in width and takes its height as width × Height/Width, capped at
            // the texture's own size; a 200×100 texture gets ratio 0.5 and is never laid out wider
            // than 200 or taller than 100.
            LayoutNode node = gui
                .Node(Size.Expand(), Size.Ratio(tex.Height / (float)tex.Width))
                .MaxWidth(tex.Width)
                .MaxHeight(tex.Height);

            gui.CurrentUiMesh.SetTexture(tex);
            gui.CurrentUiMesh.AddTriangulatedQuad().Set(node.Rect, PgColor.White, PgUvRect.Identity);
            // This restores the white texture so later geometry on this mesh is not drawn with
            // tex.
            gui.CurrentUiMesh.SetTexture(PgTexture.WhiteTexture);
            return node;
        }

        public static void DrawTexture(this Gui gui, in PgRect rect, in PgTexture texture, TextureScalingMode scalingMode)
        {
            gui.CurrentUiMesh.SetTexture(texture);
            
            // The texture is fitted into rect according to scalingMode, which returns the quad
            // rect together with the matching UV region.
            PgRect outputRect = rect.CalculateTextureScalingRect(texture.Width, texture.Height, scalingMode, out var uvRect);
            gui.CurrentUiMesh.AddTriangulatedQuad().Set(outputRect, PgColor.White, uvRect);
        }
        
        public static void DrawTexture(this Gui gui, in PgRect rect, PgTexture texture, in PgUvRect uv, in PgColor color)
        {
            gui.CurrentUiMesh.SetTexture(texture);
            gui.CurrentUiMesh.AddTriangulatedQuad().Set(rect, color, uv);
        }
        
        public static void DrawTexture(this Gui gui, in PgRect rect, PgTexture texture, in PgColor color)
        {
            gui.CurrentUiMesh.SetTexture(texture);
            gui.CurrentUiMesh.AddTriangulatedQuad().Set(rect, color, PgUvRect.Identity);
        }
        
        public static void DrawTexture(this Gui gui, in PgRect rect, PgTexture texture)
        {
            gui.CurrentUiMesh.SetTexture(texture);
            gui.CurrentUiMesh.AddTriangulatedQuad().Set(rect, PgColor.White, PgUvRect.Identity);
        }
        
        public static void ClipContent(this Gui gui)
        {
            var rect        = gui.CurrentNode.Rect;
            var contentRect = gui.CurrentNode.ContentRect;
            
            // Empty content needs no clip.
            if (contentRect.Width <= 0 || contentRect.Height <= 0)
                return;
            
            // With a zero epsilon, any overhang, however small, sets the clip.
            const float epsilon = 0.0f;
            
            // The clip is set to the node rect only when the content rect reaches past it on any
            // side; content that fits leaves clipping unchanged.
            if (contentRect.X < rect.X - epsilon
                || contentRect.X + contentRect.Width > (rect.X + rect.Width + epsilon)
                || contentRect.Y < rect.Y - epsilon
                || contentRect.Y + contentRect.Height > (rect.Y + rect.Height + epsilon))
            {
                gui.SetClipRect(rect);
            }
        }

        public static void DrawBackgroundRect(this Gui gui, in PgTexture texture)
        {
            gui.CurrentUiMesh.SetTexture(texture);
            gui.CurrentUiMesh.AddTriangulatedQuad().Set(gui.CurrentNode.Rect, PgColor.White, PgUvRect.Identity);
        }
        
        public static void DrawBackgroundRect(this Gui gui, in PgTexture texture, TextureScalingMode scalingMode)
        {
            gui.CurrentUiMesh.SetTexture(texture);

            PgRect outputRect = gui.CurrentNode.Rect.CalculateTextureScalingRect(
                texture.Width, texture.Height, scalingMode, out var uvRect);
            
            gui.CurrentUiMesh.AddTriangulatedQuad().Set(outputRect, PgColor.White, uvRect);
        }
        
        public static void DrawBackgroundRect(this Gui gui, in PgTexture texture, in PgColor color)
        {
            gui.CurrentUiMesh.SetTexture(texture);
            gui.CurrentUiMesh.AddTriangulatedQuad().Set(gui.CurrentNode.Rect, color, PgUvRect.Identity);
        }
        
        public static void DrawBackgroundRect(this Gui gui, in PgColor color)
        {
            gui.CurrentUiMesh.SetWhiteTexture();
            gui.CurrentUiMesh.DrawRect(gui.CurrentNode.Rect, color);
        }
        
        /// <summary>
        /// The rounded variant goes through the SD shape path with a single solid-colour effect.
        /// </summary>
        public static void DrawBackgroundRect(this Gui gui, in PgColor color, float radius)
            => gui.DrawSdBackgroundRect(radius).SolidColor(color);

        public static void DrawRect(this Gui gui, float x, float y, float width, float height, in PgColor color)
        {
            gui.CurrentUiMesh.SetWhiteTexture();
            gui.CurrentUiMesh.DrawRect(new PgRect(x, y, width, height), color);
        }
        
        public static void DrawRect(this Gui gui, in Vector2 center, float width, float height, in PgColor color)
        {
            gui.CurrentUiMesh.SetWhiteTexture();
            gui.CurrentUiMesh.DrawRect(PgRect.FromCenterPoint(center, new Vector2(width, height)), color);
        }

        public static void DrawRect(this Gui gui, in Vector2 center, in Vector2 size, in PgColor color)
        {
            gui.CurrentUiMesh.SetWhiteTexture();
            gui.CurrentUiMesh.DrawRect(PgRect.FromCenterPoint(center, size), color);
        }
        
        public static void DrawRect(this Gui gui, in PgRect rect, in PgColor color)
        {
            gui.CurrentUiMesh.SetWhiteTexture();
            gui.CurrentUiMesh.DrawRect(rect, color);
        }

        public static void DrawTriangle(this Gui gui, in Vector2 p1, in Vector2 p2, in Vector2 p3, in PgColor color)
        {
            gui.CurrentUiMesh.SetWhiteTexture();
            gui.CurrentUiMesh.DrawTriangle(p1, p2, p3, color);
        }

        public static void DrawTriangle(this Gui gui, in Vector2 p1, in Vector2 p2, in Vector2 p3, in PgColor color1, in PgColor color2, in PgColor color3)
        {
            gui.CurrentUiMesh.SetWhiteTexture();
            gui.CurrentUiMesh.DrawTriangle(p1, p2, p3, color1, color2, color3);
        }
        
        public static void DrawCircle(this Gui gui, in Vector2 center, float radius, in PgColor color)
        {
            // The circle is drawn as a full turn of arc whose radius is half the given radius and
            // whose line size is the whole radius; radius 10 gives an arc of radius 5 and size 10.
            gui.DrawArc(center, radius * 0.5f, radius, 0.0f, Single.Pi * 2.0f, color, color);
        }

        public static void DrawArc(this Gui gui, in Vector2 center, float radius, float lineSize, float arcAngleStart, float arcLength, PgColor colorStart, PgColor colorEnd)
        {
            // The slice count is the point count for this radius at the local scale, scaled by the
            // fraction of a full turn, at least 3, then doubled; 40 points over half a turn give
            // 20, so 40 slices.
            int     slices = (int)PgMath.Max(3.0f, PgMath.CalcCirclePointCount(radius, gui.CurrentTransform.Transform.ComputeScaleAt(center)) * (arcLength / (Single.Pi * 2.0f))) * 2;
            gui.CurrentUiMesh.DrawArc(center, radius, lineSize, arcAngleStart, arcLength, colorStart, colorEnd, slices);
        }
        
        public static void DrawLine(this Gui gui, in Vector2 from, in Vector2 to, PgColor color, float width)
        {
            // The scale is sampled at the segment's midpoint, and ThinLineAlphaFading can change
            // both the width and the alpha through the refs.
            float scale = gui.CurrentTransform.Transform.ComputeScaleAt((from + to) * 0.5f);
            PgMath.ThinLineAlphaFading(scale, ref width, ref color.A);
            gui.CurrentUiMesh.DrawLine(from, to, color, width);
        }
        
        public static void DrawArrow(this Gui gui, in Vector2 from, in Vector2 to, PgColor color, float width)
        {
            var v = to - from;
            var p = (from + to) * 0.5f;
        }
        
        /// <summary>
        /// The default width is 10 times the larger pixel-size component of the current transform.
        /// </summary>
        public static void DrawLine(this Gui gui, in Vector2 from, in Vector2 to, PgColor color)
            => gui.DrawLine(from, to, color, 10 * gui.CurrentTransform.ComputePixelSize().MaxXY());

        /// <summary>
        /// This overload and the ones below pass straight to the mesh; they neither set its texture
        /// nor apply thin-line fading.
        /// </summary>
        public static void DrawLine(this Gui gui, in Vector2 from, in Vector2 to, in PgColor colorFrom, in PgColor colorTo, float width)
            => gui.CurrentUiMesh.DrawLine(from, to, colorFrom, colorTo, width);
     
        public static void DrawLine(this Gui gui, in Vector2 from, in Vector2 to, in PgColor color, in PgUvRect uvRegion, float width)
            => gui.CurrentUiMesh.DrawLine(from, to, color, uvRegion, width);
        
        
        public static void DrawLine(this Gui gui, Span<Vector2> points, in PgColor col, float width)
            => gui.CurrentUiMesh.DrawLine(points, col, width);

        public static void DrawLine(this Gui gui, Span<Vector2> points, in PgColor colFrom, in PgColor colTo, float width)
            => gui.CurrentUiMesh.DrawLine(points, colFrom, colTo, width);

        public static void DrawLine(this Gui gui, Span<Vector2> points, in PgColor colFrom, in PgColor colTo, float widthFrom, float widthTo)
            => gui.CurrentUiMesh.DrawLine(points, colFrom, colTo, widthFrom, widthTo);
        
        /// <summary>
        /// Control points lie along normal: endpoints 100 apart with length 0.25 put the start
        /// control 25 units along normal from startPos and the end control 25 units against it from
        /// endPos.
        /// </summary>
        public static void DrawBezierSegment(this Gui gui, in Vector2 startPos, in Vector2 endPos, in Vector2 normal, PgColor col, float width,
            float length = 0.25f, float tStart = 0.0f, float tEnd = 1.0f, int lineSegments = 30)
        {
            float dist = (startPos - endPos).Length() * length;
            Vector2 startTan = startPos + normal * dist;
            Vector2 endTan = endPos - normal * dist;
            gui.DrawBezierSegment(startPos, endPos, startTan, endTan, col, width, tStart, tEnd, lineSegments);
        }

        public static unsafe void DrawBezierSegment(this Gui gui, in Vector2 startPos, in Vector2 endPos, in Vector2 startTan, in Vector2 endTan, PgColor col, float width,
            float tStart = 0.0f, float tEnd = 1.0f, int lineSegments = 30)
        {
            // Coincident endpoints draw nothing.
            if (startPos == endPos)
                return;
            
            // The drawn range is limited to [0,1]; an empty range returns and a reversed one is
            // swapped, so tStart 0.8 and tEnd 0.2 draw from 0.2 to 0.8.
            tStart = PgMath.Clamp(tStart, 0.0f, 1.0f);
            tEnd = PgMath.Clamp(tEnd, 0.0f, 1.0f);
                
            if (tEnd == tStart)
                return;

            if (tEnd < tStart)
                (tEnd, tStart) = (tStart, tEnd);

            gui.CurrentUiMesh.SetWhiteTexture();
            
            var numSegments = lineSegments;
            // Each segment covers an equal share of the range, so 30 segments over 0.2 to 0.8 step
            // by 0.02.
            var tPerSegment = 1.0f/numSegments*(tEnd - tStart);
            var t = tStart;
            // lastP holds the curve point whose vertex pair the next loop pass writes.
            var lastP = PgMath.GetBezierPoint(t, startPos, endPos, startTan, endTan);
            // Half the width goes on each side of the curve.
            var dist = width / 2;

            // All vertices share the UV (1,1) and are drawn with the white texture.
            var uv = Vector2.One;
            // There are numSegments + 1 samples with two vertices each, so 30 segments give 62
            // vertices and 180 indices.
            var n = numSegments * 2 + 2;
            // Vertices are offset along the vector GetBezierTangent returns slightly ahead of t (t
            // + 0.01), recomputed for every later sample.
            var normal = PgMath.GetBezierTangent(t + 0.01f, startPos, endPos, startTan, endTan);

            // This reserves vertex and index space in the mesh and returns views that the two
            // loops fill.
            gui.CurrentUiMesh.AddDrawGeometryCommand(n, numSegments * 6,
                out var vertices, out var indices);

            uint indx = 0;
            int k = 0;
            // ReSharper disable once ForCanBeConvertedToForeach
            for (int i = 0; i <= numSegments; i++)
            {
                // t advances first, so each pass writes the pair for the previous point and then
                // samples the next one.
                t += tPerSegment;
                ref var posNeg1 = ref vertices[k++];
                posNeg1.Pos = lastP + normal * dist;
                posNeg1.Col = col;
                posNeg1.Uv = uv;
                ref var posNeg2 = ref vertices[k++];
                posNeg2.Pos = lastP - normal * dist;
                posNeg2.Col = col;
                posNeg2.Uv = uv;
                lastP = PgMath.GetBezierPoint(t, startPos, endPos, startTan, endTan);
                normal = PgMath.GetBezierTangent(t + 0.01f, startPos, endPos, startTan, endTan);
            }

            uint* ptr = indices.Ptr;
            for (int i = 0; i < numSegments; i++)
            {
                // Two triangles, (indx, indx+1, indx+2) and (indx+1, indx+3, indx+2), join vertex
                // pair i to pair i+1; indx starts at 0 for this command's first vertex and steps
                // by 2.
                ptr[0] = indx + 0;
                ptr[1] = indx + 1;
                ptr[2] = indx + 2;
                ptr[3] = indx + 1;
                ptr[4] = indx + 3;
                ptr[5] = indx + 2;
                ptr += 6;
                indx += 2;
            }
        }
    }
}
