/*
 * Text style whose equality operators compare only TextColor.
 */
namespace RalnoNia;

public struct TextVisualProperties
{
  public PgColor TextColor;
  
  public static bool operator ==(TextVisualProperties a, TextVisualProperties b)
  {
    return a.TextColor == b.TextColor;
  }

  public static bool operator !=(TextVisualProperties a, TextVisualProperties b)
  {
    // Negates == so the two operators always agree.
    return !(a == b);
  }
}
