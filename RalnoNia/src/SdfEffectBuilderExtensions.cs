/*
 * These extension methods start SDF drawing on a Gui and attach effects to the resulting
 * EffectBuilder. The Gui methods either take a centre and size, or lay out a node and use its
 * rect. They then build the shape and pass both to gui.DrawSdShape. The single-effect appenders
 * each call AssertCanAddToBuffer, raise the builder's EffectRange count by one, and add one Effect
 * to the shared EffectBuffer, so calls chain: DrawSdRect(...).SolidColor(...).Stroke(...).
 * AddEffect and LessBadLerpEffect instead take another builder's range of effects, scaling their
 * alpha to blend one look into another.
 */
using System.Numerics;
using RalnoNia.Debugging;
using RalnoNia.Memory;

namespace RalnoNia;

public static class SdfEffectBuilderExtensions
{
    /// <summary>
    /// The shape is centred on the given point and no layout node is made, unlike the radius-only
    /// overload below.
    /// </summary>
    public static EffectBuilder DrawSdCircle(this Gui gui, Vector2 center, float radius)
    {
        return gui.DrawSdShape(center, SdShape.Circle(radius));
    }
    
    public static EffectBuilder DrawSdCircle(this Gui gui, float radius)
    {
        // A node of the circle's diameter is laid out first. For radius 8 that is a 16×16 node,
        // and the circle is centred in whatever rect the layout gives it.
        var node = gui.Node(radius * 2f, radius * 2f);
        var center = node.Rect.Center;
        return gui.DrawSdShape(center, SdShape.Circle(radius));
    }

    public static EffectBuilder DrawSdRect(this Gui gui, Size width, Size height)
    {
        // The rectangle takes its size from the laid-out node's rect, not from the requested Size
        // values, so the layout's result is what gets drawn.
        var node = gui.Node(width, height);
        var center = node.Rect.Center;
        return gui.DrawSdShape(center, SdShape.Rectangle(node.Rect.Width, node.Rect.Height));
    }
    
    public static EffectBuilder DrawSdRect(this Gui gui, float x, float y, float w, float h)
    {
        // The shape is placed by its centre, so the top-left corner and size are turned into a
        // centre point. For example, x=10, y=20, w=40, h=10 gives (30, 25).
        var center = new Vector2(x + w * 0.5f, y + h * 0.5f);
        return gui.DrawSdShape(center, SdShape.Rectangle(w, h));
    }

    public static EffectBuilder DrawSdRect(this Gui gui, Vector2 center, float width, float height)
    {
        return gui.DrawSdShape(center, SdShape.Rectangle(width, height));
    }

    public static EffectBuilder DrawSdRect(this Gui gui, PgRect rect)
    {
        var center = rect.Center;
        return gui.DrawSdShape(center, SdShape.Rectangle(rect.Width, rect.Height));
    }

    public static EffectBuilder DrawSdRect(this Gui gui, PgRect rect, float radius)
    {
        var center = rect.Center;
        return gui.DrawSdShape(center, SdShape.RectangleRounded(rect.Width, rect.Height, radius));
    }

    public static EffectBuilder DrawSdRect(this Gui gui, PgRect rect, float tlRadius, float trRadius, float brRadius,
        float blRadius)
    {
        var center = rect.Center;
        return gui.DrawSdShape(center,
            SdShape.RectangleRounded(rect.Width, rect.Height, tlRadius, trRadius, brRadius, blRadius));
    }

    public static EffectBuilder DrawSdBackgroundRect(this Gui gui)
    {
        // These fill the current node's whole rect, which makes them suitable as a background
        // drawn under the node's contents.
        return gui.DrawSdRect(gui.CurrentNode.Rect);
    }

    public static EffectBuilder DrawSdBackgroundRect(this Gui gui, float cornerRadius)
    {
        return gui.DrawSdRect(gui.CurrentNode.Rect, cornerRadius);
    }

    public static EffectBuilder DrawSdBackgroundRect(this Gui gui, float tlRadius, float trRadius, float brRadius,
        float blRadius)
    {
        return gui.DrawSdRect(gui.CurrentNode.Rect, tlRadius, trRadius, brRadius, blRadius);
    }

    public static unsafe EffectBuilder DrawSdShape(this Gui gui, SdShapeCombiner combinedShape)
    {
        // A combiner holding no shape returns a default builder, and nothing is drawn.
        if (combinedShape.Shape.DataPtr == null) return default;
        return gui.DrawSdShape(combinedShape.Position, combinedShape.Shape);
    }


    public static unsafe EffectBuilder DrawInteractable(this Gui gui, Interactable e)
    {
        // The rect is read once so that both branches use the same value.
        var cachedRect = e.Rect;
        var builder = default(EffectBuilder);
        
        // If the interactable stores its own shape, that shape is drawn centred on the rect.
        // Otherwise a plain rectangle of the rect's size is drawn.
        if (e.DataPtr->Shape != null)
        {
            var centerPosition = cachedRect.Center;
            builder = gui.DrawSdShape(centerPosition, new SdShape(e.DataPtr->Shape));
        }
        else
        {
            builder = gui.DrawSdRect(cachedRect);
        }

        return builder;
    }

    /// <summary>
    ///     Lerps from one effect builder to another and appends the result to the first builder.
    ///     Must have been pushed in the same order.
    /// </summary>
    /// <param name="builder"></param>
    /// <param name="other"></param>
    /// <param name="alphaMultiplier"></param>
    /// <returns></returns>
    public static unsafe EffectBuilder LessBadLerpEffect(this EffectBuilder builder, EffectBuilder other,
        float alphaMultiplier)
    {
        // The builder's effects are taken as a slice of its shared buffer from its range's start
        // and count, so changes through effectsBuffer edit the stored effects in place.
        var effectsBuffer = (*builder.EffectBuffer).Slice((int)(*builder.EffectRange).Start, (int)(*builder.EffectRange).Count);
        // The two builders' alphas are weighted so they add to one. With alphaMultiplier 0.25,
        // this builder's effects keep 0.75 of their alpha and the other's keep 0.25.
        var nextLerpValue = 1.0f - alphaMultiplier;

        for (int i = 0; i < effectsBuffer.Count; i++)
        {
            ref var baseEffect = ref effectsBuffer[i];
            switch (baseEffect.EffectType)
            {
                case EffectType.SolidColor:
                    baseEffect.SolidColor.Color.A *= nextLerpValue;
                    break;
                case EffectType.LinearGradient:
                    baseEffect.LinearGradientColor.ColorA.A *= nextLerpValue;
                    baseEffect.LinearGradientColor.ColorB.A *= nextLerpValue;
                    break;
                case EffectType.OuterShadow:
                    baseEffect.OuterShadow.Color.A *= nextLerpValue;
                    break;
                case EffectType.RadialGradient:
                    baseEffect.RadialGradient.CenterColor.A *= nextLerpValue;
                    baseEffect.RadialGradient.EdgeColor.A *= nextLerpValue;
                    break;
                case EffectType.Stroke:
                    baseEffect.Stroke.Color.A *= nextLerpValue;
                    break;
                case EffectType.InnerShadow:
                    baseEffect.InnerShadow.Color.A *= nextLerpValue;
                    break;
                case EffectType.Grain:
                    baseEffect.Grain.GrainColor.A *= nextLerpValue;
                    break;
                case EffectType.Texture:
                    // The texture tint is stored in bytes, so the scaled alpha is clamped to 0–255
                    // before the cast back to byte.
                    baseEffect.Texture.Tint = new PgColor4B(baseEffect.Texture.Tint.R, baseEffect.Texture.Tint.G, baseEffect.Texture.Tint.B, (byte)PgMath.Clamp(baseEffect.Texture.Tint.A * nextLerpValue, 0, 255));
                    break;
                default:
                    // Every effect type the method knows how to scale has a case; any other type
                    // is reported through PgDebug.Panic.
                    PgDebug.Panic($"Unknown effect type: {baseEffect.EffectType}");
                    break;
            }
        }

        // The other builder's effects are scaled in place too, so the other builder's own stored
        // effects are changed by this call.
        var otherEffectsBuffer = (*other.EffectBuffer).Slice((int)(*other.EffectRange).Start, (int)(*other.EffectRange).Count);
        for (int i = 0; i < otherEffectsBuffer.Count; i++)
        {
            ref var baseEffect = ref otherEffectsBuffer[i];
            switch (baseEffect.EffectType)
            {
                case EffectType.SolidColor:
                    baseEffect.SolidColor.Color.A *= alphaMultiplier;
                    break;
                case EffectType.LinearGradient:
                    baseEffect.LinearGradientColor.ColorA.A *= alphaMultiplier;
                    baseEffect.LinearGradientColor.ColorB.A *= alphaMultiplier;
                    break;
                case EffectType.OuterShadow:
                    baseEffect.OuterShadow.Color.A *= alphaMultiplier;
                    break;
                case EffectType.RadialGradient:
                    baseEffect.RadialGradient.CenterColor.A *= alphaMultiplier;
                    baseEffect.RadialGradient.EdgeColor.A *= alphaMultiplier;
                    break;
                case EffectType.Stroke:
                    baseEffect.Stroke.Color.A *= alphaMultiplier;
                    break;
                case EffectType.InnerShadow:
                    baseEffect.InnerShadow.Color.A *= alphaMultiplier;
                    break;
                case EffectType.Grain:
                    baseEffect.Grain.GrainColor.A *= alphaMultiplier;
                    break;
                case EffectType.Texture:
                    baseEffect.Texture.Tint = new PgColor4B(baseEffect.Texture.Tint.R, baseEffect.Texture.Tint.G, baseEffect.Texture.Tint.B, (byte)PgMath.Clamp(baseEffect.Texture.Tint.A * alphaMultiplier, 0, 255));
                    break;
                default:
                    PgDebug.Panic($"Unknown effect type: {baseEffect.EffectType}");
                    break;
            }
        }
        
        (*builder.EffectRange).Count += (*other.EffectRange).Count;
        // Raising this builder's count makes its range take in the next effects in the buffer.
        // That range covers the other builder's effects only if they sit directly after this
        // builder's own effects in the same buffer.
        return builder;
    }

    /// <summary>
    ///     Pushes effects in another builder to the current builder.
    /// </summary>
    /// <param name="builder">Builder to add effects to.</param>
    /// <param name="other">Builder to take effects from.</param>
    /// <param name="alphaMultiplier">Alpha multiplier on target effects. Typically, 0-1</param>
    /// <returns></returns>
    public static unsafe EffectBuilder AddEffect(this EffectBuilder builder, EffectBuilder other,
        float alphaMultiplier)
    {
        builder.AssertCanAddToBuffer();
        // A multiplier this close to zero would add effects with no visible alpha, so the builder
        // is returned unchanged and nothing is added.
        if (alphaMultiplier <= 0.0001f) return builder;
        
        // The other builder's effects are appended as copies, so scaling pushedEffects below
        // leaves the other builder's own effects as they were.
        var pushedEffects = (*builder.EffectBuffer).AddRange((*other.EffectBuffer).Slice((*other.EffectRange).Start, (*other.EffectRange).Count));

        // The loop bound comes from the other builder's range, which matches the number of effects
        // just appended.
        for (int i = 0; i < (*other.EffectRange).Count; i++)
        {
            ref var other_baseEffect = ref pushedEffects[i];
            switch (other_baseEffect.EffectType)
            {
                case EffectType.SolidColor:
                    other_baseEffect.SolidColor.Color.A *= alphaMultiplier;
                    break;
                case EffectType.LinearGradient:
                    other_baseEffect.LinearGradientColor.ColorA.A *= alphaMultiplier;
                    other_baseEffect.LinearGradientColor.ColorB.A *= alphaMultiplier;
                    break;
                case EffectType.OuterShadow:
                    other_baseEffect.OuterShadow.Color.A *= alphaMultiplier;
                    break;
                case EffectType.RadialGradient:
                    other_baseEffect.RadialGradient.CenterColor.A *= alphaMultiplier;
                    other_baseEffect.RadialGradient.EdgeColor.A *= alphaMultiplier;
                    break;
                case EffectType.Stroke:
                    other_baseEffect.Stroke.Color.A *= alphaMultiplier;
                    break;
                case EffectType.InnerShadow:
                    other_baseEffect.InnerShadow.Color.A *= alphaMultiplier;
                    break;
                case EffectType.Grain:
                    other_baseEffect.Grain.GrainColor.A *= alphaMultiplier;
                    break;
                case EffectType.Texture:
                    other_baseEffect.Texture.Tint = new PgColor4B(other_baseEffect.Texture.Tint.R, other_baseEffect.Texture.Tint.G, other_baseEffect.Texture.Tint.B, (byte)PgMath.Clamp(other_baseEffect.Texture.Tint.A * alphaMultiplier, 0, 255));
                    break;
                default:
                    PgDebug.Panic($"Unknown effect type: {other_baseEffect.EffectType}");
                    break;
            }
        }
        
        (*builder.EffectRange).Count += (*other.EffectRange).Count;
        return builder;
    }

    public static unsafe EffectBuilder AddEffect(this EffectBuilder builder, EffectBuilder other)
    {
        builder.AssertCanAddToBuffer();
        // The effects are copied without any alpha change; the range grows by the same count as in
        // the scaling overload.
        var pushedEffects = (*builder.EffectBuffer).AddRange((*other.EffectBuffer).Slice((*other.EffectRange).Start, (*other.EffectRange).Count));
        (*builder.EffectRange).Count += (*other.EffectRange).Count;
        return builder;
    }

    public static unsafe EffectBuilder SolidColor(this EffectBuilder builder, PgColor color)
    {
        // Every single-effect appender follows the same three steps: the check first, then the
        // range count grows by one, then the one effect is added to the buffer.
        builder.AssertCanAddToBuffer();
        
        (*builder.EffectRange).Count++;
        (*builder.EffectBuffer).Add(new Effect()
        {
            EffectType = EffectType.SolidColor,
            SolidColor =
            {
                Color = color,
            }
        });

        return builder;
    }

    public static EffectBuilder Texture(this EffectBuilder builder, PgTexture texture)
    {
        var args = new SdTextureArgs();
        return Texture(builder, texture, args);
    }
    
    public static EffectBuilder Texture(this EffectBuilder builder, PgTexture texture, PgColor tint)
    {
        var args = new SdTextureArgs();
        // The tint is converted to the byte-based PgColor4B form held by the texture effect.
        args.Tint = (PgColor4B)tint;
        return Texture(builder, texture, args);
    }
    
    public static EffectBuilder Texture(this EffectBuilder builder, PgTexture texture, PgUvRect uv)
    {
        var args = new SdTextureArgs();
        args.Uv = uv;
        return Texture(builder, texture, args);
    }
    
    public static EffectBuilder Texture(this EffectBuilder builder, PgTexture texture, Vector2 size)
    {
        var args = new SdTextureArgs();
        args.Size = size;
        return Texture(builder, texture, args);
    }
    
    public static EffectBuilder Texture(this EffectBuilder builder, PgTexture texture, float width, float height)
    {
        var args = new SdTextureArgs();
        args.Size = new Vector2(width, height);
        return Texture(builder, texture, args);
    }

    public static unsafe EffectBuilder Texture(this EffectBuilder builder, PgTexture texture, SdTextureArgs args)
    {
        var textureRef = (PgTextureRef)texture;
        // Only the index returned by the frame resource table is stored in the effect, not the
        // texture itself.
        args.TextureIndex = builder.FrameResourceTable->RegisterTexture(in textureRef);
        return Texture(builder, args);
    }
    
    /// <summary>
    /// This overload uses args.TextureIndex as given and registers nothing, so the index must
    /// already come from the frame resource table.
    /// </summary>
    public static unsafe EffectBuilder Texture(this EffectBuilder builder, SdTextureArgs args)
    {
        builder.AssertCanAddToBuffer();
        (*builder.EffectRange).Count++;
        (*builder.EffectBuffer).Add(new Effect()
        {
            EffectType = EffectType.Texture,
            Texture =
            {
                TextureIndex = args.TextureIndex,
                Tint = args.Tint,
                Uv = args.Uv,
                Size = args.Size,
                Offset = args.Offset,
                Rotation = args.Rotation,
            }
        });

        return builder;
    }

    /// <summary>
    /// This overload takes and returns the builder by reference, so a chain of calls keeps working
    /// on the caller's own variable.
    /// </summary>
    public static unsafe ref EffectBuilder AddEffect(this ref EffectBuilder builder, in Effect effect)
    {
        builder.AssertCanAddToBuffer();
        (*builder.EffectRange).Count++;
        (*builder.EffectBuffer).Add(effect);
        return ref builder;
    }

    public static EffectBuilder LinearGradient(this EffectBuilder builder, PgColor colorA, PgColor colorB, Vector2 pFrom, Vector2 pTo)
    {
        // The gradient is given by its two end points. The size is the distance between them and
        // the offset is their midpoint. For example, from (0,0) to (0,10) gives size 10 and offset
        // (0,5).
        var d = pTo - pFrom;
        var rotation = PgMath.Atan2(d.X, d.Y);
        var scale = Vector2.Distance(pFrom, pTo);
        var offset = (pFrom + pTo) * 0.5f;
        return builder.LinearGradient(colorA, colorB, scale, rotation, offset);
    }
    
    public static EffectBuilder LinearGradient(this EffectBuilder builder, PgColor colorA, PgColor colorB, Vector2 gradVector)
    {
        // Here the vector sets both the direction and the length, and the offset is zero.
        var rotation = PgMath.Atan2(gradVector.X, gradVector.Y);
        var scalar = gradVector.Length();
        return builder.LinearGradient(colorA, colorB, scalar, rotation, Vector2.Zero);
    }

    public static unsafe EffectBuilder LinearGradient(this EffectBuilder builder, PgColor colorA, PgColor colorB, float size,
        float rotationRadians = 0, Vector2 offset = default)
    {
        builder.AssertCanAddToBuffer();
        (*builder.EffectRange).Count++;
        (*builder.EffectBuffer).Add(new Effect() 
        { 
            EffectType = EffectType.LinearGradient,
            LinearGradientColor =
            {
                ColorA = colorA,
                ColorB = colorB,
                Offset = offset,
                Rotation = rotationRadians,
                Size = size,
            },
        });
        
        return builder;
    }

    public static EffectBuilder RadialGradient(this EffectBuilder builder,
        PgColor centerColor, PgColor edgeColor, float outerRadius)
    {
        // The radius is turned into a diameter-sized box. For example, radius 20 gives size
        // (40,40) with spread 0.
        return builder.RadialGradient(centerColor, edgeColor, new Vector2(outerRadius * 2f), 0f, Vector2.Zero, 0f);
    }
    
    public static EffectBuilder RadialGradient(this EffectBuilder builder,
        PgColor centerColor, PgColor edgeColor, float innerRadius, float outerRadius)
    {
        // The inner radius is stored as a fraction of the outer one. Inner 5 and outer 20 give
        // spread01 = 0.25 over a 40×40 size.
        return builder.RadialGradient(centerColor, edgeColor, new Vector2(outerRadius * 2f), 0f, Vector2.Zero, innerRadius / outerRadius);
    }
    
    public static EffectBuilder RadialGradient(this EffectBuilder builder,
        PgColor centerColor, PgColor edgeColor, float innerRadius, float outerRadius, Vector2 offset)
    {
        return builder.RadialGradient(centerColor, edgeColor, new Vector2(outerRadius * 2f), 0f, offset, innerRadius / outerRadius);
    }

    public static unsafe EffectBuilder RadialGradient(this EffectBuilder builder,
        PgColor centerColor, PgColor edgeColor, Vector2 size, float rotation, Vector2 offset, float spread01)
    {
        builder.AssertCanAddToBuffer();
        (*builder.EffectRange).Count++;
        (*builder.EffectBuffer).Add(new Effect()
        {
            EffectType = EffectType.RadialGradient,
            RadialGradient =
            {
                CenterColor = centerColor,
                EdgeColor = edgeColor,
                Offset = offset,
                Size = size,
                Rotation = rotation,
                Spread01 = spread01,
            }
        });

        return builder;
    }

    public static unsafe EffectBuilder Grain(this EffectBuilder builder, PgColor grainColor)
    {
        builder.AssertCanAddToBuffer();
        (*builder.EffectRange).Count++;
        (*builder.EffectBuffer).Add(new Effect()
        {
            EffectType = EffectType.Grain,
            Grain =
            {
                GrainColor = grainColor,
            }
        });
        return builder;
    }

    /// <summary>
    /// Adds a stroke to the shape's fill.
    /// </summary>
    /// <param name="builder"></param>
    /// <param name="strokeColor"></param>
    /// <param name="strokeSize"></param>
    public static EffectBuilder Stroke(this EffectBuilder builder, PgColor strokeColor, float strokeSize = 1f)
    {
        // The default offset is minus half the size. For size 2 that is −1, giving a reach of 1 in
        // ComputeEffectReach.
        return builder.Stroke(strokeColor, strokeSize, strokeSize * -0.5f);
    }

    public static unsafe EffectBuilder Stroke(this EffectBuilder builder, PgColor strokeColor,
        float strokeSize, float strokeOffset)
    {
        builder.AssertCanAddToBuffer();
        (*builder.EffectRange).Count++;
        (*builder.EffectBuffer).Add(new Effect()
        {
            EffectType = EffectType.Stroke,
            Stroke =
            {
                Color = strokeColor,
                Size = strokeSize,
                Offset = strokeOffset,
            }
        });
        return builder;
    }

    public static unsafe EffectBuilder InnerShadow(this EffectBuilder builder, PgColor color, float blur,
        float spread = 0)
    {
        // This overload has no offset parameter; the shadow's offset stays at its default value.
        builder.AssertCanAddToBuffer();
        (*builder.EffectRange).Count++;
        (*builder.EffectBuffer).Add(new Effect()
        {
            EffectType = EffectType.InnerShadow,
            InnerShadow =
            {
                Color = color,
                Blur = blur,
                Spread = spread,
            }
        });
        return builder;
    }

    public static unsafe EffectBuilder InnerShadow(this EffectBuilder builder, PgColor color, Vector2 offset,
        float blur, float spread = 0)
    {
        builder.AssertCanAddToBuffer();
        (*builder.EffectRange).Count++;
        (*builder.EffectBuffer).Add(new Effect()
        {
            EffectType = EffectType.InnerShadow,
            InnerShadow =
            {
                Color = color,
                Blur = blur,
                Spread = spread,
                Offset = offset
            }
        });
        return builder;
    }

    public static unsafe EffectBuilder OuterShadow(this EffectBuilder builder, PgColor color, float blur,
        float spread = 0)
    {
        // The shadow's blur, spread and offset also feed ComputeEffectReach, which widens the
        // drawn bounds by that amount.
        builder.AssertCanAddToBuffer();
        (*builder.EffectRange).Count++;
        builder.EffectBuffer->Add(new Effect()
        {
            EffectType = EffectType.OuterShadow,
            OuterShadow =
            {
                Color = color,
                Blur = blur,
                Spread = spread
            }
        });
        return builder;
    }

    public static unsafe EffectBuilder OuterShadow(this EffectBuilder builder, PgColor color, Vector2 offset,
        float blur, float spread = 0)
    {
        // The offset set here counts toward the reach through its larger component, so an offset
        // of (3,−5) adds 5.
        builder.AssertCanAddToBuffer();
        (*builder.EffectRange).Count++;
        (*builder.EffectBuffer).Add(new Effect()
        {
            EffectType = EffectType.OuterShadow,
            OuterShadow =
            {
                Color = color,
                Offset = offset,
                Blur = blur,
                Spread = spread
            }
        });
        return builder;
    }
}
