namespace RalnoNia;

#region StyleSheet

public partial struct StyleSheet : IDisposable
{
}
#endregion
