namespace RensaZa.Utils.DependencyService;

public interface INotificationHelper
{
    void CreateNotification(string title, string body, TimeSpan timeOut, IDictionary<string, string> data);
}
