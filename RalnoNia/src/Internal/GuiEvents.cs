/*
 * Holds the GUI's lifecycle hooks, such as frame, pass, sample and dispose events, as lists of
 * static function pointers, each optionally paired with a ulong of user data. Init must run before
 * any handler is added, because it creates every list in the GUI's allocation context; Dispose
 * releases them. Invoke calls handlers in the order they were added, and InvokeReversed calls them
 * newest first. Handlers are stored by value, and nothing stops the same pointer from being added
 * twice.
 */
using RalnoNia.Memory;

namespace RalnoNia.Internal;

public unsafe partial struct GuiEvents
{
    /// <summary>
    /// Each of the nine event lists is created here; a list left out would hold no valid storage
    /// for Add or Invoke.
    /// </summary>
    public void Init(Gui gui)
    {
        BeginFrame.Init(gui.InternalData.AllocationContext);
        EndFrame.Init(gui.InternalData.AllocationContext);
        BeginPass.Init(gui.InternalData.AllocationContext);
        EndPass.Init(gui.InternalData.AllocationContext);
        DisposeGui.Init(gui.InternalData.AllocationContext);
        RequestPreparePass.Init(gui.InternalData.AllocationContext);
        BeginSample.Init(gui.InternalData.AllocationContext);
        EndSample.Init(gui.InternalData.AllocationContext);
        FrameDone.Init(gui.InternalData.AllocationContext);
    }
    
    /// <summary>
    /// Frees every list's storage, so no event may be raised afterwards.
    /// </summary>
    public void Dispose()
    {
        BeginFrame.Dispose();
        EndFrame.Dispose();
        BeginPass.Dispose();
        EndPass.Dispose();
        DisposeGui.Dispose();
        RequestPreparePass.Dispose();
        BeginSample.Dispose();
        EndSample.Dispose();
        FrameDone.Dispose();
    }

    public partial struct MethodPointerList<TArg1, TArg2>
    {
        public void Init(AllocationContext allocationContext)
        {
            // Starts with capacity 0 and grows as handlers are added.
            InvocationList = ArenaList<MethodPointer<TArg1, TArg2>>.Create(allocationContext, 0);
        }

        public void Dispose()
        {
            InvocationList.Dispose();
        }
        
        public void Add(delegate*<TArg1, TArg2, void> functionPointer)
        {
            InvocationList.Add(new MethodPointer<TArg1, TArg2>()
            {
                Function = functionPointer
            });
        }

        /// <summary>
        /// The user data is passed back as the third argument, so one static function can serve
        /// several owners.
        /// </summary>
        public void Add(delegate*<TArg1, TArg2, ulong, void> functionPointer, ulong userData)
        {
            InvocationList.Add(new MethodPointer<TArg1, TArg2>()
            {
                FunctionWithUserData = functionPointer,
                UserData = userData
            });
        }

        /// <summary>
        /// Matches on both pointer and user data and removes only the first, oldest entry, leaving
        /// duplicates in place.
        /// </summary>
        public void Remove(delegate*<TArg1, TArg2, ulong, void> functionPointer, ulong userData)
        {
            for (var i = 0; i < InvocationList.Count; i++)
            {
                if (InvocationList[i].FunctionWithUserData == functionPointer && InvocationList[i].UserData == userData)
                {
                    InvocationList.RemoveAt(i);
                    return;
                }
            }
        }

        /// <summary>
        /// Compares only the Function field, so entries added with user data are matched only
        /// through the other overload.
        /// </summary>
        public void Remove(delegate*<TArg1, TArg2, void> value)
        {
            for (var i = 0; i < InvocationList.Count; i++)
            {
                if (InvocationList[i].Function == value)
                {
                    InvocationList.RemoveAt(i);
                    return;
                }
            }
        }

        /// <summary>
        /// Reads Count on every step, so the loop follows the list's size as it is at each call.
        /// </summary>
        public void Invoke(TArg1 arg1, TArg2 arg2)
        {
            for (var i = 0; i < InvocationList.Count; i++)
            {
                InvocationList[i].Invoke(arg1, arg2);
            }
        }

        /// <summary>
        /// Newest first, useful where teardown should mirror setup order.
        /// </summary>
        public void InvokeReversed(TArg1 arg1, TArg2 arg2)
        {
            for (var i = InvocationList.Count - 1; i >= 0; i--)
            {
                InvocationList[i].Invoke(arg1, arg2);
            }
        }
    }
    
    public partial struct MethodPointerList<TArg1>
    {
        public void Init(AllocationContext allocationContext)
        {
            InvocationList = ArenaList<MethodPointer<TArg1>>.Create(allocationContext, 0);
        }

        public void Dispose()
        {
            InvocationList.Dispose();
        }
        
        public void Add(delegate*<TArg1, void> functionPointer)
        {
            InvocationList.Add(new MethodPointer<TArg1>()
            {
                Function = functionPointer
            });
        }

        /// <summary>
        /// Same pairing as the two-argument list: the user data is handed back to the function on
        /// each call.
        /// </summary>
        public void Add(delegate*<TArg1, ulong, void> functionPointer, ulong userData)
        {
            InvocationList.Add(new MethodPointer<TArg1>()
            {
                FunctionWithUserData = functionPointer,
                UserData = userData
            });
        }

        /// <summary>
        /// Removes only the first entry whose pointer and user data both match.
        /// </summary>
        public void Remove(delegate*<TArg1, ulong, void> functionPointer, ulong userData)
        {
            for (var i = 0; i < InvocationList.Count; i++)
            {
                if (InvocationList[i].FunctionWithUserData == functionPointer && InvocationList[i].UserData == userData)
                {
                    InvocationList.RemoveAt(i);
                    return;
                }
            }
        }

        public void Remove(delegate*<TArg1, void> value)
        {
            for (var i = 0; i < InvocationList.Count; i++)
            {
                if (InvocationList[i].Function == value)
                {
                    InvocationList.RemoveAt(i);
                    return;
                }
            }
        }

        public void Invoke(TArg1 arg1)
        {
            for (var i = 0; i < InvocationList.Count; i++)
            {
                InvocationList[i].Invoke(arg1);
            }
        }

        public void InvokeReversed(TArg1 arg1)
        {
            for (var i = InvocationList.Count - 1; i >= 0; i--)
            {
                InvocationList[i].Invoke(arg1);
            }
        }
    }
}
