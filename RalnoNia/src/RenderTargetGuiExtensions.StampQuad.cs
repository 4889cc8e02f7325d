using RalnoNia.Internal;

namespace RalnoNia;

public static partial class RenderTargetGuiExtensions
{
	/// <summary>
	/// Draws <paramref name="target"/>'s texture over <paramref name="rect"/> as a quad of its own draw
	/// command, so render effects can be appended to it; the texture that was set is restored.
	/// </summary>
	private static unsafe RenderEffectBuilder StampQuad(Gui gui, PgRenderTarget target, PgRect rect, PgColor color)
	{
		var mesh = gui.CurrentUiMesh;
		var resources = mesh.UiMeshDataPtr->FrameResourceTablePtr;
		var previousTexture = resources->GetCurrentTexture();
		mesh.SetTexture(target);
		mesh.AddDrawGeometryCommandNoMerge(out var vertices, out var indices);
		var quad = vertices.Reinterpret<PgVertexQuad>();
		quad[0] = new PgVertexQuad(rect, color, PgUvRect.Identity);
		indices[0] = 0; indices[1] = 1; indices[2] = 2;
		indices[3] = 0; indices[4] = 2; indices[5] = 3;
		mesh.SetTexture(previousTexture);
		return new RenderEffectBuilder { Mesh = mesh, DrawCommandIndex = (int)mesh.DrawCommandBuffer.Count - 1 };
	}
}
