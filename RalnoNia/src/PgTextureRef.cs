/*
 * Tags each value with Kind so that only one of Texture or RenderTargetId is meaningful; the
 * implicit conversions set the tag, and equality, hashing, fallback lookup and text output all
 * branch on it.
 */
using System;

namespace RalnoNia
{
    public struct PgTextureRef : IEquatable<PgTextureRef>
    {
        public PgTextureRefKind Kind;
        public PgTexture Texture;
        public int RenderTargetId;

        public static implicit operator PgTextureRef(PgTexture texture)
        {
            return new PgTextureRef { Kind = PgTextureRefKind.Texture, Texture = texture };
        }

        public static implicit operator PgTextureRef(PgRenderTarget target)
        {
            // Only the target's Id is kept, so targets that share an Id compare equal.
            return new PgTextureRef { Kind = PgTextureRefKind.RenderTarget, RenderTargetId = target.Id };
        }

        /// <summary>
        /// A render-target reference always returns the fallback.
        /// </summary>
        public PgTexture GetTextureOrDefault(PgTexture fallback) =>
            Kind == PgTextureRefKind.Texture ? Texture : fallback;

        public bool Equals(PgTextureRef other)
        {
            if (Kind != other.Kind) return false;
            // Textures compare by Handle alone, and other Texture fields are ignored.
            if (Kind == PgTextureRefKind.Texture)
                return Texture.Handle == other.Texture.Handle;
            return RenderTargetId == other.RenderTargetId;
        }

        public static bool operator ==(PgTextureRef a, PgTextureRef b) => a.Equals(b);
        public static bool operator !=(PgTextureRef a, PgTextureRef b) => !a.Equals(b);

        public override int GetHashCode()
        {
            // Branches on Kind the same way Equals does, so equal references always hash alike.
            if (Kind != PgTextureRefKind.Texture)
                return RenderTargetId;
            return Texture.Handle.GetHashCode();
        }

        public override bool Equals(object? obj) => throw new Exception("Bad idea");

        public override string ToString()
        {
            if (Kind != PgTextureRefKind.Texture)
                return $"RenderTarget:{RenderTargetId}";
            return Texture.ToString()!;
        }
    }
}
