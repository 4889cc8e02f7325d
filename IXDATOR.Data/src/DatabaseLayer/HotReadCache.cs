/*
 * Maps object Guids to Obj handles whose Handle.Idx indexes StableObjList, where each entry keeps
 * the object's type. On a miss, the type Guid comes from the session, the type is resolved through
 * the same lookup, and then the new entry is appended and mapped.
 */
using System.Collections.Generic;

namespace IXDATOR.Data.DatabaseLayer;

class HotReadCache
{
    public Arena Arena;

    public List<ObjEntry> StableObjList;
    Dictionary<Guid, Obj> GuidToObj;

    public List<FldEntry> StableFldList;
    Dictionary<Guid, Obj> GuidToFld;
    public int Generation;

    DbSession _session;

    public Obj GetObjFromGuid(Guid guid)
    {
        if (GuidToObj.TryGetValue(guid, out var id))
            return id;
        return AddObjToCache(guid);
    }

    public Obj GetTyp(Obj obj)
    {
        var id = EnsureObjInCache(obj);

        // Once the entry exists, the type comes from the list without a session call.
        return StableObjList[id.Handle.Idx].EntityDefinition;
    }

    private Obj EnsureObjInCache(Obj obj){
        if( obj.Handle.Idx == 0)
            return AddObjToCache(obj.Guid);
        return obj;
    }

    private Obj AddObjToCache(Guid guid){
        ObjEntry newObjEntry = new(){
            Generation = Generation,
            ObjId = guid,
            FldCachedData = default, // Lazy cache
            EntityDefinition = GetObjFromGuid(_session.GetTypId(guid))
        };

        var newObjIdx = StableObjList.Count;
        StableObjList.Add(newObjEntry);

        var newObj = new Obj(){
            Guid = guid,
            Handle = new ObjHandle(){Idx = newObjIdx}
        };
        GuidToObj.Add(guid, newObj);

        return newObj;
    }
}
