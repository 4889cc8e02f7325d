namespace RalnoNia.Stb;

public enum StbColorComponents
{
    Default = 0,
    Grey = 1,
    GreyAlpha = 2,
    RedGreenBlue = 3,
    RedGreenBlueAlpha = 4
}
