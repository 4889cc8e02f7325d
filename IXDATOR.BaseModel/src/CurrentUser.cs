/*
 * Fetches the session's current user as a User entity, looked up by the session's CurrentUserId.
 */
using IXDATOR.Data.DatabaseLayer;
using IXDATOR.BaseModel;
using IXDATOR.BaseModel.Entities;

namespace IXDATOR.BaseModel;

public static class CurrentUser
{
  public static User GetCurrentUser(this DbSession session)
  {
    return session.GetObjFromGuid<User>(session.CurrentUserId).Value;
  }
}
