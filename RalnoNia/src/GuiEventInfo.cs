/*
 * Extension helpers that test GuiEvent flag bits and find the lowest set one.
 */
using System;

namespace RalnoNia;

public static class GuiEventInfo
{
  public static bool HasFlag(this GuiEvent e, GuiEvent flag)
  {
    return (e & flag) != 0;
  }

  public static int GetFirstBitPos(this GuiEvent e)
  {
    int maskValue = (int)e;

    for (int i = 0; i < 11; i++)
    {
      int testFlag = (1 << i);
      if ((maskValue & testFlag) != 0)
      {
        return i;
      }
    }
    
    // Reached when bits 0 to 10 are all clear, including a zero value.
    throw new IndexOutOfRangeException();
  }
}
