/*
 * The text layouts of a data scope: each text drawn in the scope takes the layout at its place in
 * the scope's list, so the same text finds its shaped and laid-out result again in the next pass.
 */
using RalnoNia.Memory;
using RalnoNia.Text;

namespace RalnoNia.Internal;

public unsafe partial struct DataScope
{
	/// <summary>
	/// The cross-pass text layout for the next text of this scope in this pass: the one that held
	/// this place in the last pass, or a new one.
	/// </summary>
	public CrossPassTextLayout* GetNextTextLayout()
	{
		if (CurrentTextDatasIndex < TextDatas.Count)
			return (CrossPassTextLayout*)TextDatas[CurrentTextDatasIndex++];

		var layout = Gui.InternalData.DataScopeSystem.TextLayoutManagers.AssignSlotZeroed(out var handle);
		layout->Init(Gui.InternalData.AllocationContext, handle);
		TextDatas.Add((Ptr<CrossPassTextLayout>)layout);
		CurrentTextDatasIndex++;
		return layout;
	}
}
