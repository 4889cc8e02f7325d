/*
 * Gives GUI instances an identifier and reads or writes the instance record and label kept in each
 * GUI's unmanaged data. Every access first checks that the GUI is allocated. When it is not,
 * getters return default values, Try methods return false and setters do nothing.
 */
using System.Collections.Frozen;
using System.Diagnostics.CodeAnalysis;



namespace RalnoNia;


/// <summary>
/// Unique identifier for a GUI instance
/// </summary>
public struct GuiId
    {
        /// <summary>
        /// Zero marks an unset identifier.
        /// </summary>
        public ulong Value;
        public bool IsValid() => Value != 0;
    }

public static class GuiRegistry
    {
        /// <summary>
        /// The record is copied out of the GUI's data, so changes to it do not reach the instance.
        /// </summary>
        public static unsafe bool TryGetRecord(Gui gui, out GuiInstanceRecord record)
        {
            if (!gui.IsAllocated)
            {
                record = default;
                return false;
            }

            record = (*gui.DataPtr).InstanceRecord;
            return true;
        }
        public static unsafe GuiInstanceRecord GetRecord(Gui gui)
        {
            if (!gui.IsAllocated)
                return default;
            return (*gui.DataPtr).InstanceRecord;
        }

        public static unsafe void SetLabel(Gui gui, TagId label)
        {
            if (!gui.IsAllocated)
                return;
            (*gui.DataPtr).InstanceRecord.Label = label;
        }

        /// <summary>
        /// The allocation check comes before building the TagId, so nothing is created for an
        /// unallocated GUI.
        /// </summary>
        public static void SetLabel(Gui gui, string label) {
            if (!gui.IsAllocated)
                return;
            SetLabel(gui, TagId.FromString(label));
        }

        public static unsafe TagId GetLabel(Gui gui)
        {
            if (!gui.IsAllocated)
                return default;
            return (*gui.DataPtr).InstanceRecord.Label;
        }

        public static unsafe bool TryGetLabel(Gui gui, out TagId label)
        {
            if (!gui.IsAllocated)
            {
                label = default;
                return false;
            }

            label = (*gui.DataPtr).InstanceRecord.Label;
            return true;
        }
    }
