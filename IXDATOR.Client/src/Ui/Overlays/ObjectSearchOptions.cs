using IXDATOR.BaseModel.Entities;

namespace IXDATOR.Client.Ui.Overlays;

// How an object search answers: whether it offers to create a new object (set up by initNewObj),
// and what a pick does; without onPicked the picked object is opened.
internal struct ObjectSearchOptions
{
    public bool ShowNewObjOption;
    public Action<RootEntity>? initNewObj;
    public Action<RootEntity?>? onPicked;
}
