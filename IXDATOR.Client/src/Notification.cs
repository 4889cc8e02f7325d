/*
 * Builds notice values either from caller-supplied text or from an exception, and both factories
 * stamp each notice with a random id and a Stopwatch tick count at creation.
 */
using System.Diagnostics;
using IXDATOR.Ui;
using RalnoNia;

namespace IXDATOR.Client;

internal record struct Notification
{
    public string Title;
    public string Description;
    public string Detail;
    public string Icon;

    public int NotificationId;
    /// <summary>
    /// Raw Stopwatch ticks rather than a DateTime, so elapsed time needs dividing by
    /// Stopwatch.Frequency.
    /// </summary>
    public long TimeStamp;

    public static Notification CreateFromException(string title, Exception exception)
    {
        var notification = new Notification();
        notification.Title = title;
        // A null exception still yields a notice, with fallback text and an empty Detail.
        notification.Description = exception?.Message ?? "No details available";
        notification.Icon = Icons.Error;
        notification.NotificationId = Random.Shared.Next();
        notification.Detail = exception?.StackTrace ?? "";
        notification.TimeStamp = Stopwatch.GetTimestamp();

        return notification;
    }

    public static Notification Create(string title, string description, string icon, string? detail = null)
    {
        return new Notification()
        {
            Title = title, Description = description, Icon = icon, NotificationId = Random.Shared.Next(),
            Detail = detail ?? "", TimeStamp = Stopwatch.GetTimestamp()
        };
    }
}
