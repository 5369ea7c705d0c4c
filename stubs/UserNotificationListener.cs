// Stand-in for the Windows notification centre (the WinRT UserNotificationListener), which exists
// only on Windows. It is compiled into the tray program and holds only what TrayApp calls.
// The notifications are the lines of the text file named by STUB_NOTIFICATIONS,
// "<id> <app display name>" each; access is allowed while that file exists.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Windows.Foundation;

namespace Windows.Foundation
{
    public enum AsyncStatus { Started, Completed, Canceled, Error }

    public delegate void AsyncOperationCompletedHandler<T>(IAsyncOperation<T> operation, AsyncStatus status);

    public interface IAsyncOperation<T>
    {
        AsyncOperationCompletedHandler<T> Completed { get; set; }
        Exception ErrorCode { get; }
        T GetResults();
    }

    // Finished when made, so setting Completed reports at once.
    internal class FinishedOperation<T> : IAsyncOperation<T>
    {
        private readonly T result;
        private AsyncOperationCompletedHandler<T> completed;

        public FinishedOperation(Func<T> work)
        {
            try { result = work(); }
            catch (Exception ex) { ErrorCode = ex; }
        }

        public Exception ErrorCode { get; private set; }

        public AsyncOperationCompletedHandler<T> Completed
        {
            get { return completed; }
            set
            {
                completed = value;
                value?.Invoke(this, ErrorCode == null ? AsyncStatus.Completed : AsyncStatus.Error);
            }
        }

        public T GetResults()
        {
            if (ErrorCode != null) throw ErrorCode;
            return result;
        }
    }
}

namespace Windows.UI.Notifications
{
    public enum NotificationKinds { Unknown = 0, Toast = 1 }

    public class AppDisplayInfo
    {
        public string DisplayName { get; internal set; }
    }

    public class AppInfo
    {
        public AppDisplayInfo DisplayInfo { get; internal set; }
    }

    public class UserNotification
    {
        public uint Id { get; internal set; }
        public AppInfo AppInfo { get; internal set; }
    }
}

namespace Windows.UI.Notifications.Management
{
    public enum UserNotificationListenerAccessStatus { Unspecified, Allowed, Denied }

    public class UserNotificationListener
    {
        private static readonly UserNotificationListener current = new UserNotificationListener();
        private bool requested;

        public static UserNotificationListener Current { get { return current; } }

        private static string FilePath { get { return Environment.GetEnvironmentVariable("STUB_NOTIFICATIONS") ?? ""; } }

        public UserNotificationListenerAccessStatus GetAccessStatus()
        {
            if (!requested) return UserNotificationListenerAccessStatus.Unspecified;
            return File.Exists(FilePath) ? UserNotificationListenerAccessStatus.Allowed : UserNotificationListenerAccessStatus.Denied;
        }

        public IAsyncOperation<UserNotificationListenerAccessStatus> RequestAccessAsync()
        {
            requested = true;
            return new FinishedOperation<UserNotificationListenerAccessStatus>(GetAccessStatus);
        }

        /// <summary>
        /// The kinds argument is ignored here, and every line of the file is returned; the real
        /// listener returns only notifications of the requested kinds.
        /// </summary>
        public IAsyncOperation<IReadOnlyList<UserNotification>> GetNotificationsAsync(NotificationKinds kinds)
        {
            return new FinishedOperation<IReadOnlyList<UserNotification>>(delegate
            {
                List<UserNotification> list = new List<UserNotification>();
                foreach (string line in File.ReadAllLines(FilePath, Encoding.UTF8))
                {
                    string text = line.Trim();
                    if (text.Length == 0) continue;
                    int space = text.IndexOf(' ');
                    if (space < 0) space = text.Length;
                    list.Add(new UserNotification
                    {
                        Id = uint.Parse(text.Substring(0, space)),
                        AppInfo = new AppInfo { DisplayInfo = new AppDisplayInfo { DisplayName = text.Substring(space).Trim() } }
                    });
                }
                return list;
            });
        }
    }
}
