using Act.WebAPI;
using System;
using System.Collections.Concurrent;
using System.IO;

namespace ActOutlookAddIn.Services
{
    /// <summary>
    /// Holds one instance per service type. The logger is there before anything registers it,
    /// because static fields (OptionsWrapper, OutlookApplication) read it when their type is
    /// first touched.
    /// </summary>
    public class ServiceContainer
    {
        private readonly ConcurrentDictionary<Type, object> _services = new ConcurrentDictionary<Type, object>();

        public static ServiceContainer Current { get; } = new ServiceContainer();

        public static ILogSupport Logger => Current.Get<ILogSupport>();

        public static INotificationService Notifications => Current.Get<INotificationService>();

        /// <summary>
        /// Returns the registered instance, or the type's default when none is registered.
        /// </summary>
        public T Get<T>()
        {
            if (typeof(T) == typeof(ILogSupport))
                return (T)_services.GetOrAdd(typeof(T), t => new LogSupport());

            return _services.TryGetValue(typeof(T), out object service) ? (T)service : default(T);
        }

        public void RegisterInstance<T>(T instance)
        {
            _services[typeof(T)] = instance;
        }

        /// <summary>
        /// Registers the services that nothing else registers: the notifications and the
        /// appointment watcher, whose file sits in the user's local application data folder.
        /// </summary>
        public static void Startup()
        {
            Current.RegisterInstance<INotificationService>(new NotificationService());

            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ActOutlookAddIn");
            Directory.CreateDirectory(folder);
            Current.RegisterInstance<IAppointmentWatcher>(new AppointmentWatcher(Path.Combine(folder, "AppointmentWatcher.xml")));
        }
    }
}
