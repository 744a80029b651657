using System;
using System.Linq;
using System.ServiceProcess;

namespace ConfigurationApp.Utilities
{
    public interface IServiceController
    {
        ServiceControllerStatus Status { get; }

        void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout);
    }

    public interface IServiceHelpers
    {
        IServiceController GetService(string name);
    }

    public class ServiceHelpers : IServiceHelpers
    {
        /// <summary>
        /// The Windows service of that name, or null when there is none.
        /// </summary>
        public IServiceController GetService(string name)
        {
            ServiceController service = ServiceController.GetServices().FirstOrDefault(s => string.Equals(s.ServiceName, name, StringComparison.OrdinalIgnoreCase));
            return service == null ? null : new ServiceControllerWrapper(service);
        }

        private class ServiceControllerWrapper : IServiceController
        {
            private readonly ServiceController _service;

            public ServiceControllerWrapper(ServiceController service)
            {
                this._service = service;
            }

            public ServiceControllerStatus Status
            {
                get { return this._service.Status; }
            }

            public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
            {
                this._service.WaitForStatus(desiredStatus, timeout);
            }
        }
    }
}
