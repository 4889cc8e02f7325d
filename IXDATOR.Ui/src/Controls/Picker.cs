namespace IXDATOR.Ui.Controls;

/// <summary>
/// Waits across frames for the answer of an asynchronous pick (a dialog, a prompt, a request): opened with the
/// task, it hands the answer out once through <see cref="TryGetPicked"/> when the task completes. Kept per call
/// site with <see cref="RalnoNiaExtensions.GetPicker{T}"/>. A null answer (cancelled) or a failed task closes it
/// with nothing picked.
/// </summary>
public sealed class Picker<T>
{
    private Task? _pending;
    private Func<(bool Picked, T Value)>? _answer;

    public bool IsOpen() => _pending != null;

    public void Open(Task<T> task) => Open(task, () => (task.Result is not null, task.Result));

    internal void Open(Task task, Func<(bool Picked, T Value)> answer)
    {
        _pending = task;
        _answer = answer;
    }

    public bool TryGetPicked(out T value)
    {
        value = default!;
        if (_pending is not { IsCompleted: true } task)
            return false;
        _pending = null;
        if (!task.IsCompletedSuccessfully)
            return false;
        (var picked, value) = _answer!();
        return picked;
    }
}

public static class PickerExtensions
{
    /// <summary><see cref="Picker{T}.Open(Task{T})"/> for a value type whose task answers null when cancelled.</summary>
    public static void Open<T>(this Picker<T> picker, Task<T?> task) where T : struct
        => picker.Open(task, () => (task.Result.HasValue, task.Result.GetValueOrDefault()));
}
