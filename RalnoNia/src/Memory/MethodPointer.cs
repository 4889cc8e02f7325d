namespace RalnoNia.Memory;

/// <summary>A static method to call, either plain or with the user data it was added with.</summary>
public unsafe struct MethodPointer<TArg1>
{
    public delegate*<TArg1, void> Function;
    public delegate*<TArg1, ulong, void> FunctionWithUserData;
    public ulong UserData;

    public void Invoke(TArg1 arg1)
    {
        if (Function != null)
        {
            Function(arg1);
        }
        else
        {
            FunctionWithUserData(arg1, UserData);
        }
    }
}

/// <summary>A static method to call, either plain or with the user data it was added with.</summary>
public unsafe struct MethodPointer<TArg1, TArg2>
{
    public delegate*<TArg1, TArg2, void> Function;
    public delegate*<TArg1, TArg2, ulong, void> FunctionWithUserData;
    public ulong UserData;

    public void Invoke(TArg1 arg1, TArg2 arg2)
    {
        if (Function != null)
        {
            Function(arg1, arg2);
        }
        else
        {
            FunctionWithUserData(arg1, arg2, UserData);
        }
    }
}
