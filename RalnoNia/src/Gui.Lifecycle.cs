/*
 * Wraps a pointer to unmanaged interface data and drives each frame through it: ProcessFrame calls
 * BeginFrame, then repeats BeginPass, the caller's OnGui callback and EndPass until
 * State.ServeFrame is true after a pass, and EndFrame then finalizes frame data and builds the
 * output meshes. Equality and hashing compare only the data pointer, so copies of the struct count
 * as the same instance. Dispose runs the dispose handlers and frees the data through the
 * allocation context it was created with.
 */
using System;
using RalnoNia.Internal;
using RalnoNia.Memory;

namespace RalnoNia;

public unsafe partial struct Gui : IDisposable {
	public bool IsAllocated => (nuint)DataPtr != 0;

	public ref TransformedInput Input => ref State.Transform.Input;
	public ref InputSystem InputSystem => ref InternalData.InputSystem;
	public ref GuiTimeSystem Time => ref InternalData.TimeSystem;

	public ref GuiTransform CurrentTransform => ref State.Transform;
	/// <summary>
	/// Dereferences the current z-index node, so one must be current when this is read.
	/// </summary>
	public UiMesh CurrentUiMesh => InternalData.ZIndexNodeSystem.Current->Mesh;

	public bool Equals(Gui other) {
		return (nint) DataPtr == (nint) other.DataPtr;
	}

	public static bool operator ==(Gui left, Gui right) {
		return (nint) left.DataPtr == (nint) right.DataPtr;
	}

	public static bool operator !=(Gui left, Gui right) {
		return (nint) left.DataPtr != (nint) right.DataPtr;
	}

	public override bool Equals(object obj) {
		return obj is Gui other && Equals(other);
	}

	public override int GetHashCode() {
		return ((nint) DataPtr).GetHashCode();
	}

	/// <summary>
	///     Creates a new instance of a Gui. Gui instances always need to be disposed after use.
	/// </summary>
	/// <returns>The instance of the Gui.</returns>
	public static Gui Create() {
		return Create(AllocationContext.GlobalContext, default(StyleSheet));
	}

	/// <summary>
	///     Creates a new instance of a Gui. Gui instances always need to be disposed after use.
	/// </summary>
	/// <param name="styleSheet">The style sheet to use.</param>
	/// <returns>The instance of the Gui.</returns>
	public static Gui Create(StyleSheet styleSheet) {
		return Create(AllocationContext.GlobalContext, styleSheet);
	}

	/// <summary>
	///     Creates a new instance of a Gui. Gui instances always need to be disposed after use.
	/// </summary>
	/// <param name="allocationContext">Context in which to allocate memory (use global context for main thread).</param>
	/// <returns>The instance of the Gui.</returns>
	public static Gui Create(AllocationContext allocationContext) {
		return Create(allocationContext, default(StyleSheet));
	}

	public GuiId GetId() {
		return !IsAllocated ? default(GuiId) : DataPtr->Id;
	}

	/// <summary>
	///     Processes a frame by invoking all pass and frame events
	/// </summary>
	/// <param name="args">The process frame args containing render target size, delta time and events</param>
	public void ProcessFrame(in ProcessFrameArgs args) {
		BeginFrame(args);

		// The check runs before the first pass, so a pass runs only if BeginFrame leaves
		// ServeFrame false.
		while (!State.ServeFrame) {
			BeginPass();

			args.OnGui.Invoke(this);

			EndPass(out _);
		}

		EndFrame();
	}

	/// <summary>
	///     Call at the beginning of every new pass.
	/// </summary>
	public void BeginPass() {
		InternalData.Events.BeginSample.Invoke(this, "Pass");
		InternalData.Events.BeginSample.Invoke(this, "Begin Pass");
		InternalData.TargetFrameDataBuffer.OnBeginPass(this);

		// Each pass assumes it is the last; code running during the pass can set ServeFrame back
		// to false to request another layout pass.
		State.ServeFrame = true;

		InternalData.Events.BeginPass.Invoke(this);

		State.Reset();

		InternalData.Events.EndSample.Invoke(this);
		// The "On Gui" sample is closed by the first EndSample in EndPass, and the "Pass" sample
		// by its last, so every BeginPass must be paired with an EndPass.
		InternalData.Events.BeginSample.Invoke(this, "On Gui");
	}

	/// <summary>
	///     Call after every pass has been ended.
	/// </summary>
	/// <param name="serveFrame">True if the frame is completed. Otherwise, another pass needs to be run.</param>
	public void EndPass(out bool serveFrame) {
		InternalData.Events.EndSample.Invoke(this);
		InternalData.Events.BeginSample.Invoke(this, "End Pass");

		State.CompletedPassesThisFrame++;
		State.CompletedPassCount++;
		
		// The cap is checked both before and after the EndPass handlers, so a handler that clears
		// ServeFrame cannot push past MaxPassesPerFrame. For example, with a cap of 3, the third
		// pass makes CompletedPassesThisFrame 3 and the frame is served.
		if (State.CompletedPassesThisFrame >= Config.MaxPassesPerFrame) {
			State.ServeFrame = true;
		}

		InternalData.Events.EndPass.InvokeReversed(this);

		if (State.CompletedPassesThisFrame >= Config.MaxPassesPerFrame) {
			State.ServeFrame = true;
		}
		serveFrame = State.ServeFrame;
    
		InternalData.Events.EndSample.Invoke(this);
		InternalData.Events.EndSample.Invoke(this);
	}

	public void EndFrame() {
		InternalData.Events.BeginSample.Invoke(this, "End Frame");
		InternalData.Events.EndFrame.InvokeReversed(this);
		InternalData.Events.EndSample.Invoke(this);

		InternalData.Events.BeginSample.Invoke(this, "Frame Data Finalize");
		// The "Frame Data Finalize" sample also encloses mesh building and is closed after it.
		InternalData.TargetFrameDataBuffer.OnEndFrame(this);

		InternalData.Events.BeginSample.Invoke(this, "Build Output Meshes");
		InternalData.TargetFrameDataBuffer.BuildOutputMeshes(this, Rect);
		InternalData.Events.EndSample.Invoke(this);

		InternalData.Events.EndSample.Invoke(this);

		// The per-frame context and scratch arena are cleared before FrameDone runs, so FrameDone
		// handlers no longer see them.
		InternalData.OptionalContext = null;
		InternalData.ScratchArena = default;

		InternalData.Events.FrameDone.Invoke(this);
		InternalData.Events.EndSample.Invoke(this);

		State.CompletedFrameCount++;
	}

	public void Dispose() {
		var dataPtr = DataPtr;
		if ((nuint)dataPtr == 0u) {
			return;
		}

		// Handlers and the event lists are reached through the data, so they are torn down before
		// the memory is freed.
		InternalData.Events.DisposeGui.InvokeReversed(this);
		InternalData.Events.Dispose();

		// The context is read before DataPtr is cleared, because InternalData is reached through
		// that pointer.
		var ctx = InternalData.AllocationContext;
		DataPtr = default;
		ctx.Free(dataPtr);
	}
}
