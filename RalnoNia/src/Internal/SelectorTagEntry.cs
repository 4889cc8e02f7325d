namespace RalnoNia.Internal;

/// <summary>One pushed selector tag: the tag, the interactable it belongs to, its modifiers and the tag pushed before it.</summary>
public unsafe struct SelectorTagEntry
{
	public TagId Tag;
	public Interactable Interactable;
	public View<TagId> Modifiers;
	public SelectorTagEntry* Parent;
}
